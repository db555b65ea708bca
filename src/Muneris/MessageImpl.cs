/*
 * Forwards each received message, one by one, to handlers of the static onMessageReceived event.
 */
using UnityEngine;

namespace Muneris {
	public class MessageImpl : MessageDelegate {
		public static event MessagesBridgeToJs onMessageReceived;

		public void ReceivedMessages(Message[] messages) {
			Manager.Log("Got messages...");
			foreach (Message message in messages) {
				// With no subscribers, messages are dropped silently.
				if (onMessageReceived != null) {
					onMessageReceived(message);
				}
			}
		}

		public delegate void MessagesBridgeToJs (Message message);
	}
}
