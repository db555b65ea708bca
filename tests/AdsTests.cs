/*
 * Each test starts the library with a name and a JSON config, then drives takeovers, banners,
 * offer walls, purchases and mediation through Manager. It checks the outcome through delegate
 * results, the collected log and Recorder.calls. Rival is a network that never fills, so tests can
 * see how failures are excluded. The store's paid flag is static, so a test that sets it puts it
 * back.
 */
using System;
using System.Collections.Generic;
using Muneris;
using MunerisPlugin;
using Xunit;

//Ads and purchases through the ad network and store stand-ins, with the tests' own network beside them
public class AdsTests : GameTest {
    private static void StartAds(bool fill) {
        // Zones "main" and "banner" hold only adnetwork, while "both" weighs adnetwork and rival
        // equally. Rival's config section is empty because it reads nothing.
        Start("ads", "{'muneris': {'plugins': {'adnetwork': {'fill': " + fill.ToString().ToLower() + ", 'offers': 3}, 'rival': {}, 'store': {'enabled': true},"
            + "'mediation': {'takeovers': {'main': {'adnetwork': 1}, 'both': {'adnetwork': 1, 'rival': 1}},"
            + "'ads': {'banner': {'adnetwork': 1}, 'both': {'adnetwork': 1, 'rival': 1}}}}}}");
    }

    //How often TakeoverImpl.onFeaturedAppClosed is raised while show runs
    private static int Closed(Action show) {
        int closed = 0;
        // The handler is removed afterwards, because onFeaturedAppClosed is static and would
        // otherwise count in later tests.
        TakeoverImpl.TakeoverFinishedBridgeToJs count = () => closed++;
        TakeoverImpl.onFeaturedAppClosed += count;
        show();
        TakeoverImpl.onFeaturedAppClosed -= count;
        return closed;
    }

    [Fact]
    public void ATakeoverIsShownAndClosed() {
        StartAds(fill: true);
        Assert.Equal(1, Closed(() => Manager.LoadTakeover("main", new TakeoverImpl())));
        Assert.Contains("Adnetwork: takeover shown and closed", log.ToString());
    }

    [Fact]
    public void FailedServicesAreExcludedUntilNoneIsLeft() {
        StartAds(fill: false);
        // With fill false, both services fail and the game's TakeoverImpl still raises closed
        // once.
        Assert.Equal(1, Closed(() => Manager.LoadTakeover("both", new TakeoverImpl())));
        Assert.Contains("TAKE OVER LOAD FAILED", log.ToString());
        Banner banner = new Banner();
        Manager.LoadBannerAds("both", new BannerAdOptions(), banner);
        Assert.Equal(new[] { "failed" }, banner.results);
        // Whichever service mediation picks first, rival is tried exactly once per load, because a
        // failed service is excluded from the next attempt.
        Assert.Equal(new[] { "Rival LoadTakeover", "Rival LoadAds" }, Recorder.calls.FindAll(call => call.StartsWith("Rival Load")));
    }

    [Fact]
    public void TakeoversFailBeforeInitializeAndThrowForAZoneWithoutMediation() {
        // This runs before StartAds in the test, and the takeover still fails and closes once.
        Assert.Equal(1, Closed(() => Manager.LoadTakeover("main", new TakeoverImpl())));
        StartAds(fill: true);
        Exception e = Assert.ThrowsAny<Exception>(() => Manager.LoadTakeover("nowhere"));
        Assert.Equal("Unable to perform Takeover mediation for zone: nowhere", e.Message);
    }

    [Fact]
    public void MediationTruncatesWeightsToSlotsAndSkipsExclusions() {
        // 'slip' gives a weight of 1 to a and 0.27 to b; the 0.27 truncates to no slot, so only a
        // can be picked. 'pair' with a excluded leaves only b, and with both excluded mediation
        // throws.
        Start("mediation", "{'mediation': {'takeovers': {'slip': {'a': 1, 'b': 0.27}, 'pair': {'a': 1, 'b': 1}}}}");
        Assert.Equal("a", Manager.PerformMediation(MediationType.MEDIATION_TAKEOVER, "slip", null));
        Assert.Equal("b", Manager.PerformMediation(MediationType.MEDIATION_TAKEOVER, "pair", new List<string> { "a" }));
        Assert.ThrowsAny<Exception>(() => Manager.PerformMediation(MediationType.MEDIATION_TAKEOVER, "pair", new List<string> { "a", "b" }));
    }

