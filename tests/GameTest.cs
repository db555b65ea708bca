using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Muneris;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

//Each test starts the game anew: Manager's static state is reset and the log is captured
public abstract class GameTest {
    protected static readonly string data = Directory.CreateTempSubdirectory().FullName;
    protected readonly StringWriter log = new StringWriter();

    protected GameTest() {
        Application.persistentDataPath = data;
        Set("singleton", null);
        Set("lastSync", 0f);
        Set("syncRate", 0.25f);
        Set("envarsPath", data + "/envars.json");
        File.Delete(data + "/envars.json");
        MunerisPlugin.Recorder.calls.Clear();
        MunerisPlugin.Recorder.deltas.Clear();
        Console.SetOut(log);
        Console.SetError(log);
    }

    private static void Set(string field, object value) {
        typeof(Manager).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
    }

    //Starts the game as Unity does, with Resources/<bundleId>.json holding config (none when null)
    protected static MunerisBehaviour Start(string bundleId, string config, string appKey = "key", string appVersion = "1.0") {
        string resources = Path.Combine(AppContext.BaseDirectory, "Resources");
        Directory.CreateDirectory(resources);
        if (config != null) {
            File.WriteAllText(Path.Combine(resources, bundleId + ".json"), config);
        }
        MunerisBehaviour game = new MunerisBehaviour { appVersion = appVersion };
        game.androidSettings.bundleId = bundleId;
        game.androidSettings.appKey = appKey;
        game.SendMessage("Start");
        return game;
    }

    //Sends Update frames until done() holds, for five seconds at most
    protected static void Frames(MunerisBehaviour game, Func<bool> done) {
        for (int frame = 0; frame < 500 && !done(); frame++) {
            game.SendMessage("Update");
            Thread.Sleep(10);
        }
    }
}

namespace MunerisPlugin {
    //The tests' own plugins, created from the config like any other: each records the calls it gets
    public class Recorder : Plugin, SessionPlugin, SynchronizePlugin {
        public static List<string> calls = new List<string>();
        public static List<float> deltas = new List<float>();
        public virtual void Initialize(VariableProvider data) { calls.Add(GetType().Name + " Initialize"); }
        public void Reconfigure(VariableProvider data) { calls.Add(GetType().Name + " Reconfigure"); }
        public void BeginSession() { calls.Add(GetType().Name + " BeginSession"); }
        public void EndSession() { calls.Add(GetType().Name + " EndSession"); }
        public void Synchronize(float delta) { deltas.Add(delta); }
    }

    public class Faulty : Recorder {
        public override void Initialize(VariableProvider data) { throw new Exception("faulty"); }
    }

    public class Unconfigured : Recorder {
    }
}
