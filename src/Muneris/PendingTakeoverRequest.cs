/*
 * Keeps the state of one takeover across its mediation attempts: the plugin field holds the
 * service tried last and the exclusions list grows by one name per failure. NextAttempt has to be
 * called with each newly chosen service before it loads, so that a failure excludes that service
 * and not an earlier one. Success and finish go straight through to the game's callback.
 */
using System;
using System.Collections.Generic;

namespace Muneris {
    //Wraps a takeover's callback; when a service fails, mediation is tried again without it
    public class PendingTakeoverRequest : TakeoverDelegate {
        private TakeoverPlugin plugin;
        private TakeoverDelegate callback;
        private string zone;
        private List<string> exclusions;

        public PendingTakeoverRequest(TakeoverPlugin plugin, TakeoverDelegate callback, string zone, List<string> exclusions) {
            this.plugin = plugin;
            this.callback = callback;
            this.zone = zone;
            // The list is copied, so the names added on failure never change the caller's list.
            this.exclusions = (exclusions == null) ? new List<string>() : new List<string>(exclusions);
        }

        public void NextAttempt(TakeoverPlugin plugin) {
            this.plugin = plugin;
        }

        public bool TakeoverLoadCompleted(Dictionary<string, object> info) {
            // With no callback, a loaded takeover counts as one to show.
            return callback == null || callback.TakeoverLoadCompleted(info);
        }
        public void TakeoverFinished(Dictionary<string, object> info) {
            if(callback != null) {
                callback.TakeoverFinished(info);
            }
        }
        public void TakeoverLoadFailed() {
            //Services are named in the mediation config as their class, lower-cased
            exclusions.Add(plugin.GetType().Name.ToLower());
            try {
                // Passing this, and not the game's callback, sends the next service's answer back
                // here with the grown list. For example, in zone "both" with adnetwork and rival
                // both failing, the list becomes ["adnetwork"], then ["adnetwork", "rival"], and
                // then mediation throws.
                Manager.LoadTakeover(zone, this, exclusions);
            } catch(Exception e) {
                //No service is left to try
                Manager.Log("Takeover failed for zone " + zone + ": " + e.Message);
                if(callback != null) {
                    callback.TakeoverLoadFailed();
                }
            }
        }
    }
}
