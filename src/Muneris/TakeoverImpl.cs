/*
 * Logs takeover load and finish results, and raises the static onFeaturedAppClosed event when a
 * takeover finishes or fails to load.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Muneris {
	public class TakeoverImpl : MonoBehaviour, TakeoverDelegate {
		public static event TakeoverFinishedBridgeToJs onFeaturedAppClosed;

		public bool TakeoverLoadCompleted(Dictionary<string, object> info)
		{
			Manager.Log("TakeoverImpl: TAKE OVER LOAD COMPLETED");
			// Always reports a completed load as accepted.
			return true;
		}
		public void TakeoverFinished(Dictionary<string, object> info)
		{
			Manager.Log("TakeoverImpl: TAKE OVER FINISHED");
			featuredAppClosed();
		}

		public void TakeoverLoadFailed()
		{
			Manager.Log("TakeoverImpl: TAKE OVER LOAD FAILED");
			featuredAppClosed();
		}

		public void featuredAppClosed() {
			// With no subscribers, closing raises nothing.
			if (onFeaturedAppClosed != null) {
				onFeaturedAppClosed();
			}
		}

		public delegate void TakeoverFinishedBridgeToJs ();
  	}
}
