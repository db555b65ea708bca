/*
 * Checks what MunerisBehaviour's Start builds from the bundled Resources config or from the saved
 * envars file, and how later frames, pauses and settings behave, with no server involved. Each
 * test starts under its own bundle id and so writes its own Resources file. It then reads
 * Recorder's recorded calls, Manager's getters or the captured log. The last test checks
 * SimpleSpriteMirror against a SimpleSprite on its own.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using LitJson;
using Muneris;
using MunerisPlugin;
using UnityEngine;
using Xunit;

public class StartTests : GameTest {
    [Fact]
    public void StartInitializesTheConfiguredPluginsAndBeginsTheirSession() {
        // One plugin of each kind: recorder works, faulty throws in Initialize, unconfigured has a
        // null config and ghost has no class. Only recorder is initialized, and the failures are
        // logged without stopping initialization.
        Start("start", "{'muneris': {'plugins': {'recorder': {}, 'faulty': {}, 'unconfigured': null, 'ghost': {}}}}");
        Assert.Equal(new[] { "Recorder Initialize", "Recorder BeginSession" }, Recorder.calls);
        Assert.Contains("ERROR: No class found for plugin MunerisPlugin.Ghost", log.ToString());
        Assert.Contains("ERROR: No configuration present for plugin Unconfigured", log.ToString());
        Assert.Contains("ERROR: Removing plugin Faulty", log.ToString());
        Assert.Contains("INITIALIZATION COMPLETE", log.ToString());
    }

    [Fact]
    public void SavedEnvarsWinOverTheBundledConfig() {
        // A saved envars file takes the place of the bundled config, so its empty plugins list
        // leaves Recorder uncalled.
        File.WriteAllText(data + "/envars.json", "{\"saved\": 1, \"muneris\": {\"plugins\": {}}}");
        Start("saved", "{'muneris': {'plugins': {'recorder': {}}}}");
        Assert.Empty(Recorder.calls);
        Assert.Equal(1, (int)(JsonData)Manager.GetVariable("saved"));
    }

    [Fact]
    public void ABundleIdWithoutConfigStartsNothing() {
        // No Resources file is written for this id.
        Start("missing", null);
        Assert.Contains("ERROR: MUNERIS: Unable to load envars json config file: missing", log.ToString());
        Assert.DoesNotContain("INITIALIZATION COMPLETE", log.ToString());
    }

    [Fact]
    public void ConfigReads() {
        // A top-level key named after a plugin wins over its muneris.plugins entry (Recorder reads
        // 1, not 2), and Sub has no class but its config can still be read.
        Start("reads", "{'greeting': 'hi', 'recorder': {'own': 1}, 'muneris': {'plugins': {'recorder': {'own': 2}, 'sub': {'x': 3}}}}", appVersion: "1.2");
        Assert.Equal("hi", (string)(JsonData)Manager.GetVariable("greeting"));
        Assert.Equal(1, (int)(JsonData)Manager.GetPluginConfig("Recorder").Get("own"));
        Assert.Equal(3, (int)(JsonData)Manager.GetPluginConfig("Sub").Get("x"));
        Assert.Null(Manager.GetPluginConfig("None"));
        // GetVersion returns the library's own version; appVersion comes back from
        // GetApplicationVersion.
        Assert.Equal("2.0.0", Manager.GetVersion());
        Assert.Equal("reads", Manager.GetBundleId());
        Assert.Equal("1.2", Manager.GetApplicationVersion());
    }

    [Fact]
    public void TheAdsPreferenceStartsWithAdsOff() {
        PlayerPrefs.SetInt("adsDisabled", 1);
        Start("noads", "{'muneris': {'plugins': {}}}");
        // Reset right after Start so the stored preference does not carry into other tests.
        PlayerPrefs.SetInt("adsDisabled", 0);
        Assert.Contains("Ads are disabled", log.ToString());
        //With ads off a takeover returns before mediation, which has no zone here; forced, it gets there
        Manager.LoadTakeover("zone");
        Assert.ThrowsAny<System.Exception>(() => Manager.LoadTakeover("zone", null, null, true));
    }

    [Fact]
    public void FramesSynchronizeThePluginsNoMoreOftenThanTheRate() {
        MunerisBehaviour game = Start("frames", "{'muneris': {'plugins': {'recorder': {}}}}");
        // GameTest resets the rate to 0.25 before the next test.
        Manager.SetSynchronizationRate(0.1f);
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 0.5) {
            game.SendMessage("Update");
            Thread.Sleep(5);
        }
        // At a 0.1-second rate, 0.5 seconds allows about five synchronizations; the lower bound of
        // two leaves room for slow frames.
        Assert.InRange(Recorder.deltas.Count, 2, 5);
        Assert.All(Recorder.deltas, delta => Assert.True(delta >= 0.1f));
    }

    [Fact]
    public void PauseEndsTheSessionAndResumeBeginsOne() {
        MunerisBehaviour game = Start("pause", "{'muneris': {'plugins': {'recorder': {}}}}");
        game.SendMessage("OnApplicationPause", true);
        game.SendMessage("OnApplicationPause", false);
        // Start itself begins a session, so pause and resume add EndSession and then a second
        // BeginSession.
        Assert.Equal(new[] { "Recorder Initialize", "Recorder BeginSession", "Recorder EndSession", "Recorder BeginSession" }, Recorder.calls);
    }

    [Fact]
    public void TheMirrorSeesTheSpriteMove() {
        // uvsInitialized starts true so the test can see DidChange clear it.
        SimpleSprite sprite = new SimpleSprite { pixelDimensions = new Vector2(32, 32), uvsInitialized = true };
        SimpleSpriteMirror mirror = new SimpleSpriteMirror();
        mirror.Mirror(sprite);
        Assert.False(mirror.DidChange(sprite));
        sprite.lowerLeftPixel = new Vector2(32, 0);
        Assert.True(mirror.DidChange(sprite));
        Assert.False(sprite.uvsInitialized);

        // Mirroring again makes the moved sprite the new baseline, so a change of size alone is
        // detected too.
        mirror.Mirror(sprite);
        sprite.uvsInitialized = true;
        sprite.pixelDimensions = new Vector2(64, 32);
        Assert.True(mirror.DidChange(sprite));
        Assert.False(sprite.uvsInitialized);
    }
}
