using System;
using System.Collections.Generic;

namespace Muneris {
    //Wraps a banner load's callback; when a service fails, mediation is tried again without it
    public class PendingBannerAdRequest : BannerAdsDelegate {
        private BannerAdsPlugin plugin;
        private BannerAdOptions options;
        private BannerAdsDelegate callback;
        private string zone;
        private List<string> exclusions;

        public PendingBannerAdRequest(BannerAdsPlugin plugin, BannerAdOptions options, BannerAdsDelegate callback, string zone, List<string> exclusions) {
            this.plugin = plugin;
            this.options = options;
            this.callback = callback;
            this.zone = zone;
            this.exclusions = (exclusions == null) ? new List<string>() : new List<string>(exclusions);
        }

        public void NextAttempt(BannerAdsPlugin plugin) {
            this.plugin = plugin;
        }

        public void LoadedAds() {
            if(callback != null) {
                callback.LoadedAds();
            }
        }
        public void FailedAds() {
            //Services are named in the mediation config as their class, lower-cased
            exclusions.Add(plugin.GetType().Name.ToLower());
            try {
                Manager.LoadBannerAds(zone, options, this, exclusions);
            } catch(Exception e) {
                //No service is left to try
                Manager.Log("Banner ads failed for zone " + zone + ": " + e.Message);
                if(callback != null) {
                    callback.FailedAds();
                }
            }
        }
    }
}
