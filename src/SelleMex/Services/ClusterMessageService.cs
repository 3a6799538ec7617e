using System;
using System.Collections.Generic;

namespace SelleMex.Services {
	/// <summary>
	/// Message service of a cluster that is this one process: every message sent on a path is
	/// delivered at once to every subscriber of that path, the sender's own included.
	/// </summary>
	public class ClusterMessageService : IClusterMessageService {
		private readonly Dictionary<string, List<Action<byte[]>>> subscribers = new Dictionary<string, List<Action<byte[]>>>();

		public void SendText(string path, string text) {
			SendBuffer(path, System.Text.Encoding.UTF8.GetBytes(text));
		}

		public void SendBuffer(string path, byte[] buffer) {
			List<Action<byte[]>> receivers;
			lock (subscribers) {
				if (!subscribers.TryGetValue(path, out receivers)) {
					return;
				}
				receivers = new List<Action<byte[]>>(receivers);
			}
			foreach (var receive in receivers) {
				receive(buffer);
			}
		}

		public IDisposable SubscribeText(string path, Action<string> processMessage) {
			return SubscribeBuffer(path, buffer => processMessage(System.Text.Encoding.UTF8.GetString(buffer)));
		}

		public IDisposable SubscribeBuffer(string path, Action<byte[]> processMessage) {
			lock (subscribers) {
				if (!subscribers.ContainsKey(path)) {
					subscribers[path] = new List<Action<byte[]>>();
				}
				subscribers[path].Add(processMessage);
			}
			return new Subscription(() => {
				lock (subscribers) {
					subscribers[path].Remove(processMessage);
				}
			});
		}

		private class Subscription : IDisposable {
			private Action unsubscribe;

			public Subscription(Action unsubscribe) {
				this.unsubscribe = unsubscribe;
			}

			public void Dispose() {
				if (unsubscribe != null) {
					unsubscribe();
					unsubscribe = null;
				}
			}
		}
	}
}