    [Fact]
    public void BannerAdsLoadThroughMediationAndClose() {
        StartAds(fill: true);
        Banner banner = new Banner();
        Manager.LoadBannerAds("banner", new BannerAdOptions(), banner);
        Assert.Equal(new[] { "loaded" }, banner.results);
        Manager.CloseBannerAds();
        Assert.Contains("Adnetwork: banner ads closed", log.ToString());
        // Closing reaches every banner plugin, rival included.
        Assert.Contains("Rival CloseAds", Recorder.calls);
    }

    [Fact]
    public void OfferWallAndMoreAppsShowAndClose() {
        StartAds(fill: true);
        Assert.Equal(1, Closed(() => Manager.ShowOfferWall(new TakeoverImpl())));
        Assert.Equal(1, Closed(() => Manager.ShowMoreApps(new TakeoverImpl())));
        // 3 offers from adnetwork and 2 from rival give 5.
        Assert.Equal(5, Manager.GetOfferCount());
    }

    [Fact]
    public void PurchasesFailUnpaidAndSucceedOnlyOnceATestPays() {
        StartAds(fill: true);
        Purchase purchase = new Purchase();
        Assert.True(Manager.IsPurchasingEnabled());
        Manager.PurchaseItem("sword", purchase);
        Store.SetPaid(true);
        Manager.PurchaseItem("shield", purchase);
        // The flag is put back so that the "bomb" purchase, and later tests, meet an unpaid store.
        Store.SetPaid(false);
        Manager.PurchaseItem("bomb", purchase);
        Assert.Equal(new[] { "failed sword", "succeeded shield", "failed bomb" }, purchase.results);
        // The "bomb" callback's throw is caught and logged, and the test goes on.
        Assert.Contains("Error handling PurchaseFailed callback", log.ToString());
    }

    [Fact]
    public void WithoutAStorePurchasesFail() {
        // With no store plugin configured, purchasing is off and each purchase is reported failed.
        Start("nostore", "{'muneris': {'plugins': {}}}");
        Purchase purchase = new Purchase();
        Assert.False(Manager.IsPurchasingEnabled());
        Manager.PurchaseItem("sword", purchase);
        Assert.Equal(new[] { "failed sword" }, purchase.results);
    }

    private class Banner : BannerAdsDelegate {
        public List<string> results = new List<string>();
        public void LoadedAds() { results.Add("loaded"); }
        public void FailedAds() { results.Add("failed"); }
    }

    //Records each outcome; its callback for a "bomb" throws
    private class Purchase : PurchaseDelegate {
        public List<string> results = new List<string>();
        public void PurchaseSucceeded(string itemName) { Add("succeeded " + itemName); }
        public void PurchaseFailed(string itemName) { Add("failed " + itemName); }
        private void Add(string result) {
            results.Add(result);
            // The result is recorded before the throw, so "failed bomb" still shows up in results.
            if (result.EndsWith("bomb")) {
                throw new Exception("bomb");
            }
        }
    }
}

namespace MunerisPlugin {
    //An ad network of the tests' own that never fills
    public class Rival : Recorder, TakeoverPlugin, BannerAdsPlugin, OfferWallPlugin {
        /// <summary>
        /// Fails at once, so mediation moves on to another service or gives up.
        /// </summary>
        public void LoadTakeover(string zone, TakeoverDelegate callback) { calls.Add("Rival LoadTakeover"); callback.TakeoverLoadFailed(); }
        public void LoadAds(BannerAdOptions options, BannerAdsDelegate del) { calls.Add("Rival LoadAds"); del.FailedAds(); }
        public void CloseAds() { calls.Add("Rival CloseAds"); }
        /// <summary>
        /// Records the call but never calls the delegate back.
        /// </summary>
        public void ShowOfferWall(TakeoverDelegate del) { calls.Add("Rival ShowOfferWall"); }
        public int GetOfferCount() { return 2; }
    }
}
