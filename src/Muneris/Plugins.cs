/*
 * Each interface is one service, and a plugin class implements only those it offers, so one class
 * can hold several. Adnetwork, for instance, offers takeovers, banners, offer walls and more apps.
 * Results come back through the delegates, which lets a service answer at once or later.
 */
using System.Collections.Generic;

namespace Muneris {
    //The services a plugin can offer; Manager hands each call to every plugin that offers it
    public interface MessagePlugin {
        /// <summary>
        /// An implementation calls request.Wait before it answers and AddMessages once for each
        /// Wait, even with no messages; otherwise the request's delegate is never called.
        /// </summary>
        void RequestMessages(MessageRequestImpl request);
    }

    public interface VersionPlugin {
        void CheckVersion(VersionDelegate callback);
    }

    public interface AnalyticsPlugin {
        void LogEvent(string name, Dictionary<string, object> parameters);
        void LogStartEvent(string name, Dictionary<string, object> parameters);
        void LogEndEvent(string name, Dictionary<string, object> parameters);
    }

    public interface EnvarsPlugin {
        void GetEnvars();
    }

    public interface SessionPlugin {
        void BeginSession();
        void EndSession();
    }

    public interface PurchasePlugin {
        /// <summary>
        /// The store plugin answers this from its own config section.
        /// </summary>
        bool IsPurchasingEnabled();
        void PurchaseItem(string itemName, PurchaseDelegate callback);
    }

    public interface TakeoverPlugin {
        /// <summary>
        /// A failure is reported through callback.TakeoverLoadFailed so that mediation can try
        /// another service. After TakeoverLoadCompleted, a service goes on to TakeoverFinished only
        /// when that call returns true.
        /// </summary>
        void LoadTakeover(string zone, TakeoverDelegate callback);
    }

    /// <summary>
    /// Holds no members; it is passed through to each banner plugin as is.
    /// </summary>
    public class BannerAdOptions {
    }

    public interface BannerAdsPlugin {
        void LoadAds(BannerAdOptions options, BannerAdsDelegate del);
        void CloseAds();
    }

    public interface OfferWallPlugin {
        void ShowOfferWall(TakeoverDelegate del);
        /// <summary>
        /// The tests expect the counts of all offer wall plugins to be added up: 3 from adnetwork
        /// and 2 from rival give 5.
        /// </summary>
        int GetOfferCount();
    }

    public interface MoreAppsPlugin {
        void ShowMoreApps(TakeoverDelegate del);
    }

    public interface ContentPlugin {
        /// <summary>
        /// del receives null when the content could not be had.
        /// </summary>
        void RetrieveContent(string contentID, ContentDelegate del);
    }

    public interface SynchronizePlugin {
        //delta is the real number of seconds since the last pass
        void Synchronize(float delta);
    }
}
