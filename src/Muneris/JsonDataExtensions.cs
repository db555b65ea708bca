using LitJson;

namespace Muneris {
    //What Manager asks of JsonData beyond LitJson's own members
    public static class JsonDataExtensions {
        //False for anything but an object that holds the key
        public static bool HasKey(this JsonData data, string key) {
            return data.IsObject && data.ContainsKey(key);
        }

        public static float ToFloat(this JsonData data) {
            if(data.IsInt) {
                return (int)data;
            }
            if(data.IsLong) {
                return (long)data;
            }
            return (float)(double)data;
        }
    }
}
