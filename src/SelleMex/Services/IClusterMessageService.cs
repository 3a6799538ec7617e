/*
 * Path-addressed text and byte messaging, where each subscription returns an IDisposable handle.
 */
using System;

namespace SelleMex.Services {
	public interface IClusterMessageService {
		void SendText(string path, string text);
		void SendBuffer(string path, byte[] buffer);
		IDisposable SubscribeText(string path, Action<string> processMessage);
		IDisposable SubscribeBuffer(string path, Action<byte[]> processMessage);
	}
}
