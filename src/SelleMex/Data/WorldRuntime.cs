/*
 * Holds the live state of one game world: the clock, the Artemis EntityWorld of online entities,
 * stored offline entities, lookup maps, systems, and world-end and statistics flags, many of them
 * matching fields of WorldStorage. VisitEntities walks online entities and then offline ones until
 * a callback asks to stop, and FindEntityComponent fetches one component from either store.
 * PostDeserialisation builds the name-lookup caches on top of these, so it must run before
 * CacheCharacterNameToUniqueId or CacheClanNameToUniqueId is used.
 */
using Artemis;
using Artemis.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using SelleMex.Data.Cluster;
using SelleMex.Data.Clan;
using SelleMex.Game;
using SelleMex.Game.Skills;
using SelleMex.Utils;

namespace SelleMex.Data
{
	public class WorldRuntime
	{
		public WorldClock Clock;
		public double TimeGameToServerTimeDeltaInSec;
		/** Authoritative on server not synced to client. For server internal use only. Counts up since last restart.
         * During a restart we have TicksSinceLastRestart = 0 towards the end of the last tick before shutdown and TicksSinceLastRestart=1 just after startup is done.
         */
		public int TicksSinceLastRestart;
		public EntityWorld EntityWorld;

		public Dictionary<string, long> CharacterIdEntityUniqueIdMap = new Dictionary<string, long>();
		public Dictionary<string, LastKnownLocation> CharacterIdLastKnownLocationMap = new Dictionary<string, LastKnownLocation>();
		/// <summary>
		/// Entities kept outside EntityWorld, keyed by unique id, which VisitEntities and
		/// FindEntityComponent search when asked for offline entities.
		/// </summary>
		public Dictionary<long, EntityStorage> EntitiesOffline = new Dictionary<long, EntityStorage>();
		// Systems
		public SkillSystem SkillSystem;
		public ItemSystem ItemSystem;
		public ScriptSystem ScriptSystem;
		public IEntityFactory EntityFactory;

		public bool IsWorldSetupNecessary;

		public DataStore DataStore = new DataStore();

		public SkillInstances SkillInstances;


		public Cache<long, string> CacheUniqueIdToCharacterName;
		public Cache<string, long?> CacheCharacterNameToUniqueId;
		public Cache<string, int?> CacheClanNameToUniqueId;

		public bool IsCharacterCreationForbidden;

		// World End
		public bool IsWorldEnded;  // Survived World End
		public Dictionary<long, GeneralStorage> CharacterGeneralStorageMap;


		public int UnixTimestampOfWorldEnd;
		public int WorldEndFinalProcessTicks;
		public bool IsWorldEndReleaseCharactersTriggered;
		public Dictionary<string, ClusterCharacter> ReleasedCharacterMap;
		public Dictionary<string, ClusterCharacter> ClusterCharactersToSaveMap;


		// Stats
		public List<DistributedNumberStorage.Update> UnprocessesStatisticUpdates;
		public List<int> CcuHourlyAvg;
		public List<int> CcuHourlyMax;

		public string WelcomeText;

		public bool DoNotSpawnFootprints;

		public int UnfinishedScriptTickBalance;


		// Still as Hierachy of Entities that process as one
		public List<string> SpawnedPhases;


		/// <summary>
		/// Return true to end the visit; no later entity is passed after that.
		/// </summary>
		public delegate bool VisitEntitiesCallback(bool isOnline, long entityUid, IEnumerable<IComponent> components);

		/// <summary>
		/// Online entities from ActiveEntities come first, then EntitiesOffline, and null entries
		/// are skipped. Once a callback returns true, the short-circuiting "stop ||" keeps it from
		/// being called again and the method returns.
		/// </summary>
		public void VisitEntities(bool visitOnline, bool visitOffline, VisitEntitiesCallback callback)
		{
			bool stop = false;
			if (visitOnline)
			{
				foreach (Entity entity in EntityWorld.EntityManager.ActiveEntities)
				{
					if (entity != null)
					{
						stop = stop || callback(true, entity.UniqueId, entity.Components);
					}
					if (stop)
						return;
				}
			}
			if (visitOffline)
			{
				foreach (KeyValuePair<long, EntityStorage> pair in EntitiesOffline)
				{
					if (pair.Value != null)
					{
						stop = stop || callback(false, pair.Key, pair.Value.Components.Cast<IComponent>());
					}
					if (stop)
						return;
				}
			}
		}

		/// <summary>
		/// An entity found online wins, and whatever its GetComponent gives is returned. The
		/// offline search matches the exact type only, so subclasses of T are not found, and it
		/// yields null when no component matches. Throws when neither searched store has the
		/// entity, including when both flags are false.
		/// </summary>
		public T FindEntityComponent<T>(bool searchOnline, bool searchOffline, long uniqueId) where T : ComponentSerializable
		{
			if (searchOnline)
			{
				var e = EntityWorld.EntityManager.GetEntityByUniqueId(uniqueId);
				if (e != null)
				{
					return e.GetComponent<T>();
				}
			}
			if (searchOffline)
			{
				if (EntitiesOffline != null)
				{
					EntityStorage store = null;
					if (EntitiesOffline.TryGetValue(uniqueId, out store) && store.Components != null)
					{
						return (T)store.Components.FirstOrDefault(it => it.GetType().Equals(typeof(T)));
					}
				}
			}
			throw new Exception("component or entity not found");
		}

		/// <summary>
		/// Uses the cheap lookup by entityId only when that slot holds the entity with the expected
		/// unique id; otherwise it falls back to the search by unique id, which can yield null.
		/// </summary>
		public Entity GetEntityQuickAndSafe(int entityId, long entityUid)
		{
			Entity e = EntityWorld.GetEntity(entityId);
			if (e != null && e.UniqueId == entityUid)
			{
				return e;
			}
			else
			{
				e = EntityWorld.EntityManager.GetEntityByUniqueId(entityUid);
			}
			return e;
		}

		public void PostDeserialisation()
		{
			// CacheCharacterNameToUniqueId
			{
				CacheCharacterNameToUniqueId = new Cache<string, long?>((string name) =>
				{
					long? uid = null;
					VisitEntities(true, true, (isOnline, entityUid, components) => {

						// Passing isOnline and its negation searches only the store the visited
						// entity came from.
						ACName acName = FindEntityComponent<ACName>(isOnline, !isOnline, entityUid);
						if (acName != null && acName.Name == name)
						{
							uid = entityUid;
							return true;
						}

						return false;
					});
					return uid;
				});
			}

			// CacheClanNameToUniqueId
			{
				CacheClanNameToUniqueId = new Cache<string, int?>((string name) =>
				{
					// Yields null when no entity carries ACClanDatabase, when its ClanMap is null
					// or when no clan has that name; otherwise it yields the first matching
					// ClanMap key.
					var e = EntityWorld.EntityManager.GetOneEntityWith<ACClanDatabase>();
					if (e != null)
					{
						var clanDatabase = e.GetComponent<ACClanDatabase>();
						if (clanDatabase.ClanMap != null)
						{
							foreach (var pair in clanDatabase.ClanMap)
							{
								if (pair.Value != null && pair.Value.Name == name)
								{
									return pair.Key;
								}
							}
						}
						return null;
					}
					else
					{
						return null;
					}
				});
			}
		}
	}
}
