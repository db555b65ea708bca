namespace Muneris {
    //The settings that Manager.Initialize starts with
    public class InitializeInfo {
        public bool debug;
        public string appKey;
        public string bundleId;
        public string appVersion;
        public bool adsEnabled = true;
    }
}
