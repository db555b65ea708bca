/*
 * Turns each of the game's calls into a named server command through Manager.Request. The reply's
 * params, or null on failure, reach a lambda through Reply. Content downloads are kept in a list
 * and are only finished by later Synchronize passes, which write each one to disk and hand it to
 * its delegate. The provider must be set by Initialize before GetEnvars or RetrieveContent runs,
 * because both read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using Muneris;
using UnityEngine;

namespace MunerisPlugin {
    //The core plugin: hands the game's calls to the server through Manager.Request
    public class Muneris : Plugin, EnvarsPlugin, MessagePlugin, VersionPlugin, SessionPlugin, AnalyticsPlugin, ContentPlugin, SynchronizePlugin {
        private VariableProvider provider;
        /// <summary>
        /// Downloads still running, each with its content id and the delegate waiting for it. An
        /// entry leaves the list once its WWW is done.
        /// </summary>
        private List<(string id, WWW www, ContentDelegate del)> downloads = new List<(string, WWW, ContentDelegate)>();

        public void Initialize(VariableProvider data) {
            provider = data;
        }
        public void Reconfigure(VariableProvider data) {
            provider = data;
        }

        public void GetEnvars() {
            Manager.Request("getEnvars", new Reply(delegate(JsonData result) {
                //Update saves the server's envars; plugins are reconfigured only when they changed
                if(result != null && result.HasKey("envars") && provider.Update(result["envars"])) {
                    Manager.ReconfigurePlugins();
                }
            }));
        }

        /// <summary>
        /// Wait comes before the request, so the pending count stays above zero until this plugin's
        /// AddMessages. That holds even when Manager asks IsCompleted before the reply arrives.
        /// </summary>
        public void RequestMessages(MessageRequestImpl request) {
            request.Wait();
            Manager.Request("getMessages", new Reply(delegate(JsonData result) {
                List<Message> messages = new List<Message>();
                if(result != null && result.HasKey("messages")) {
                    foreach(JsonData message in result["messages"]) {
                        messages.Add(new Message { id = message["id"].ToString(), text = message["text"].ToString() });
                    }
                }
                // This is reached on a failed request too, with an empty array, so the pending
                // count always drops.
                request.AddMessages(messages.ToArray());
            }));
        }

        public void CheckVersion(VersionDelegate callback) {
            Manager.Request("checkVersion", new Reply(delegate(JsonData result) {
                if(result != null && result.HasKey("version")) {
                    string version = result["version"].ToString();
                    // System.Version compares part by part: a server "1.10.0" against an app
                    // "1.9.2" gives 10 > 9, so true, where a string comparison would say false.
                    // Nothing reaches the callback when the request fails or the reply has no
                    // version.
                    callback.VersionChecked(new Version(version) > new Version(Manager.GetApplicationVersion()), version);
                }
            }));
        }

        public void BeginSession() {
            // A null callback means the reply is ignored.
            Manager.Request("beginSession", null);
        }
        public void EndSession() {
            Manager.Request("endSession", null);
        }

        public void LogEvent(string name, Dictionary<string, object> parameters) {
            SendEvent("logEvent", name, parameters);
        }
        public void LogStartEvent(string name, Dictionary<string, object> parameters) {
            SendEvent("logStartEvent", name, parameters);
        }
        public void LogEndEvent(string name, Dictionary<string, object> parameters) {
            SendEvent("logEndEvent", name, parameters);
        }
        private void SendEvent(string method, string name, Dictionary<string, object> parameters) {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["name"] = name;
            data["params"] = parameters;
            Manager.Request(method, data, null);
        }

        public void RetrieveContent(string contentID, ContentDelegate del) {
            downloads.Add((contentID, new WWW((string)(JsonData)provider.Get("contentURL") + contentID), del));
        }

        //Hands each finished download to its delegate: written to a file, or null when it failed
        public void Synchronize(float delta) {
            // The loop runs over a copy so that Remove can change the list during the pass.
            foreach((string id, WWW www, ContentDelegate del) download in downloads.ToArray()) {
                if(!download.www.isDone) {
                    continue;
                }
                downloads.Remove(download);
                PendingFileRequest file = null;
                // WWW sets error for a status of 400 or more or for a thrown exception. For the id
                // "pack.zip", the file goes to <persistentDataPath>/pack.zip and the extract path
                // is <persistentDataPath>/pack.
                if(download.www.error == null) {
                    file = new PendingFileRequest {
                        filePath = Path.Combine(Application.persistentDataPath, download.id),
                        extractPath = Path.Combine(Application.persistentDataPath, Path.GetFileNameWithoutExtension(download.id))
                    };
                    File.WriteAllBytes(file.filePath, download.www.bytes);
                }
                // The delegate receives null for a failed download.
                download.del.ContentRetrieved(file);
            }
        }

        //Hands a reply's params, or null when the request failed, to one function
        private class Reply : RequestCallback {
            private Action<JsonData> done;
            public Reply(Action<JsonData> done) {
                this.done = done;
            }
            public void RequestComplete(WWW request, JsonData parameters, JsonData header) {
                done(parameters);
            }
            public void RequestError(WWW request) {
                done(null);
            }
        }
    }
}
