/*
 * Cluster-wide character store whose records hold server id, payload, uid, name and clan id. Each
 * lookup or write comes in a blocking form and an Async form that passes its result to a callback
 * instead of returning it.
 */
using System;

namespace SelleMex.Services {
	public struct ClusterDataServiceCharacter {
		public string CurrentServerId;
		public string Payload;
		public long EntityUniqueId;
		public string Name;
		public int ClanId;
	}

	public interface IClusterDataService {
		ClusterDataServiceCharacter GetCharacter(string characterId);
		bool SetCharacter(string characterId, ClusterDataServiceCharacter data, bool release);
		void SetCharacterAsync(string characterId, ClusterDataServiceCharacter data, bool release, Action<bool> result);
		string GetCharacterName(long uid);
		void GetCharacterNameAsync(long uid, Action<string> result);
		long? GetCharacterUid(string name);
		void GetCharacterUidAsync(string name, Action<long?> result);
	}
}
