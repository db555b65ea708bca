using System;

using UnityEngine;

/// <summary>
/// Scene component that builds the init settings from inspector fields and the ads preference, logs
/// the ads state, and keeps itself across scene loads.
/// </summary>
public class MunerisBehaviour : MonoBehaviour {

  [System.Serializable]
  public class PlatformSettings {
    public string bundleId;
    public string appKey;
  };
  public string appVersion;
  public bool debug;

  public string adsPrefName = "adsDisabled";

  //Android-specific customizable parameters
  public PlatformSettings androidSettings = new PlatformSettings();
  //iOS-specific customizable parameters
  public PlatformSettings iosSettings = new PlatformSettings();

  void Start() {
#if UNITY_IPHONE
    PlatformSettings settings = iosSettings;
#else
    PlatformSettings settings = androidSettings;
#endif
    Muneris.InitializeInfo info = new Muneris.InitializeInfo {
      bundleId = settings.bundleId,
      appKey = settings.appKey,
      appVersion = this.appVersion,
      debug = this.debug,
      adsEnabled = this.IsAdsEnabled()
    };

    if (info.adsEnabled) {
      Muneris.Manager.Log("Ads are enabled");
    } else {
      Muneris.Manager.Log("Ads are disabled");
    }
    Muneris.Manager.Initialize(info);

    // Keeps this object alive across scene loads.
    DontDestroyOnLoad(this);
  }

  bool IsAdsEnabled() {
    // A missing key counts as 0, so ads stay enabled until the preference is set to a nonzero
    // value.
    int adsDisabled = PlayerPrefs.GetInt(adsPrefName, 0);
    if (adsDisabled != 0) {
      return false;
    }
    return true;
  }

  // Update is called once per frame
  void Update () {
    Muneris.Manager.Synchronize();
  }

  void OnApplicationPause(bool paused) {
    if (paused) {
      Muneris.Manager.EndSession();
    } else {
      Muneris.Manager.BeginSession();
    }
  }

}
