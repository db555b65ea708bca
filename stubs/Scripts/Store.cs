// Stand-in for the app store, an outside service that can't be had here. Its config section says
// whether purchasing is enabled; every purchase fails unpaid, unless a test's own call to SetPaid
// has made the store pay.
using LitJson;
using Muneris;

namespace MunerisPlugin {
    public class Store : Plugin, PurchasePlugin {
        private static bool paid = false;
        private bool enabled;

        //For tests only; nothing in the program calls it
        public static void SetPaid(bool which) {
            paid = which;
        }

        public void Initialize(VariableProvider data) {
            Reconfigure(data);
        }
        public void Reconfigure(VariableProvider data) {
            enabled = (bool)(JsonData)data.Get("enabled");
        }

        public bool IsPurchasingEnabled() {
            return enabled;
        }
        public void PurchaseItem(string itemName, PurchaseDelegate callback) {
            if(paid) {
                callback.PurchaseSucceeded(itemName);
            } else {
                callback.PurchaseFailed(itemName);
            }
        }
    }
}
