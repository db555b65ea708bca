/*
 * Runs a single process-wide manager that loads a JSON tree of environment variables (envars),
 * uses reflection to create the plugin classes that tree lists, and passes each public static call
 * (analytics, sessions, purchases, ads, messages, content) to every loaded plugin of the matching
 * interface. Initialize must run first. It stores the singleton, loads the bundled config and then
 * any saved copy over it, creates and configures the plugins, drops any that lack config or throw,
 * and then begins a session. Takeover and banner loads each pick one plugin by weighted random
 * mediation over the config's zone tables. Request queues JSON POST commands, and their responses
 * are parsed and dispatched only when Synchronize runs, throttled by syncRate. Every config lookup
 * reads the shared envars tree, and JsonProvider.Update writes that tree to a file when it
 * changes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;
using System;
using System.IO;
using System.Threading;

namespace Muneris {
    public class Manager {
        /// <summary>
        /// Set in the constructor before any initialization step runs, because GetPluginConfig,
        /// LoadVariables and JsonProvider.Get all read it. Initialize checks it to ignore a second
        /// call.
        /// </summary>
        private static Manager singleton = null;
        /// <summary>
        /// Name of the bundled TextAsset that BeginInitialize loads. The constructor always
        /// replaces it with the bundle id before that load, so this default name is never used.
        /// </summary>
        private static string resourceFile = "envars";
        /// <summary>
        /// Sent as the "api" field of every Request envelope.
        /// </summary>
        private String apiVersion = "2.0.0";
        /// <summary>
        /// Returned by GetVersion. It is static, so it can be read before Initialize.
        /// </summary>
        private static String versionString = "2.0.0";
        /// <summary>
        /// Path segment placed between the server URL and "/commands/". The constructor switches it
        /// to "test" when InitializeInfo.debug is set.
        /// </summary>
        private String commandNamespace = "pelmevel";

        /// <summary>
        /// The constructor replaces this with the app key. Request pairs it with the bundle id as
        /// Basic credentials.
        /// </summary>
        private static String authenticationPassword = "hello";

        private String appVersion;
        private String appBundleId;

        /// <summary>
        /// Base of every command URL. It is read on each Request call, so SetServerURL affects only
        /// requests made afterwards.
        /// </summary>
        private static String munerisURL = "https://muneris.example/api/";

        /// <summary>
        /// SaveVariables writes the persisted envars copy here, and LoadVariables reads it from
        /// here.
        /// </summary>
        private static String envarsPath = Application.persistentDataPath + "/envars.json";


        private List<Plugin> plugins = new List<Plugin>();
        /// <summary>
        /// The whole environment variable tree. A JsonProvider built without data reads this field
        /// at call time, so replacing it changes what every later config lookup sees.
        /// </summary>
        private JsonData envars = new JsonData();
        /// <summary>
        /// Time.fixedTime of the last full Synchronize pass, where 0 means no pass has run yet.
        /// </summary>
        private static float lastSync = 0.0f;
        /// <summary>
        /// Minimum number of seconds between full Synchronize passes.
        /// </summary>
        private static float syncRate = 0.25f;

        /// <summary>
        /// Requests that ProcessPendingWWWRequests polls until their WWW is done.
        /// </summary>
        private List<PendingWWWRequest> pendingWWWRequests = new List<PendingWWWRequest>();
        /// <summary>
        /// Requests queued by Request since the last pass. They are kept apart so that a callback
        /// issuing a new request during the polling loop adds here instead of changing the list
        /// being iterated.
        /// </summary>
        private List<PendingWWWRequest> newWWWRequests = new List<PendingWWWRequest>();

        /// <summary>
        /// Header from the latest successful response. While set, it is sent on every following
        /// request in place of a freshly built header.
        /// </summary>
        private JsonData storedHeader = null;

        private Thread queueThread;

        private bool adsEnabled = true;

        //Common name helper methods
        public static String GetApplicationVersion() {
            // Assumes Initialize has run, since it reads an instance field set from
            // InitializeInfo.
            return singleton.appVersion;
        }
        public static String GetBundleId() {
            return singleton.appBundleId;
        }

        public Manager(InitializeInfo data)
        {
            if(data.debug) {
                commandNamespace = "test";
            }
            // The order matters: singleton must be set before BeginInitialize, whose config
            // lookups go through it, and resourceFile is set to the bundle id so the bundled
            // config is loaded by that name.
            singleton = this;
            authenticationPassword = data.appKey;
            appBundleId = data.bundleId;
            appVersion = data.appVersion;
            resourceFile = data.bundleId;
            adsEnabled = data.adsEnabled;
            //Do basic version initialization stuff
            BeginInitialize();
        }

        /// <summary>
        /// Turns the keys of the muneris entry's plugins map into fully qualified class names, so
        /// key "stats" becomes "MunerisPlugin.Stats". Returns an empty array when there is no
        /// muneris entry or no plugins map. An empty key would make Remove(1) throw.
        /// </summary>
        private string[] GetPluginList() {
            List<string> names = new List<string>();
            //Request list of plugins from the system
            JsonData result = (JsonData)dataProvider.Get("muneris");
            if(result != null && result.HasKey("plugins")) {
                result = result["plugins"];

                foreach(System.Collections.DictionaryEntry entry in (IDictionary)result) {
                    //Mediation is not a plugin
                    if(entry.Key.ToString() == "mediation") {
                        continue;
                    }
                    // Upper-cases only the first character and keeps the rest exactly as written.
                    string name = entry.Key.ToString().Remove(1).ToUpper() + entry.Key.ToString().Substring(1);

                    names.Add("MunerisPlugin." + name);
                }
            }
            return names.ToArray();
        }

        //Retrieve a array of values for a plugin.
        public static VariableProvider GetPluginConfig(string name) {
            // The name is lowercased, then looked up first as a top-level envars key and then
            // under muneris.plugins. For a class named Stats, this tries "stats" at the top level
            // and then muneris.plugins.stats. The returned provider reads only that sub-tree.
            name = name.ToLower();
            JsonData pluginData = (JsonData)singleton.dataProvider.Get(name);
            //If no data for the specific plugin is found, search under the "muneris" plugin
            if(pluginData == null) {
                JsonData munerisEnvars = (JsonData)singleton.dataProvider.Get("muneris");
                if(munerisEnvars != null && munerisEnvars.HasKey("plugins")) {
                    JsonData subPluginEnvars = munerisEnvars["plugins"];
                    if(subPluginEnvars.HasKey(name)) {
                        pluginData = subPluginEnvars[name];
                    }
                }
            }
            if(pluginData == null) {
                return null;
            }
            return new JsonProvider(pluginData);
        }

        /// <summary>
        /// Runs once, from the constructor, in this order: native init, bundled config, saved copy
        /// over it, data provider, plugin creation, then plugin configuration. If the bundled
        /// resource is missing, it stops early, leaving dataProvider unset and the plugin list
        /// empty.
        /// </summary>
        private void BeginInitialize() {
            Log("INITIALIZATION BEGIN");

            Log("Performing native initialization");
            NativeInterface.Initialize();

            Log("Loading config file resource: " + resourceFile);
            TextAsset configFile = (TextAsset)Resources.Load(resourceFile, typeof(TextAsset));
            if(configFile == null) {
                LogError("MUNERIS: Unable to load envars json config file: " + resourceFile);
                return;
            }

            // The parsed bundled config becomes envars first. LoadVariables below may then replace
            // its contents.
            envars = JsonMapper.ToObject(configFile.text);
            Debug.Log(JsonMapper.ToJson(envars));

            // On success, this clears the bundled tree and copies in the saved top-level keys, so
            // a key present only in the bundled config is dropped. On failure, such as when no
            // saved file exists yet, the bundled tree is kept.
            LoadVariables();

            // Built without data so that Get reads singleton.envars directly. It must exist before
            // GetPluginList and GetPluginConfig run, since both go through it.
            dataProvider = new JsonProvider();

            //Create each listed plugin, looking in every loaded assembly
            foreach(string name in GetPluginList()) {
                Type type = null;
                foreach(System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                    // Keeps the type from the first assembly that defines the name, and ignores
                    // later matches.
                    type = type ?? assembly.GetType(name);
                }
                if(type == null) {
                    LogError("No class found for plugin " + name + ", skipping.");
                    continue;
                }
                // Activator needs a public parameterless constructor. An exception here is not
                // caught, so it propagates out of the constructor and ends initialization.
                plugins.Add((Plugin)Activator.CreateInstance(type));
            }

            // Failed plugins are collected and removed after the loop, because removing from a
            // List during its own foreach throws InvalidOperationException.
            List<Plugin> removers = new List<Plugin>();
            foreach(Plugin plugin in this.plugins) {
                string name = plugin.GetType().Name;
                Log("Initializing plugin " + name);
                try {
                    // The lookup uses the class name without its namespace, so MunerisPlugin.Stats
                    // is configured from the "stats" entry.
                    VariableProvider data = Manager.GetPluginConfig(name);
                    if(data == null) {
                        LogError("No configuration present for plugin " + name + ", removing from plugin list.");
                        removers.Add(plugin);
                        continue;
                    }
                    //Run the initialize function
                    plugin.Initialize(data);
                } catch(Exception e) {
                    LogError(e.ToString());
                    removers.Add(plugin);
                }
            }
            foreach(Plugin op in removers) {
                LogError("Removing plugin " + op.GetType().Name + " because it errored during initialization...");
                plugins.Remove(op);
            }
            
            Log("INITIALIZATION COMPLETE");
        }

        //Message Retrieval stuff

        /// <summary>
        /// Gets the messages.
        /// </summary>
        /// <param name="del">Callback. Is always called, even if the plugin is not yet initialized.</param>
        /// <param name="options">Get message options. Campaign is ignored.</param>
        public static void GetMessages(MessageDelegate del, GetMessageOptions options) {
            // The request object gathers results from every MessagePlugin. This method calls the
            // delegate at once when Initialize has not run, and otherwise only if the request
            // already reports completion after all plugins have been asked.
            MessageRequestImpl request = new MessageRequestImpl(del, options);
            if(singleton == null) {
                request.CallDelegate();
                return;
            }
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is MessagePlugin) {
                    ((MessagePlugin)plugin).RequestMessages(request);
                }
            }
            if(request.IsCompleted()) {
                request.CallDelegate();
            }
        }

        /// <summary>
        /// Gets the messages.
        /// </summary>
        /// <param name="del">Callback. Is always called, even if the plugin is not yet initialized.</param>
        public static void GetMessages(MessageDelegate del) {
            GetMessageOptions options = new GetMessageOptions();
            GetMessages(del, options);
        }

        //Variable retrieval and saving functions
        public static object GetVariable(string key){
            // Returns the raw JsonData for a top-level envars key, or null if the key is absent.
            return singleton.dataProvider.Get(key);
        }
        public static Manager GetSingleton() { return singleton; }
        public static void Log(string data) {
            Debug.Log("*** MUNERIS LOG: " + data);
        }
        public static void LogError(string data) {
            Debug.LogError("*** MUNERIS ERROR: " + data);
        }
        public static void Initialize(InitializeInfo data) {
            // A second call is ignored, including its InitializeInfo.
            if(singleton != null) {
                return;
            }
            new Manager(data);
            // Runs after the constructor, so only plugins that survived initialization receive
            // BeginSession.
            BeginSession();
        }

        public static string GetVersion() {
            return versionString;
        }

        //Communication helper methods
        public static void Request(String method, Dictionary<String, Object> parameters, RequestCallback cb) {
            Dictionary<String, Object> dict = new Dictionary<String, Object>();
            dict["method"] = method;
            dict["api"] = singleton.apiVersion;
            if(singleton.storedHeader != null) {
                dict["header"] = singleton.storedHeader;
            } else {
                dict["header"] = JSONHeader.BuildHeader();
            }
            if(parameters != null) {
                dict["params"] = parameters;
            }
            //LitJson writes a stored JsonData header right only through a writer of the caller's own
            JsonWriter writer = new JsonWriter();
            JsonMapper.ToJson(dict, writer);
            String data = writer.ToString();
            Log("POST data is: " + data);
            // ASCII encoding turns any non-ASCII character in the JSON into '?'.
            byte[] postData = Encoding.ASCII.GetBytes (data);
            
            Hashtable headers = new Hashtable();
            // The Basic credentials are bundleId:appKey, Base64-encoded from their ASCII bytes.
            headers["Authorization"] = "Basic " + Base64Encode(GetBundleId() + ":" + authenticationPassword);
            headers["Content-Type"] = "application/json";
            // The URL is the base URL, then the namespace ("test" in debug mode), then
            // "/commands/".
            String url = munerisURL + singleton.commandNamespace + "/commands/";
            Log("Making request to: " + url + ", method: " + method);
            WWW www = new WWW(url, postData, headers);
            // Added to the new list, so it is first polled on the next ProcessPendingWWWRequests
            // pass.
            singleton.newWWWRequests.Add (new PendingWWWRequest (method, www, cb));
        }
        public static void Request(String method, RequestCallback cb) {
            Request(method, null, cb);
        }
        private static string Base64Encode (string input) {
            byte[] writeData = Encoding.ASCII.GetBytes(input);
            return Convert.ToBase64String(writeData);
        }
        /// <summary>
        /// Moves newly queued requests into the polled list. For every WWW that is done, it calls
        /// exactly one of RequestComplete or RequestError (or neither if cb is null), then drops
        /// the request. Requests still running stay for a later pass.
        /// </summary>
        private void ProcessPendingWWWRequests() {
            foreach(PendingWWWRequest req in newWWWRequests) {
                pendingWWWRequests.Add(req);
            }
            newWWWRequests.Clear();
            
            List<PendingWWWRequest> finished = new List<PendingWWWRequest>();
            foreach(PendingWWWRequest req in pendingWWWRequests) {
                
                if(req.request.isDone) {

                    Log("Request completed: " + req.request.url + ", method: " + req.method);
                    Log(req.request.text);
                    // A non-null error, meaning a transport or HTTP failure, goes straight to
                    // RequestError without parsing the body.
                    if(req.request.error == null && req.cb != null) {
                        JsonData jsonResult = null;
                        // If the body does not parse, lacks "header" or the callback throws, the
                        // exception is logged and the callback gets RequestError. The request is
                        // still dropped below.
                        try {
                            jsonResult = JsonMapper.ToObject(req.request.text.Trim());
                            //Store the returned header for future use
                            storedHeader = jsonResult["header"];
                            // The header was stored just before this call, so any Request made
                            // from inside RequestComplete already sends it. The params argument is
                            // null when the response has no "params" key.
                            req.cb.RequestComplete(req.request, 
                                                   (jsonResult.HasKey("params"))?jsonResult["params"]:null,
                                                   storedHeader
                                                   );
                        } catch(Exception e) {
                            LogError(e.ToString());
                            req.cb.RequestError(req.request);
                        }
                    } else if(req.cb != null) {
                        req.cb.RequestError(req.request);
                    }
                    finished.Add(req);
                }
            }
            
            foreach(PendingWWWRequest req in finished) {
                pendingWWWRequests.Remove(req);
            }
        }
        
        /// <summary>
        /// Pairs a WWW with its callback and with the command name used in log lines.
        /// </summary>
        private class PendingWWWRequest {
            public WWW request;
            public RequestCallback cb;
            public String method;
            public PendingWWWRequest(String method, WWW r, RequestCallback c) {
                this.method = method;
                request = r;
                cb = c;
            }
        }

        //Specific to application level commands
        public static void CheckAppVersion(VersionDelegate callback) {
            // Every VersionPlugin gets the same callback. With none loaded, this method never
            // calls it.
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is VersionPlugin) {
                    ((VersionPlugin)plugin).CheckVersion(callback);
                }
            }
        }

        //Analytics methods
        public static void LogEvent(string name) {
            LogEvent(name, new Dictionary<string, object>());
        }
        /// <summary>
        /// Takes alternating key and value arguments, so ("level", 3, "mode", "hard") becomes
        /// {level: 3, mode: "hard"}. A repeated key keeps its last value, and an odd argument count
        /// makes p[i+1] throw IndexOutOfRangeException.
        /// </summary>
        public static void LogEventList(string name, params object[] p) {
            Dictionary<string, object> data = new Dictionary<string, object>();
            for(int i = 0; i < p.Length; i += 2) {
                string k = p[i].ToString();
                object v = p[i+1];
                data[k] = v;
            }
            LogEvent(name, data);
        }
        /// <summary>
        /// Each AnalyticsPlugin receives the same dictionary instance.
        /// </summary>
        public static void LogEvent(string name, Dictionary<string, object> parameters) {
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is AnalyticsPlugin) {
                    ((AnalyticsPlugin)plugin).LogEvent(name, parameters);
                }
            }
        }

        public static void LogStartEvent(string name, Dictionary<string, object> parameters) {
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is AnalyticsPlugin) {
                    ((AnalyticsPlugin)plugin).LogStartEvent(name, parameters);
                }
            }
        }
        public static void LogStartEvent(string name) {
            LogStartEvent(name, new Dictionary<string, object>());
        }
        /// <summary>
        /// Uses the same pairing rules as LogEventList.
        /// </summary>
        public static void LogStartEventList(string name, params object[] p) {
            Dictionary<string, object> data = new Dictionary<string, object>();
            for(int i = 0; i < p.Length; i += 2) {
                string k = p[i].ToString();
                object v = p[i+1];
                data[k] = v;
            }
            LogStartEvent(name, data);
        }

        public static void LogEndEvent(string name) {
            LogEndEvent(name, new Dictionary<string, object>());
        }
        /// <summary>
        /// Uses the same pairing rules as LogEventList.
        /// </summary>
        public static void LogEndEventList(string name, params object[] p) {
            Dictionary<string, object> data = new Dictionary<string, object>();
            for(int i = 0; i < p.Length; i += 2) {
                string k = p[i].ToString();
                object v = p[i+1];
                data[k] = v;
            }
            LogEndEvent(name, data);
        }
        public static void LogEndEvent(string name, Dictionary<string, object> parameters) {
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is AnalyticsPlugin) {
                    ((AnalyticsPlugin)plugin).LogEndEvent(name, parameters);
                }
            }
        }
        /// <summary>
        /// Maps a mediation service name to a loaded plugin by upper-casing its first character and
        /// comparing the result with each class name without namespace, so "stats" matches class
        /// Stats. The rest of the name must match exactly. Returns null when no plugin matches.
        /// </summary>
        private Plugin GetPlugin(string name) {
            string className = name.Remove(1).ToUpper() + name.Substring(1);
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin.GetType().Name == className) {
                    return plugin;
                }
            }
            return null;
        }

        //Environment Variable retrieval
        public static void GetEnvars() {
            // Unlike most entry points here, it returns quietly when Initialize has not run.
            if(singleton == null) {
                return;
            }
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is EnvarsPlugin) {
                    ((EnvarsPlugin)plugin).GetEnvars();
                }
            }
        }

        //Session control
        public static void BeginSession() {
            if(singleton == null) {
                return;
            }
            Log("Beginning session...");
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is SessionPlugin) {
                    ((SessionPlugin)plugin).BeginSession();
                }
            }
        }
        public static void EndSession() {
            if(singleton == null) {
                return;
            }
            Log("Ending session...");
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is SessionPlugin) {
                    ((SessionPlugin)plugin).EndSession();
                }
            }
        }

        //Purchasing methods
        public static bool IsPurchasingEnabled() {
            // True if any PurchasePlugin reports purchasing as enabled, and false when none is
            // loaded.
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is PurchasePlugin && ((PurchasePlugin)plugin).IsPurchasingEnabled()) {
                    return true;
                }
            }
            return false;
        }
        public static void PurchaseItem(string itemName, PurchaseDelegate callback) {
            //Wrap delegate to call exception
            callback = new SafePurchaseDelegate(callback);

            // Every PurchasePlugin receives the same wrapped callback. The attempted flag records
            // whether at least one received it.
            bool attempted = false;
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is PurchasePlugin) {
                    ((PurchasePlugin)plugin).PurchaseItem(itemName, callback);
                    attempted = true;
                }
            }
            //If no purchase services are available, the purchase fails.
            if(!attempted) {
                // Reported through the wrapper, so an exception thrown by the caller's handler is
                // logged instead of thrown.
                callback.PurchaseFailed(itemName);
            }
        }
        /// <summary>
        /// Catches and logs any exception from the caller's handler, so it does not propagate back
        /// into the code that invoked the callback. A null inner callback surfaces as a logged
        /// NullReferenceException.
        /// </summary>
        private class SafePurchaseDelegate : PurchaseDelegate {
            PurchaseDelegate callback;
            public SafePurchaseDelegate(PurchaseDelegate callback) {
                this.callback = callback;
            }
            public void PurchaseSucceeded(string itemName) {
                try {
                    callback.PurchaseSucceeded(itemName);
                } catch(Exception e) {
                    LogError("Error handling PurchaseSucceeded callback: " + e.ToString());
                }
            }
            public void PurchaseFailed(string itemName) {
                try {
                    callback.PurchaseFailed(itemName);
                } catch(Exception e) {
                    LogError("Error handling PurchaseFailed callback: " + e.ToString());
                }
            }
        }

        //Content presentation
        public static void LoadTakeover(string zone) {
            // The shorter overloads default to no callback, no exclusions and force false.
            LoadTakeover(zone, null);
        }
        public static void LoadTakeover(string zone, TakeoverDelegate callback) {
            LoadTakeover(zone, callback, null);
        }
        public static void LoadTakeover(string zone, TakeoverDelegate callback, List<string> mediationExclusions) {
            LoadTakeover(zone, callback, mediationExclusions, false); 
        }
        /// <summary>
        /// force loads even when ads are disabled. With ads disabled and no force, it returns
        /// without calling the callback. Only the not-initialized case reports TakeoverLoadFailed.
        /// Failures to mediate or to find a fitting plugin throw instead.
        /// </summary>
        public static void LoadTakeover(string zone, TakeoverDelegate callback, List<string> mediationExclusions, bool force) {
            //Skip load if ads are disabled
            if(singleton == null) {
                Log("LoadTakeover called before initialization, request will fail.");
                if(callback != null) {
                    callback.TakeoverLoadFailed();
                }
                return;
            }
            if(!force && !singleton.adsEnabled) {
                return;
            }


            // The service is a key from the zone's mediation table, chosen at random by weight,
            // skipping names in mediationExclusions.
            String service = PerformMediation(MediationType.MEDIATION_TAKEOVER, zone, mediationExclusions);
            if(service == null) {
                throw new Exception("Unable to perform Takeover mediation for zone: " + zone);
            }
            Log("Loading Takeover from " + service);

            Plugin plugin = singleton.GetPlugin(service);
            if(plugin == null) {
                throw new Exception("Unable to find Takeover plugin: " + service);
            }
            if(!(plugin is TakeoverPlugin)) {
                throw new Exception("Plugin does not implement Takeover interface: " + service);
            }
            TakeoverPlugin tplugin = (TakeoverPlugin)plugin;

            // The first call wraps the caller's callback together with the plugin, zone and
            // exclusions. When this method receives that wrapper again as its callback, it
            // advances it with NextAttempt instead of wrapping it a second time.
            if(!(callback is PendingTakeoverRequest)) {
                callback = new PendingTakeoverRequest(
                    tplugin,
                    callback,
                    zone,
                    mediationExclusions
                );
            } else {
                ((PendingTakeoverRequest)callback).NextAttempt(tplugin);
            }

            tplugin.LoadTakeover(zone, callback);
        }

        //Banner ad presentation

        /// <summary>
        /// Loads the ads.
        /// </summary>
        /// <param name="zone">Ad Zone</param>
        /// <param name="options">BannerAdOptions.</param>
        /// <param name="del">Post-load callback (may be null). If ads are disabled or failed to load, it will go to the FailedAds call.</param>
        /// <param name="mediationExclusions">Mediation exclusions.</param>
        public static void LoadBannerAds(string zone, BannerAdOptions options, BannerAdsDelegate del, List<string> mediationExclusions) {
            //Skip load if ads are disabled
            if(singleton == null) {
                Log("LoadBannerAds called before initialization, request will fail.");
                if(del != null) {
                    del.FailedAds();
                }
                return;
            }
            // With ads disabled, it returns without calling del. Unlike LoadTakeover, there is no
            // force option here.
            if(!singleton.adsEnabled) {
                return;
            }

            // Mediation uses the "ads" table here, with the same weighting and exclusion rules as
            // takeovers.
            String service = PerformMediation(MediationType.MEDIATION_ADS, zone, mediationExclusions);
            if(service == null) {
                throw new Exception("Unable to perform Ad mediation for zone: " + zone);
            }
            Log("Loading Banner Ads from " + service);

            Plugin plugin = singleton.GetPlugin(service);
            if(plugin == null) {
                throw new Exception("Unable to find BannerAd plugin: " + service);
            }
            if(!(plugin is BannerAdsPlugin)) {
                throw new Exception("Plugin does not implement BannerAds interface: " + service);
            }
            BannerAdsPlugin adsPlugin = (BannerAdsPlugin)plugin;

            
            // Uses the same wrap-once rule as LoadTakeover: a PendingBannerAdRequest passed back
            // in is advanced with NextAttempt.
            if(!(del is PendingBannerAdRequest)) {
                del = new PendingBannerAdRequest(
                    adsPlugin,
                    options,
                    del,
                    zone,
                    mediationExclusions
                ); 
            } else {
                ((PendingBannerAdRequest)del).NextAttempt(adsPlugin);
            }

            adsPlugin.LoadAds(options, del);
        }
        public static void LoadBannerAds(string zone, BannerAdOptions options, BannerAdsDelegate del) {
            LoadBannerAds(zone, options, del, null);
        }
        public static void LoadBannerAds(string zone, BannerAdOptions options) {
            LoadBannerAds(zone, options, null, null);
        }

        /// <summary>
        /// Closes the banner ads. Closing the app with ads open is dangerous (may crash app).
        /// </summary>
        public static void CloseBannerAds() {
            // Closes ads on every BannerAdsPlugin, not only the one that mediation picked.
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is BannerAdsPlugin) {
                    ((BannerAdsPlugin)plugin).CloseAds();
                }
            }
        }

        //More Apps plugin
        public static void ShowOfferWall(TakeoverDelegate del) {
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is OfferWallPlugin) {
                    ((OfferWallPlugin)plugin).ShowOfferWall(del);
                }
            }
        }
        public static void ShowMoreApps(TakeoverDelegate del) {
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is MoreAppsPlugin) {
                    ((MoreAppsPlugin)plugin).ShowMoreApps(del);
                }
            }
        }

        // BEGIN OFFER CODE
        public static int GetOfferCount() {
            // Sums the counts of all OfferWallPlugins, giving 0 when none is loaded.
            int count = 0;
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is OfferWallPlugin) {
                    count += ((OfferWallPlugin)plugin).GetOfferCount();
                }
            }
            return count;
        }

        #region Variable Stuff
        /// <summary>
        /// Set in BeginInitialize. It reads the live envars tree on every Get.
        /// </summary>
        private JsonProvider dataProvider;

        /// <summary>
        /// A VariableProvider over a JsonData tree. Built with data, it reads only that sub-tree.
        /// Built without data, it reads Manager.singleton.envars at call time, so it sees
        /// replacements made by Update.
        /// </summary>
        private class JsonProvider : VariableProvider {
            private JsonData data;
            public JsonProvider(JsonData data) {
                this.data = data;
            }
            public JsonProvider() {
            }
            public bool Update(JsonData data) {
                // Detects a change by comparing the serialized JSON of the new tree with the
                // current envars. On a difference, it replaces the whole envars tree and writes it
                // to disk, even when this provider was built over a sub-tree, and returns true.
                if(data.ToJson() == Manager.singleton.envars.ToJson()) {
                    Log("Envars have not changed...");
                    return false;
                }
                Manager.singleton.envars = data;
                Manager.SaveVariables();
                return true;
            }
            public object Get(string name) {
                // The key is checked first, so a missing key yields null instead of an indexing
                // error.
                JsonData dat = (data == null) ? Manager.singleton.envars : data;
                if(dat.HasKey(name)) {
                    return dat[name];
                }
                return null;
            }
        }

        /// <summary>
        /// Overwrites the file with the whole current envars tree. Returns true once written, while
        /// a write failure throws to the caller instead of returning false.
        /// </summary>
        public static bool SaveVariables() {
            Log("Saving envar copy to: " + envarsPath);
            string output = JsonMapper.ToJson(singleton.envars);
            Log("Built output string: " + output);
            StreamWriter writer = new StreamWriter(envarsPath);

            writer.Write(output);
            writer.Flush();
            writer.Close();

            return true;
        }
        /// <summary>
        /// If the file cannot be read or parsed, it logs the error and returns false with envars
        /// unchanged, because both steps happen before Clear.
        /// </summary>
        public static bool LoadVariables() {
            Log("Loading envars copy from: " + envarsPath);
            try {
                StreamReader reader = new StreamReader(envarsPath);
                string data = reader.ReadToEnd();
                Debug.Log("LOADING DATA: " + data);
                reader.Close();
                JsonData dat = JsonMapper.ToObject(data);
                // Only top-level keys are copied, and each value is the parsed sub-tree under that
                // key.
                singleton.envars.Clear();
                foreach(System.Collections.DictionaryEntry de in (IDictionary)dat) {
                    singleton.envars[de.Key.ToString()] = (JsonData)de.Value;
                }
            } catch(Exception e) {
                LogError(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the mediation config (top-level "mediation" or muneris.plugins.mediation), picks
        /// the "takeovers" or "ads" table, then the zone's map of service name to weight. Returns
        /// null when any of these is missing, is not a map, or is empty. Throws when every service
        /// is excluded or has a weight below 1.
        /// </summary>
        public static string PerformMediation(MediationType type, string zone, List<String> exclusions) {
            VariableProvider mediation = Manager.GetPluginConfig("mediation");
            if(mediation == null) {
                LogError("No mediation data available");
                return null;
            }

            JsonData md = (JsonData)mediation.Get((type == MediationType.MEDIATION_TAKEOVER) ? "takeovers" : "ads");
            if(md == null) {
                LogError("No mediation type data available: " + type);
                return null;
            }

            JsonData zoneData = null;
            if(md.HasKey(zone)) {
                zoneData = md[zone];
            } else {
                LogError("No mediation zone available: " + zone);
                return null;
            }

            if(!zoneData.IsObject) {
                LogError("Mediation data is not a map");
                return null;
            }
            if(zoneData.Count == 0) {
                LogError("No mediation entries available");
                return null;
            }

            List<String> options = new List<string>();
            foreach(System.Collections.DictionaryEntry entry in (IDictionary)zoneData) {
                //Skip if excluded in list
                if(exclusions != null && exclusions.Contains(entry.Key.ToString())) {
                    continue;
                }
                // Each weight is truncated to a whole number of passes, and the name is added that
                // many times, so selection is proportional to the integer weight. For example,
                // {"a": 3, "b": 1.9} gives a, a, a, b: a 75%, b 25%. Weights under 1, including
                // 0.9 and negatives, add nothing.
                float val = ((JsonData)entry.Value).ToFloat();

                int passes = (int)val;
                for(int i = 0; i < passes; i++) {
                    options.Add((string)entry.Key);
                }
            }
            if(options.Count == 0) {
                throw new Exception("No services available to mediate from");
            }
            // Random.Range with int arguments excludes the maximum, so the index runs from 0 to
            // Count-1.
            return options[UnityEngine.Random.Range(0,options.Count)];
        }

        private class MediationEntry {
            public string name;
            public float val;
            public MediationEntry(string n, float v) {
                name = n;
                val = v;
            }
        }

        #endregion

        //Configuration commands
        public static void SetAdsEnabled(bool enabled) {
            // Affects only later LoadTakeover and LoadBannerAds calls. It does not close banners
            // already shown.
            singleton.adsEnabled = enabled;
        }

        public static void SetSynchronizationRate(float rate) {
            // A rate of 0 or less makes every Synchronize call after the first a full pass, since
            // delta < rate can then never hold.
            syncRate = rate;
        }

        //Points requests at another server; the URL ends with a slash
        public static void SetServerURL(string url) {
            munerisURL = url;
        }

        /// <summary>
        /// Downloads extra content.
        /// </summary>
        /// <param name="contentID">Content ID. Normally of the form "aniguide-es-1.0.0.1.zip"</param>
        /// <param name="del">Callback with information about extract content.
        /// The PendingFileRequest may be null, otherwise it outlines the file and location to extract content to.</param>
        public static void DownloadContent(string contentID, ContentDelegate del) {
            // Every ContentPlugin receives the same delegate. With none loaded, this method never
            // calls it.
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is ContentPlugin) {
                    ((ContentPlugin)plugin).RetrieveContent(contentID, del);
                }
            }
        }

        //Function is called when envars are updated (only refresh in some plugins)
        public static void ReconfigurePlugins() {
            // Follows the same rule as BeginInitialize, dropping any plugin with no config or one
            // that throws, but calls Reconfigure with the current envars. Nothing in this class
            // adds a dropped plugin back.
            List<Plugin> removers = new List<Plugin>();
            foreach(Plugin op in singleton.plugins) {
                string name = op.GetType().Name;
                Log("Reconfiguring plugin " + name);
                try {
                    VariableProvider data = Manager.GetPluginConfig(name);
                    if(data == null) {
                        LogError("No configuration present for plugin " + name + ", removing from plugin list.");
                        removers.Add(op);
                        continue;
                    }
                    //Run the initialize function
                    op.Reconfigure(data);
                } catch(Exception e) {
                    removers.Add(op);
                    LogError(e.ToString());
                }
            }
            foreach(Plugin op in removers) {
                LogError("Removing plugin " + op.GetType().Name + " because it errored during reconfiguration...");
                singleton.plugins.Remove(op);
            }
        }

        /// <summary>
        /// Native sync and the alert check run on every call. Response dispatch and plugin
        /// synchronization run at most once per syncRate seconds of Time.fixedTime.
        /// </summary>
        public static void Synchronize () {
            NativeInterface.Synchronize ();
            //Check the existance of the alert message
            NativeInterface.CheckAlert();
            // The first call only starts the clock, so delta is 0 and the throttled part is
            // skipped.
            if(lastSync == 0.0f) {
                lastSync = Time.fixedTime;
            }
            // For example, with syncRate 0.25 and lastSync 10.0: at fixedTime 10.2, delta is 0.2
            // and the call returns; at 10.3, the pass runs, lastSync becomes 10.3, and plugins
            // receive 0.3.
            float delta = Time.fixedTime - lastSync;
            if(delta < syncRate) {
                return;
            }
            lastSync = Time.fixedTime;

            // Responses are dispatched before plugins synchronize, so callbacks from this pass
            // have already run when each SynchronizePlugin receives delta.
            singleton.ProcessPendingWWWRequests ();
            foreach(Plugin plugin in singleton.plugins) {
                if(plugin is SynchronizePlugin) {
                    ((SynchronizePlugin)plugin).Synchronize(delta);
                }
            }
        }
    }
}
