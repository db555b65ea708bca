/*
 * Runs the game against a local HTTP server loaded from the Server assembly and checks requests,
 * remote envars, messages, version checks, session and event logging, and content downloads. The
 * static port field starts that server once for the whole class: it picks a free loopback port,
 * writes the server's data file and a content file into a temporary folder, runs the server's
 * entry point on a background thread and waits until it accepts connections. Each test points
 * Manager at that port, calls Manager, then pumps Update frames until its callback object or the
 * captured log shows that the answer arrived.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using LitJson;
using Muneris;
using MunerisPlugin;
using UnityEngine;
using Xunit;

//The game's calls that reach the server, against the server stand-in on a free port of this machine
public class ServerTests : GameTest {
    /// <summary>
    /// The server hands these bytes out as guide.zip, and the content test compares the downloaded
    /// file with them byte for byte.
    /// </summary>
    private static readonly byte[] guide = { 80, 75, 5, 6, 0, 0, 255 };
    /// <summary>
    /// Set by StartServer; one test rewrites the data file in this folder and then restores it.
    /// </summary>
    private static string folder;
    /// <summary>
    /// Static initializers run in textual order, so guide is already set when StartServer writes it
    /// to disk.
    /// </summary>
    private static readonly int port = StartServer();

    private static int StartServer() {
        // Port 0 lets the OS choose a free port; the probe is stopped at once so the server can
        // bind that same number.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(folder + "/data.json", """
            {"bundleId": "game", "appKey": "key", "version": "1.1.0",
             "envars": {"remote": 1, "muneris": {"plugins": {"muneris": {}, "recorder": {}}}},
             "messages": [{"id": "1", "text": "first"}, {"id": "2", "text": "second"}]}
            """);
        File.WriteAllBytes(folder + "/guide.zip", guide);
        // The server's arguments are, in order: the port, the data file and the folder it serves
        // content from.
        string[] args = { port.ToString(), folder + "/data.json", folder };
        // A background thread does not keep the test process alive once the tests end.
        new Thread(() => Assembly.Load("Server").EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
        // Up to 100 attempts, 50 ms apart (about five seconds), until a connection succeeds; the
        // port is returned either way.
        for (int tries = 0; tries < 100; tries++) {
            try {
                new TcpClient("127.0.0.1", port).Dispose();
                break;
            } catch (SocketException) {
                Thread.Sleep(50);
            }
        }
        return port;
    }

    /// <summary>
    /// The bundled config's contentURL lies under the same server, so downloads also reach it.
    /// </summary>
    private static MunerisBehaviour StartGame(string appKey = "key", string appVersion = "1.0") {
        Manager.SetServerURL("http://127.0.0.1:" + port + "/");
        return Start("game", "{'muneris': {'contentURL': 'http://127.0.0.1:" + port + "/content/', 'plugins': {'muneris': {}, 'recorder': {}}}}", appKey, appVersion);
    }

    [Fact]
    public void ARequestReachesItsCallbackWithTheReply() {
        MunerisBehaviour game = StartGame();
        //The second request sends back the header that the server returned to the first
        foreach (int level in new[] { 1, 2 }) {
            // A new Reply for each round keeps done false until this round's callback runs.
            Reply reply = new Reply();
            Manager.Request("echo", new Dictionary<string, object> { ["level"] = level }, reply);
            Frames(game, () => reply.done);
            // The server prints each request's name and its parameters as JSON, so level 1 gives
            // echo {"level":1}.
            Assert.Contains("echo {\"level\":" + level + "}", log.ToString());
            Assert.Equal("{}", reply.parameters.ToJson());
            Assert.Equal("game", (string)reply.header["bundleId"]);
        }
    }

    [Fact]
    public void ARefusedRequestReachesRequestErrorAndMessagesAnswerWithNone() {
        // With a wrong app key the server refuses, and the error starts with 401.
        MunerisBehaviour game = StartGame(appKey: "wrong");
        Reply reply = new Reply();
        Manager.Request("echo", reply);
        Manager.GetMessages(new MessageImpl());
        // Waits for both answers: RequestError for the request, and the messages delegate, which
        // still logs once the refusal arrives.
        Frames(game, () => reply.done && log.ToString().Contains("Got messages..."));
        Assert.StartsWith("401", reply.failed.error);
        Assert.Null(reply.parameters);
    }

    [Fact]
    public void RemoteConfigReplacesSavesAndReconfiguresOnlyWhenChanged() {
        MunerisBehaviour game = StartGame();
        // Clears the Initialize and BeginSession calls from Start, so only what GetEnvars causes
        // is counted.
        Recorder.calls.Clear();
        Manager.GetEnvars();
        Frames(game, () => Recorder.calls.Count > 0);
        // The server's envars differ from the bundled config, so Recorder gets a Reconfigure and
        // no second Initialize.
        Assert.Equal(new[] { "Recorder Reconfigure" }, Recorder.calls);
        Assert.Equal(1, (int)(JsonData)Manager.GetVariable("remote"));
        Assert.Contains("\"remote\":1", File.ReadAllText(data + "/envars.json"));

        // The same envars come back a second time, so the log reports no change and no further
        // Reconfigure is recorded.
        Manager.GetEnvars();
        Frames(game, () => log.ToString().Contains("Envars have not changed"));
        Assert.Single(Recorder.calls);
    }

    [Fact]
    public void MessagesAreRaisedOncePerServerMessageInOrder() {
        MunerisBehaviour game = StartGame();
        List<string> received = new List<string>();
        MessageImpl.MessagesBridgeToJs add = message => received.Add(message.id + " " + message.text);
        // onMessageReceived is static, so the handler is removed before the asserts to keep it out
        // of later tests.
        MessageImpl.onMessageReceived += add;
        Manager.GetMessages(new MessageImpl());
        Frames(game, () => log.ToString().Contains("Got messages..."));
        MessageImpl.onMessageReceived -= add;
        Assert.Equal(new[] { "1 first", "2 second" }, received);
    }

    [Fact]
    public void AReplyThatFailsInItsCallbackReachesRequestErrorSoMessagesStillAnswer() {
        MunerisBehaviour game = StartGame();
        string saved = File.ReadAllText(folder + "/data.json");
        // Renames the second message's text field, so handling the reply fails inside its
        // callback.
        File.WriteAllText(folder + "/data.json", saved.Replace("\"text\": \"second\"", "\"body\": \"second\""));
        try {
            Manager.GetMessages(new MessageImpl());
            Frames(game, () => log.ToString().Contains("Got messages..."));
        } finally {
            // The server and its data file are shared by every test, so the file is restored even
            // if waiting throws.
            File.WriteAllText(folder + "/data.json", saved);
        }
        Assert.Contains("Got messages...", log.ToString());
    }

    [Fact]
    public void WithoutAMessagePluginTheDelegateIsCalledAtOnce() {
        // With no plugins, the delegate has to answer inside GetMessages itself, before any frame
        // runs.
        Start("quiet", "{'muneris': {'plugins': {}}}");
        Manager.GetMessages(new MessageImpl());
        Assert.Contains("Got messages...", log.ToString());
    }

    /// <summary>
    /// The server declares 1.1.0: 1.0.9 is older, so newer is true; an equal version is not newer.
    /// </summary>
    [Theory]
    [InlineData("1.0.9", true)]
    [InlineData("1.1.0", false)]
    public void TheVersionCheckTellsWhetherTheServerHasANewerVersion(string appVersion, bool newer) {
        MunerisBehaviour game = StartGame(appVersion: appVersion);
        VersionCheck check = new VersionCheck();
        Manager.CheckAppVersion(check);
        // version stays null until VersionChecked runs.
        Frames(game, () => check.version != null);
        Assert.Equal("1.1.0", check.version);
        Assert.Equal(newer, check.newer);
    }

    [Fact]
    public void SessionsAndEventsReachTheServer() {
        MunerisBehaviour game = StartGame();
        game.SendMessage("OnApplicationPause", true);
        game.SendMessage("OnApplicationPause", false);
        Manager.LogEvent("level", new Dictionary<string, object> { ["score"] = 3 });
        // The key and value become params, as in {"item":"sword"}.
        Manager.LogEventList("shop", "item", "sword");
        Manager.LogStartEventList("round", "n", 1);
        Manager.LogEndEvent("round");
        string[] printed = {
            "beginSession", "endSession", "logEvent {\"name\":\"level\",\"params\":{\"score\":3}}",
            "logEvent {\"name\":\"shop\",\"params\":{\"item\":\"sword\"}}",
            "logStartEvent {\"name\":\"round\",\"params\":{\"n\":1}}", "logEndEvent {\"name\":\"round\",\"params\":{}}"
        };
        // Only checks that each line appears somewhere in the log, not the order of the lines.
        Frames(game, () => printed.All(log.ToString().Contains));
        Assert.All(printed, line => Assert.Contains(line, log.ToString()));
    }

    [Fact]
    public void ContentIsWrittenUnderThePersistentPathOrIsNull() {
        MunerisBehaviour game = StartGame();
        Content found = new Content();
        Content missing = new Content();
        Manager.DownloadContent("guide.zip", found);
        Manager.DownloadContent("none.zip", missing);
        Frames(game, () => found.done && missing.done);
        // Downloads land under persistentDataPath, the temp folder that GameTest sets; extractPath
        // is the file path without .zip.
        Assert.Equal(data + "/guide.zip", found.file.filePath);
        Assert.Equal(data + "/guide", found.file.extractPath);
        Assert.Equal(guide, File.ReadAllBytes(found.file.filePath));
        // The server has no none.zip, so ContentRetrieved gets null.
        Assert.Null(missing.file);
    }

    /// <summary>
    /// Either callback sets done, so a test can wait for success and for failure alike.
    /// </summary>
    private class Reply : RequestCallback {
        public bool done;
        public JsonData parameters, header;
        public WWW failed;
        public void RequestComplete(WWW request, JsonData parameters, JsonData header) { (this.parameters, this.header, done) = (parameters, header, true); }
        public void RequestError(WWW request) { (failed, done) = (request, true); }
    }

    private class VersionCheck : VersionDelegate {
        public bool newer;
        public string version;
        public void VersionChecked(bool newVersionAvailable, string version) { (newer, this.version) = (newVersionAvailable, version); }
    }

    /// <summary>
    /// ContentRetrieved can get null, so done, not file, marks that the answer came.
    /// </summary>
    private class Content : ContentDelegate {
        public bool done;
        public PendingFileRequest file;
        public void ContentRetrieved(PendingFileRequest request) { (file, done) = (request, true); }
    }
}
