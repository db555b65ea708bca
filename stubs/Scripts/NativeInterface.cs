// Stand-in for the bridge to the phone's native layer, which does not run here: its calls do nothing.
namespace Muneris {
    public static class NativeInterface {
        public static void Initialize() {
        }
        public static void Synchronize() {
        }
        public static void CheckAlert() {
        }
    }
}
