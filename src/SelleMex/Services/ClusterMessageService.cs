using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using MQTTnet;

namespace SelleMex.Services {
	/// <summary>
	/// Message service of a cluster through its MQTT broker: a path is the topic "CLUSTER/PATH", so a
	/// message sent on a path reaches every subscriber of that path on every server of the cluster
	/// that is connected to the broker, the sender's own included. Subscribers are called on the
	/// MQTT client's thread. A subscription is acknowledged by the broker before Subscribe* returns;
	/// disposing its handle removes the callback, and the topic with its last callback. Before
	/// Connect succeeds (no broker), sends are dropped and subscriptions are only kept here.
	/// </summary>
	public class ClusterMessageService : IClusterMessageService, IDisposable {
		private static readonly ILog log = LogManager.GetLogger(typeof(ClusterMessageService));
		private static readonly TimeSpan connectTimeout = TimeSpan.FromSeconds(2);

		private class Subscription : IDisposable {
			private Action disposeCall;

			public Subscription(Action disposeCall) {
				this.disposeCall = disposeCall;
			}

			public void Dispose() {
				if (disposeCall != null) {
					disposeCall();
				}
				disposeCall = null;
			}
		}

		private readonly string topicPrefix;
		private readonly MqttClientOptions options;
		private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
		private readonly Dictionary<string, List<Action<byte[]>>> subscribers = new Dictionary<string, List<Action<byte[]>>>();

		public ClusterMessageService(string clusterId, string brokerHost, int brokerPort) {
			topicPrefix = clusterId + "/";
			options = new MqttClientOptionsBuilder().WithTcpServer(brokerHost, brokerPort).WithTimeout(TimeSpan.FromSeconds(10)).Build();
			client.ApplicationMessageReceivedAsync += e => {
				Deliver(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray());
				return Task.CompletedTask;
			};
		}

		/// <summary>
		/// Connects to the broker; throws when it is not reached within the connect timeout.
		/// </summary>
		public void Connect() {
			using (var cancel = new CancellationTokenSource(connectTimeout)) {
				client.ConnectAsync(options, cancel.Token).GetAwaiter().GetResult();
			}
		}

		private void Deliver(string topic, byte[] buffer) {
			Action<byte[]>[] receivers;
			lock (subscribers) {
				List<Action<byte[]>> list;
				if (!topic.StartsWith(topicPrefix, StringComparison.Ordinal) || !subscribers.TryGetValue(topic.Substring(topicPrefix.Length), out list)) {
					return;
				}
				receivers = list.ToArray();
			}
			foreach (var receiver in receivers) {
				try {
					receiver(buffer);
				} catch (Exception e) {
					if (log.IsErrorEnabled) log.Error("error in subscriber of cluster message " + topic, e);
				}
			}
		}

		public void SendText(string path, string text) {
			SendBuffer(path, Encoding.UTF8.GetBytes(text));
		}

		public void SendBuffer(string path, byte[] buffer) {
			if (!client.IsConnected) {
				return;
			}
			try {
				client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topicPrefix + path).WithPayload(buffer).Build()).GetAwaiter().GetResult();
			} catch (Exception e) {
				if (log.IsWarnEnabled) log.WarnFormat("cluster message on {0} not sent: {1}", path, e.Message);
			}
		}

		public IDisposable SubscribeText(string path, Action<string> processMessage) {
			return SubscribeBuffer(path, buffer => processMessage(Encoding.UTF8.GetString(buffer)));
		}

		public IDisposable SubscribeBuffer(string path, Action<byte[]> processMessage) {
			lock (subscribers) {
				List<Action<byte[]>> list;
				if (!subscribers.TryGetValue(path, out list)) {
					list = new List<Action<byte[]>>();
					subscribers[path] = list;
					RequestBroker(() => client.SubscribeAsync(topicPrefix + path), "subscribe", path);
				}
				list.Add(processMessage);
			}
			return new Subscription(() => {
				lock (subscribers) {
					List<Action<byte[]>> list;
					if (subscribers.TryGetValue(path, out list) && list.Remove(processMessage) && list.Count == 0) {
						subscribers.Remove(path);
						RequestBroker(() => client.UnsubscribeAsync(topicPrefix + path), "unsubscribe", path);
					}
				}
			});
		}

		// waits for the broker's acknowledgement of a (un)subscription when connected
		private void RequestBroker(Func<Task> request, string what, string path) {
			if (!client.IsConnected) {
				return;
			}
			try {
				request().GetAwaiter().GetResult();
			} catch (Exception e) {
				if (log.IsWarnEnabled) log.WarnFormat("cannot {0} cluster messages on {1}: {2}", what, path, e.Message);
			}
		}

		public void Dispose() {
			client.Dispose();
		}
	}
}
