using System.Collections.Generic;

namespace Muneris {
    //Tells the server who asks: sent with each request until the server hands back a header of its own
    public class JSONHeader {
        public static Dictionary<string, object> BuildHeader() {
            Dictionary<string, object> header = new Dictionary<string, object>();
            header["bundleId"] = Manager.GetBundleId();
            header["appVersion"] = Manager.GetApplicationVersion();
            header["version"] = Manager.GetVersion();
            return header;
        }
    }
}
