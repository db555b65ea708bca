using System.Collections.Generic;
using LitJson;
using UnityEngine;

namespace Muneris {
    //The callbacks a game or a plugin hands in, each told how its call ended
    public interface MessageDelegate {
        void ReceivedMessages(Message[] messages);
    }

    public interface RequestCallback {
        void RequestComplete(WWW request, JsonData parameters, JsonData header);
        void RequestError(WWW request);
    }

    public interface VersionDelegate {
        void VersionChecked(bool newVersionAvailable, string version);
    }

    public interface PurchaseDelegate {
        void PurchaseSucceeded(string itemName);
        void PurchaseFailed(string itemName);
    }

    public interface TakeoverDelegate {
        //Returns whether the loaded takeover is to be shown
        bool TakeoverLoadCompleted(Dictionary<string, object> info);
        void TakeoverFinished(Dictionary<string, object> info);
        void TakeoverLoadFailed();
    }

    public interface BannerAdsDelegate {
        void LoadedAds();
        void FailedAds();
    }

    public interface ContentDelegate {
        //request is null when the content could not be had
        void ContentRetrieved(PendingFileRequest request);
    }

    //A downloaded content file and the folder to extract it to
    public class PendingFileRequest {
        public string filePath;
        public string extractPath;
    }
}
