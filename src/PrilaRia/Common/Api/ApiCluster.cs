/*
 * Exposes ApiClusterSync's cluster and character calls as promises so callers do not block. Each
 * method starts a new thread, runs the blocking call there, and settles its Deferred only inside
 * callbacks given to UKUnityThread.Run, which the constructor initialises first. Whatever the
 * blocking call throws, such as the exceptions ApiClusterSync raises on a non-OK status, becomes a
 * bare rejection with no error detail. A failure while resolving is also turned into a rejection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Promises;

namespace PrilaRia.Common.Api
{
	public class ApiCluster
	{
		private ApiClusterSync api;

		public ApiCluster(string url, string apiKey)
		{
			UKUnityThread.Init();
			// The API key goes to ApiClusterSync, which hands it to its base class constructor.
			this.api = new ApiClusterSync(url, apiKey);
		}

		/// <summary>
		/// Rejects when the status is not OK, because GetClusters throws in that case.
		/// </summary>
		public Promise<List<ApiClusterSync.Cluster>> GetClusters()
		{
			var d = new Deferred<List<ApiClusterSync.Cluster>>();
			new Thread(() =>
				{
					try
					{
						var result = this.api.GetClusters();
						UKUnityThread.Run(() =>
							{
								try
						{
							d.Resolve(result);
						}
						catch (Exception)
						{
							d.Reject();
						}
							});
					}
					catch (Exception)
					{
						UKUnityThread.Run(() =>
							{
								d.Reject();
							});
					}
				}).Start();
			return d;
		}
		/// <summary>
		/// Resolves with the session's character list; an empty JSON array resolves with an empty
		/// list, and a non-OK status rejects.
		/// </summary>
		public Promise<List<ApiClusterSync.Character>> GetCharacters(string sessionId, string clusterId)
		{
			var d = new Deferred<List<ApiClusterSync.Character>>();
			new Thread(() =>
				{
					try
					{
						var result = this.api.GetCharacters(sessionId, clusterId);
						UKUnityThread.Run(() =>
							{
								try
						{
							d.Resolve(result);
						}
						catch (Exception)
						{
							d.Reject();
						}
							});
					}
					catch (Exception)
					{
						UKUnityThread.Run(() =>
							{
								d.Reject();
							});
					}
				}).Start();
			return d;
		}

		/// <summary>
		/// A non-OK status resolves with false rather than rejecting; only a thrown exception
		/// rejects.
		/// </summary>
		public Promise<bool> SetNotificationOnServerOpenForCharacter(string sessionId, string clusterId, string characterId, bool active)
		{
			var d = new Deferred<bool>();
			new Thread(() =>
				{
					try
					{
						var result = this.api.SetNotificationOnServerOpenForCharacter(sessionId, clusterId, characterId, active);
						UKUnityThread.Run(() =>
							{
								try
						{
							d.Resolve(result);
						}
						catch (Exception)
						{
							d.Reject();
						}
							});
					}
					catch (Exception)
					{
						UKUnityThread.Run(() =>
							{
								d.Reject();
							});
					}
				}).Start();
			return d;
		}

		/// <summary>
		/// Resolves with the name stripped of quotes, or ??? when the reply body is null; a non-OK
		/// status rejects.
		/// </summary>
		public Promise<string> GetCharacterName(string sessionId, string clusterId, long entityUid)
		{
			var d = new Deferred<string>();
			new Thread(() =>
				{
					try
					{
						var result = this.api.GetCharacterName(clusterId, entityUid);
						UKUnityThread.Run(() =>
							{
								try
						{
							d.Resolve(result);
						}
						catch (Exception)
						{
							d.Reject();
						}
							});
					}
					catch (Exception)
					{
						UKUnityThread.Run(() =>
							{
								d.Reject();
							});
					}
				}).Start();
			return d;
		}

		/// <summary>
		/// As with the notification setting, a non-OK status resolves with false and only an
		/// exception rejects.
		/// </summary>
		public Promise<bool> DeleteCharacter(string sessionId, string clusterId, string characterId)
		{
			var d = new Deferred<bool>();
			new Thread(() =>
				{
					try
					{
						var result = this.api.DeleteCharacter(sessionId, clusterId,characterId);
						UKUnityThread.Run(() =>
							{
								try
						{
							d.Resolve(result);
						}
						catch (Exception)
						{
							d.Reject();
						}
							});
					}
					catch (Exception)
					{
						UKUnityThread.Run(() =>
							{
								d.Reject();
							});
					}
				}).Start();
			return d;
		}

		/// <summary>
		/// Resolves with the new character's id, which is null when the reply has no id field; a
		/// non-OK status rejects.
		/// </summary>
		public Promise<string> CreateCharacter(string sessionId, string clusterId, ApiClusterSync.CharacterCreation info)
		{
			var d = new Deferred<string>();
			new Thread(() =>
				{
					try
					{
						var result = this.api.CreateCharacter(sessionId, clusterId, info);
						UKUnityThread.Run(() =>
							{
								try
						{
							d.Resolve(result);
						}
						catch (Exception)
						{
							d.Reject();
						}
							});
					}
					catch (Exception)
					{
						UKUnityThread.Run(() =>
							{
								d.Reject();
							});
					}
				}).Start();
			return d;
		}
	}
}
