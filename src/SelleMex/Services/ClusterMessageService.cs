using System;
using System.Collections.Generic;
using System.Text;
using PrilaRia.Common.Messages;

namespace SelleMex.Services {
	/// <summary>
	/// Message service of a cluster that is this one process: a blocking channel per path, so every
	/// message sent on a path is delivered at once to every subscriber of that path, the sender's
	/// own included.
	/// </summary>
	public class ClusterMessageService : IClusterMessageService {
		private readonly Dictionary<string, MessageChannelBlocking<byte[]>> channels = new Dictionary<string, MessageChannelBlocking<byte[]>>();

		private MessageChannelBlocking<byte[]> Channel(string path) {
			lock (channels) {
				MessageChannelBlocking<byte[]> channel;
				if (!channels.TryGetValue(path, out channel)) {
					channel = new MessageChannelBlocking<byte[]>();
					channels[path] = channel;
				}
				return channel;
			}
		}

		public void SendText(string path, string text) {
			SendBuffer(path, Encoding.UTF8.GetBytes(text));
		}

		public void SendBuffer(string path, byte[] buffer) {
			Channel(path).Publish(buffer);
		}

		public IDisposable SubscribeText(string path, Action<string> processMessage) {
			return SubscribeBuffer(path, buffer => processMessage(Encoding.UTF8.GetString(buffer)));
		}

		public IDisposable SubscribeBuffer(string path, Action<byte[]> processMessage) {
			return Channel(path).Subscribe(processMessage);
		}
	}
}
