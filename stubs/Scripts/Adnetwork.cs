// Stand-in for an ad network, an outside service that can't be had here. Its own config section
// drives it: with "fill" true every takeover, banner, offer wall and more apps page loads, and a
// loaded page that the game shows is closed at once; without it every load fails. "offers" is the
// offer wall's count.
using System.Collections.Generic;
using LitJson;
using Muneris;

namespace MunerisPlugin {
    public class Adnetwork : Plugin, TakeoverPlugin, BannerAdsPlugin, OfferWallPlugin, MoreAppsPlugin {
        private bool fill;
        private int offers;

        public void Initialize(VariableProvider data) {
            Reconfigure(data);
        }
        public void Reconfigure(VariableProvider data) {
            fill = (bool)(JsonData)data.Get("fill");
            offers = (int)(JsonData)data.Get("offers");
        }

        public void LoadTakeover(string zone, TakeoverDelegate callback) {
            Show("takeover", callback);
        }
        public void ShowOfferWall(TakeoverDelegate del) {
            Show("offer wall", del);
        }
        public void ShowMoreApps(TakeoverDelegate del) {
            Show("more apps", del);
        }
        public int GetOfferCount() {
            return offers;
        }

        public void LoadAds(BannerAdOptions options, BannerAdsDelegate del) {
            if(fill) {
                Manager.Log("Adnetwork: banner ads shown");
                del.LoadedAds();
            } else {
                del.FailedAds();
            }
        }
        public void CloseAds() {
            Manager.Log("Adnetwork: banner ads closed");
        }

        private void Show(string page, TakeoverDelegate del) {
            if(!fill) {
                del.TakeoverLoadFailed();
                return;
            }
            Dictionary<string, object> info = new Dictionary<string, object>();
            info["page"] = page;
            if(del.TakeoverLoadCompleted(info)) {
                Manager.Log("Adnetwork: " + page + " shown and closed");
                del.TakeoverFinished(info);
            }
        }
    }
}
