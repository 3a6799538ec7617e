/*
 * Keeps numeric statistics for characters and clans in a DistributedNumberStorage, addressed by
 * the integer codes that KeyString2Int assigns to the string keys. Other code reports changes
 * through the static Notify methods. These broadcast on the EventBus to the Do* listeners
 * registered in LoadContent, which write to storage, patch the per-key timed caches and add the
 * character or clan to the dirty sets. On each update, ProcessEntities hands the cached values of
 * dirty entries to script callbacks named on the first ACStatistics entity, then runs queued
 * foreground work and lets storage process. The GetStatsAll* requests combine cached top-10 pages
 * with the caller's own rank, and recomputed pages drive top-3 and top-10 challenge counters.
 */
using UnityEngine;
using Artemis.Manager;
using System;
using System.Collections.Generic;
using Artemis;
using System.Linq;
using SelleMex.Data.Statistics;
using SelleMex.Data;
using SelleMex.Game;
using SelleMex.Utils;
using Artemis.Attributes;
using Assets.Code.Common;
using Artemis.System;

using SelleMex.Game.Helpers;

/// <summary>
/// Runs synchronously in the Update loop. The aspect set in the constructor limits ActiveEntities
/// to entities with ACStatistics, and Begin reads the callback names from the first of them.
/// </summary>
[ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous, GameLoopType = GameLoopType.Update, Layer = 0)]
public class ASStatistics : EntitySystem
{
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ASStatistics));

	/// <summary>
	/// Taken from the BlackBoard in LoadContent and used for the clock, the script system, entity
	/// lookups and name lookups, so nothing here works before LoadContent has run.
	/// </summary>
	private WorldRuntime world;
	private ASClans clans;

	public ASStatistics()
		: base(Aspect.All(typeof(ACStatistics)))
	{


	}

	/// <summary>
	/// Callers pass these strings, and KeyString2Int turns each one into the number that storage
	/// uses. A new key needs a case there, and it also needs an entry in KEYS_CHAR or KEYS_CLAN to
	/// get a cache in LoadContent.
	/// </summary>
	public const string KEY_CHAR_KILLED_SOMEONE = "kills";
	public const string KEY_CHAR_DEATHS = "deaths";
	public const string KEY_CHAR_GANKS = "ganks";
	public const string KEY_CHAR_REZZS = "rezzs";
	public const string KEY_CHAR_RES_LOOTED_FROM_RES_SPOT = "res_res_looted";
	public const string KEY_CHAR_XP_LOOTED_FROM_RES_SPOT = "res_xp_looted";
	public const string KEY_CHAR_MOBS_KILLED = "mobs_killed";
	public const string KEY_CHAR_MOBS_XP_LOOTED = "mob_xp_looted";
	public const string KEY_CHAR_BUILDINGS_BUILD = "builds";
	public const string KEY_CHAR_ITEMS_CRAFTED = "crafts";
	public const string KEY_CHAR_LEVELS_GAINED = "levels";
	public const string KEY_CHAR_RESPECT_GAINED = "char_respect";
	public const string KEY_CHAR_JAILORS_KILLED = "char_jailors";
	public const string KEY_CHAR_UNLOCKS = "char_unlocks";
	public const string KEY_CHAR_LAST_TRACKED_DAY_TS = "last_tracked_day_ts"; //hidden, only used for internal tracking
	public const string KEY_CHAR_DAYS_PLAYED = "days_played";
	public const string KEY_CHAR_COMB_RESPECT = "char_comb_respect";

	//clans
	public const string KEY_CLAN_RES_SPOTS_TAKEN = "res_spots_taken";
	public const string KEY_CLAN_RES_SPOTS_LOST = "res_spots_lost";
	public const string KEY_CLAN_RES_SPOTS_OWNED_DURATION = "res_owned_duration";
	public const string KEY_CLAN_CITÝ_CLAIM_ORDER = "city_claim_order";
	public const string KEY_CLAN_CITY_OWNED_DURATION = "city_owned_duration";
	public const string KEY_CLAN_OFF_SIEGE_WON = "off_siege_won";
	public const string KEY_CLAN_OFF_SIEGE_LOST = "off_siege_lost";
	public const string KEY_CLAN_DEF_SIEGE_WON = "def_siege_won";
	public const string KEY_CLAN_DEF_SIEGE_LOST = "def_siege_lost";
	public const string KEY_CLAN_RESPECT_GAINED = "clan_respect";
	public const string KEY_CLAN_JAILORS_KILLED = "clan_jailors";
	public const string KEY_CLAN_DONATIONS = "clan_donations";
	public const string KEY_CLAN_RESPECT_FROM_RES = "respect_from_res";
	public const string KEY_CLAN_COMB_RESPECT = "clan_comb_respect";
	public const string KEY_CLAN_COMB_ELEGANCE = "clan_comb_elegance";
	public const string KEY_CLAN_COMB_EFFICIENCY = "clan_comb_efficiency";
	public const string KEY_CLAN_AGGRESSION = "aggression";
	public const string KEY_CLAN_DOMINION = "dominion";
	public const string KEY_CLAN_PROSPERITY = "prosperity";

	public const string KEY_CHAR_BOSS_DMG = "boss_dmg";
	public const string KEY_CHAR_BOSS_KILLS = "boss_kills";
	public const string KEY_CHAR_EVENT_ACTIVATE = "event_activate";
	public const string KEY_CHAR_EVENT_TAKE_OVER = "event_take_over";

	//only used to start counter parallism, nobody really does something for.
	public const string KEY_NOP = "nop";

	/// <summary>
	/// Maps a statistic key to the integer type used by storage and by cacheMap. Unknown strings
	/// are logged as errors and return 0, the same number as KEY_NOP, so they read and write the
	/// same storage type as KEY_NOP.
	/// </summary>
	public static int KeyString2Int(string s)
	{
		switch (s)
		{
			case KEY_CHAR_KILLED_SOMEONE:
				return 1;
			case KEY_CHAR_DEATHS:
				return 2;
			case KEY_CHAR_GANKS:
				return 3;
			case KEY_CHAR_REZZS:
				return 4;
			case KEY_CHAR_RES_LOOTED_FROM_RES_SPOT:
				return 5;
			case KEY_CHAR_XP_LOOTED_FROM_RES_SPOT:
				return 6;
			case KEY_CHAR_MOBS_KILLED:
				return 7;
			case KEY_CHAR_MOBS_XP_LOOTED:
				return 8;
			case KEY_CHAR_BUILDINGS_BUILD:
				return 9;
			case KEY_CHAR_ITEMS_CRAFTED:
				return 10;
			case KEY_CHAR_LEVELS_GAINED:
				return 11;
			case KEY_CHAR_DAYS_PLAYED:
				return 12;
			case KEY_CHAR_RESPECT_GAINED:
				return 13;
			case KEY_CHAR_JAILORS_KILLED:
				return 14;
			case KEY_CHAR_UNLOCKS:
				return 15;

			case KEY_CLAN_RES_SPOTS_TAKEN:
				return 16;
			case KEY_CLAN_RES_SPOTS_LOST:
				return 17;
			case KEY_CLAN_RES_SPOTS_OWNED_DURATION:
				return 18;
			case KEY_CLAN_CITÝ_CLAIM_ORDER:
				return 19;
			case KEY_CLAN_CITY_OWNED_DURATION:
				return 20;
			case KEY_CLAN_OFF_SIEGE_WON:
				return 21;
			case KEY_CLAN_OFF_SIEGE_LOST:
				return 22;
			case KEY_CLAN_DEF_SIEGE_WON:
				return 23;
			case KEY_CLAN_DEF_SIEGE_LOST:
				return 24;
			case KEY_CLAN_RESPECT_GAINED:
				return 25;
			case KEY_CLAN_JAILORS_KILLED:
				return 26;
			case KEY_CLAN_DONATIONS:
				return 27;
			case KEY_CLAN_RESPECT_FROM_RES:
				return 28;

			// Storage is addressed by these numbers, so giving an existing key a different number
			// would point it at other stored values.
			case KEY_CLAN_COMB_RESPECT:
				return 30;
			case KEY_CLAN_COMB_ELEGANCE:
				return 31;
			case KEY_CLAN_COMB_EFFICIENCY:
				return 32;
			case KEY_CHAR_LAST_TRACKED_DAY_TS:
				return 33;

			case KEY_CLAN_AGGRESSION:
				return 34;
			case KEY_CLAN_DOMINION:
				return 35;
			case KEY_CLAN_PROSPERITY:
				return 36;
			case KEY_CHAR_BOSS_DMG:
				return 37;
			case KEY_CHAR_BOSS_KILLS:
				return 38;
			case KEY_CHAR_EVENT_ACTIVATE:
				return 39;
			case KEY_CHAR_EVENT_TAKE_OVER:
				return 40;
			case KEY_CHAR_COMB_RESPECT:
				return 41;
			case KEY_NOP:
				return 0;
			// Callers are not told that a key was unknown; they only get 0.
			default:
				if (log.IsErrorEnabled)
				{
					log.ErrorFormat("invalid statistic string: {0}", s);
				}
				return 0;
		}
	}

	/// <summary>
	/// Character keys for which LoadContent builds a cache and which RecalcCharacterValues and
	/// RecalcClanValues read for every character or member. This includes the hidden day timestamp,
	/// so scripts receive it too.
	/// </summary>
	public readonly string[] KEYS_CHAR = new string[]{
		KEY_CHAR_KILLED_SOMEONE,
		KEY_CHAR_DEATHS,
		KEY_CHAR_GANKS,
		KEY_CHAR_REZZS,
		KEY_CHAR_RES_LOOTED_FROM_RES_SPOT,
		KEY_CHAR_XP_LOOTED_FROM_RES_SPOT,
		KEY_CHAR_MOBS_KILLED,
		KEY_CHAR_MOBS_XP_LOOTED,
		KEY_CHAR_BUILDINGS_BUILD,
		KEY_CHAR_ITEMS_CRAFTED,
		KEY_CHAR_LEVELS_GAINED,
		KEY_CHAR_DAYS_PLAYED,
		KEY_CHAR_LAST_TRACKED_DAY_TS,
		KEY_CHAR_RESPECT_GAINED,
		KEY_CHAR_JAILORS_KILLED,
		KEY_CHAR_UNLOCKS,
		KEY_CHAR_COMB_RESPECT,
		KEY_CHAR_BOSS_DMG,
		KEY_CHAR_BOSS_KILLS,
		KEY_CHAR_EVENT_ACTIVATE,
		KEY_CHAR_EVENT_TAKE_OVER,
	};

	/// <summary>
	/// Clan keys for which LoadContent builds a cache and whose cached values RecalcClanValues
	/// hands to the clan script.
	/// </summary>
	public readonly string[] KEYS_CLAN = new string[]
	{
		KEY_CLAN_RES_SPOTS_TAKEN,
		KEY_CLAN_RES_SPOTS_LOST,
		KEY_CLAN_RES_SPOTS_OWNED_DURATION,
		KEY_CLAN_CITÝ_CLAIM_ORDER,
		KEY_CLAN_CITY_OWNED_DURATION,
		KEY_CLAN_OFF_SIEGE_WON,
		KEY_CLAN_OFF_SIEGE_LOST,
		KEY_CLAN_DEF_SIEGE_WON,
		KEY_CLAN_DEF_SIEGE_LOST,
		KEY_CLAN_RESPECT_GAINED,
		KEY_CLAN_JAILORS_KILLED,
		KEY_CLAN_DONATIONS,
		KEY_CLAN_RESPECT_FROM_RES,
		KEY_CLAN_COMB_ELEGANCE,
		KEY_CLAN_COMB_EFFICIENCY,
		KEY_CLAN_COMB_RESPECT,
		KEY_CLAN_AGGRESSION,
		KEY_CLAN_DOMINION,
		KEY_CLAN_PROSPERITY,
	};
	/// <summary>
	/// Page title to a CachedCall that builds that page's top-10 list. Setup fills it, and until
	/// then any lookup by title throws KeyNotFoundException.
	/// </summary>
	private Dictionary<string, CachedCall<List<StatisticsListEntry>>> top10StatisticPages = new Dictionary<string, CachedCall<List<StatisticsListEntry>>>();
	/// <summary>
	/// Holds work that storage callbacks enqueue so that it runs when ProcessEntities calls Execute
	/// during this system's update.
	/// </summary>
	private SimpleFiberScoped fiberForeground = new SimpleFiberScoped();

	/// <summary>
	/// Clan page titles mapped to statistic keys. The same titles are used as literals in
	/// ProcessDirty, so renaming one means changing both places.
	/// </summary>
	private Dictionary<string, string> clanPageKeyMap = new Dictionary<string, string>{
		{ "Respect", KEY_CLAN_COMB_RESPECT },
		{ "Elegance", KEY_CLAN_COMB_ELEGANCE },
		{ "Efficiency", KEY_CLAN_COMB_EFFICIENCY }
	};

	/// <summary>
	/// Character page titles mapped to statistic keys, used like clanPageKeyMap.
	/// </summary>
	private Dictionary<string, string> characterPageKeyMap = new Dictionary<string, string>{
		{"Respect (Solo)", KEY_CHAR_COMB_RESPECT},
	};


	/// <summary>
	/// Characters and clans whose script recalculation is pending. ProcessDirty drains both sets;
	/// HashSet keeps each id only once, however many updates arrive in one frame.
	/// </summary>
	private HashSet<long> dirtyCharacterUniqueIds = new HashSet<long>();
	private HashSet<int> dirtyClanIds = new HashSet<int>();

	/// <summary>
	/// Set each time a top-10 page is recomputed, and read and reset in ProcessDirty to award
	/// challenge counters once per refresh.
	/// </summary>
	private bool top10ChallengesNecessary;
	/// <summary>
	/// True only while ProcessDirty enumerates the dirty sets, so Do* handlers do not add to a set
	/// that is being enumerated, which would throw.
	/// </summary>
	private bool isRecalcSuppressed;

	/// <summary>
	/// The ACStatistics component found by Begin. It is null until one exists, and while it is null
	/// no script recalculation happens.
	/// </summary>
	private ACStatistics currentMainStatistics;
	/// <summary>
	/// Created in LoadContent, processed once per update in ProcessEntities, and disposed and
	/// cleared in UnloadContent.
	/// </summary>
	private DistributedNumberStorage storage;

	/// <summary>
	/// Begin and End bracket each update with this profiler.
	/// </summary>
	private Profiler profiler = new Profiler(1, "ASStatistics", BlackBoardExtension.GetTracking(BlackBoard));

	/// <summary>
	/// Broadcasts an increment. DoCharacterInc receives it only after LoadContent has registered
	/// the listener.
	/// </summary>
	public static void NotifyCharacterInc(Artemis.Entity characterEntity, string key, float inc)
	{
		EventBus.Broadcast<long, string, float>(EventBusEvent.STATISTICS_CHARACTER_INC, characterEntity.UniqueId, key, inc);
	}

	//invalid entity may call this, so give the uniqueId instead of the entity itself.
	public static void NotifyCharacterInc(long characterEntityUniqueId, string key, float inc)
	{
		EventBus.Broadcast<long, string, float>(EventBusEvent.STATISTICS_CHARACTER_INC, characterEntityUniqueId, key, inc);
	}

	/// <summary>
	/// Broadcasts an absolute value for a character, which DoCharacterSet handles.
	/// </summary>
	public static void NotifyCharacterSet(long characterEntityUniqueId, string key, float set)
	{
		EventBus.Broadcast<long, string, float>(EventBusEvent.STATISTICS_CHARACTER_SET, characterEntityUniqueId, key, set);
	}

	public static void NotifyCharacterSet(Artemis.Entity characterEntity, string key, float set)
	{
		EventBus.Broadcast<long, string, float>(EventBusEvent.STATISTICS_CHARACTER_SET, characterEntity.UniqueId, key, set);
	}

	/// <summary>
	/// The clan variants carry an int clan id and reach DoClanSet and DoClanInc.
	/// </summary>
	public static void NotifyClanSet(int clanId, string key, float set)
	{
		EventBus.Broadcast<int, string, float>(EventBusEvent.STATISTICS_CLAN_SET, clanId, key, set);
	}

	public static void NotifyClanInc(int clanId, string key, float inc)
	{
		EventBus.Broadcast<int, string, float>(EventBusEvent.STATISTICS_CLAN_INC, clanId, key, inc);
	}

	/// <summary>
	/// Wires the listeners and builds storage and the caches. The order matters: storage must exist
	/// before the cache loaders capture it, and balancing must be read before its timeout is passed
	/// to the caches.
	/// </summary>
	public override void LoadContent()
	{
		if (log.IsDebugEnabled)
		{
			log.Debug("ASStatistics");
		}

		clans = EntityWorld.SystemManager.GetSystem<ASClans>();
		world = BlackBoardExtension.GetWorld(BlackBoard);

		EventBus.AddListener<long, string, float>(EventBusEvent.STATISTICS_CHARACTER_INC, DoCharacterInc);
		EventBus.AddListener<int, string, float>(EventBusEvent.STATISTICS_CLAN_INC, DoClanInc);
		EventBus.AddListener<long, string, float>(EventBusEvent.STATISTICS_CHARACTER_SET, DoCharacterSet);
		EventBus.AddListener<int, string, float>(EventBusEvent.STATISTICS_CLAN_SET, DoClanSet);

		EventBus.AddListener<Entity>(EventBusEvent.CHARACTER_ENTER, OnCharacterEnter);

		var apiSync = BlackBoardExtension.GetServerClusterApi(BlackBoard);
		var cluster = BlackBoardExtension.GetServerCluster(BlackBoard);

		// storage is handed the world's list of pending updates, so unprocessed updates live on
		// the world object. The list is created here only when the world has none yet.
		if (world.UnprocessesStatisticUpdates == null)
		{
			world.UnprocessesStatisticUpdates = new List<DistributedNumberStorage.Update>();
		}

		storage = new DistributedNumberStorage(apiSync, cluster, world.UnprocessesStatisticUpdates);
		balancing = BlackBoardExtension.GetBalancing(BlackBoard);

		cacheMap = new Dictionary<int, CacheTimedAsync<long, float>>();

		// Union merges the clan and character keys into one sequence, so each key gets one cache
		// keyed by its integer type.
		foreach (var key in KEYS_CLAN.Union(KEYS_CHAR))
		{
			var type = KeyString2Int(key);
			// type is declared inside the loop, so each lambda captures its own value. The loader
			// fetches that type for one id from storage and fills the cache when the result
			// arrives.
			cacheMap[type] = new CacheTimedAsync<long, float>((uniq, c) =>
			{
				storage.Get(type, uniq).Done(val =>
				{
					c.Set(uniq, val);
				});
			}, balancing.StatisticsCacheTimeoutInSec);
		}

		// Caches, per statistic type, the top 10 entries in descending order, fetched from storage
		// with offset 0 and count 10. SetupTop10Page builds pages from this.
		cacheTop = new CacheTimedAsync<int, List<UKTuple<long, float>>>((type, c) =>
		{
			storage.GetNumbersDesc(type, 0, 10).Done(val =>
			{
				c.Set(type, val);
			});
		}, balancing.StatisticsCacheTimeoutInSec);

		// When caches are cleared, every character and clan is queued so that its script
		// recalculation runs again on the next update.
		EventBus.AddListener(EventBusEvent.CLEAR_CACHES, () =>
		{
			MarkAllDirty();
		});
	}

	/// <summary>
	/// Fetches one id's score and offset for a statistic and turns them into a list entry. Both
	/// resolution and rejection are enqueued on fiberForeground, so callers' Done and Fail handlers
	/// run during ProcessEntities rather than in the storage callback.
	/// </summary>
	private Promises.Promise<StatisticsListEntry> CalculateSelfEntry(long id, string selfName, string statsKey)
	{
		var deferred = new Promises.Deferred<StatisticsListEntry>();
		var statsType = KeyString2Int(statsKey);

		storage.GetWithOffset(statsType, id).Done(pair =>
		{
			fiberForeground.Enqueue(() =>
			{
				// The score is floored and the rank is one-based. For example, a pair of 12.7 and
				// 0 gives a Score of 12 and a Rank of 1.
				deferred.Resolve(new StatisticsListEntry
				{
					Id = id,
					Text = selfName,
					Score = (int)Mathf.Floor(pair.a),
					Rank = pair.b + 1,
				});
			});
		}).Fail(() =>
		{
			fiberForeground.Enqueue(() =>
			{
				deferred.Reject();
			});
		});

		return deferred;
	}

	/// <summary>
	/// Builds one page per clanPageKeyMap title from the cached top-10 list, then adds the clan's
	/// own entry to each page asynchronously. result is called exactly once, with the pages or with
	/// null.
	/// </summary>
	public void GetStatsAllForClan(int clanId, Action<StatisticsAll> result)
	{
		try
		{
			var statsAllResult = new StatisticsAll { Pages = new Dictionary<string, SelleMex.Data.Statistics.StatisticsList>() };

			//build pages
			var clanName = "???";
			var clan = clans.FindClan(clanId);
			if (clan != null)
			{
				clanName = clan.Name;
			}

			var selfPromises = new List<Promises.Promise>();

			foreach (var x in clanPageKeyMap)
			{
				var pageKey = x.Key;
				// Before Setup has run, this indexer throws, and the catch block reports null.
				var entriesWithTimestamp = top10StatisticPages[pageKey].GetWithLastUpdateUnixTimestamp();
				var page = new SelleMex.Data.Statistics.StatisticsList
				{
					Self = null,
					Entries = entriesWithTimestamp.a,
					UnixTimestampOfLastUpdate = entriesWithTimestamp.b,
				};

				statsAllResult.Pages[pageKey] = page;

				if (clan != null) //no clan, nothing to calculate, self is empty
				{
					var statsKey = x.Value;
					selfPromises.Add(CalculateSelfEntry(clanId, clanName, statsKey).Done((self) =>
					{
						page.Self = self;
					}));
				}
			}

			//wait for all promises to be done and return the result
			if (selfPromises.Count == 0)
			{
				result(statsAllResult);
			}
			else
			{
				// Waits until every Self lookup has either resolved or been rejected before
				// handing over the pages. Pages whose lookup succeeded already have Self filled in
				// by then.
				Promises.Deferred.WhenResolvedOrRejected(selfPromises).Done(() =>
				{
					result(statsAllResult);
				})
				.Fail(() =>
				{
					result(null);
				});
			}
		}
		catch (Exception e)
		{
			if (log.IsErrorEnabled)
			{
				log.Error("GetStatsAllForClan failed", e);
			}

			result(null);
		}
	}

	/// <summary>
	/// Requests the character pages first and then the clan pages, and merges both into one result.
	/// A null result from either part just contributes no pages.
	/// </summary>
	public void GetStatsAllForCharacterAndClan(long characterId, int clanId, Action<StatisticsAll> result)
	{
		GetStatsAllForCharacter(characterId, charAll =>
		{
			GetStatsAllForClan(clanId, clanAll =>
			{
				try
				{
					StatisticsAll finalResult = new StatisticsAll { Pages = new Dictionary<string, StatisticsList>() };
					if (charAll != null && charAll.Pages != null)
					{
						foreach (var x in charAll.Pages)
						{
							finalResult.Pages[x.Key] = x.Value;
						}
					}

					if (clanAll != null && clanAll.Pages != null)
					{
						foreach (var x in clanAll.Pages)
						{
							// When both parts use the same title, the clan page replaces the
							// character page. The current titles do not overlap.
							finalResult.Pages[x.Key] = x.Value;
						}
					}

					result(finalResult);
				}
				catch (Exception e)
				{
					if (log.IsErrorEnabled)
					{
						log.Error("GetStatsAllForCharacterAndClan failed", e);
					}

					result(null);
				}
			});
		});
	}

	/// <summary>
	/// Same flow as GetStatsAllForClan, but with no existence check. Every page gets a Self lookup,
	/// and an unknown character is shown under the name "???".
	/// </summary>
	public void GetStatsAllForCharacter(long characterId, Action<StatisticsAll> result)
	{
		try
		{
			var statsAllResult = new StatisticsAll { Pages = new Dictionary<string, SelleMex.Data.Statistics.StatisticsList>() };

			//build pages

			var characterName = SelleMex.Game.Helpers.NameHelper.GetName(world, characterId, "???");

			var selfPromises = new List<Promises.Promise>();

			foreach (var x in characterPageKeyMap)
			{
				var pageKey = x.Key;
				var entriesWithTimestamp = top10StatisticPages[pageKey].GetWithLastUpdateUnixTimestamp();
				var page = new SelleMex.Data.Statistics.StatisticsList
				{
					Self = null,
					Entries = entriesWithTimestamp.a,
					UnixTimestampOfLastUpdate = entriesWithTimestamp.b,
				};

				statsAllResult.Pages[pageKey] = page;

				var statsKey = x.Value;

				// Unlike the clan path, a Self entry is always requested, so selfPromises is empty
				// only when characterPageKeyMap is empty.
				selfPromises.Add(CalculateSelfEntry(characterId, characterName, statsKey).Done((self) =>
				{
					page.Self = self;
				}));
			}

			//wait for all promises to be done and return the result
			if (selfPromises.Count == 0)
			{
				result(statsAllResult);
			}
			else
			{
				// As on the clan path, a failed Self lookup only leaves that page's Self empty.
				Promises.Deferred.WhenResolvedOrRejected(selfPromises).Done(() =>
				{
					result(statsAllResult);
				})
				.Fail(() =>
				{
					result(null);
				});
			}
		}
		catch (Exception e)
		{
			if (log.IsErrorEnabled)
			{
				log.Error("GetStatsAllForCharacter failed", e);
			}

			result(null);
		}
	}

	//setup top10 pages
	private void SetupTop10Page(string pageKey, string statsKey, int limit, int statsTimeout, Func<long, string> solveIdToNameCallback, Func<long, bool> existsCallback)
	{
		// The CachedCall recomputes the page from cacheTop each time its timeout lapses. If
		// cacheTop has no data yet for the type, the page is an empty list.
		top10StatisticPages[pageKey] = new CachedCall<List<SelleMex.Data.Statistics.StatisticsListEntry>>(() =>
		{
			var result = new List<StatisticsListEntry>();

			var statsType = KeyString2Int(statsKey);


			var numbers = cacheTop.Get(statsType);
			var rank = 0; //it continues

			if (numbers != null)
			{
				foreach (var x in numbers)
				{
					var score = x.b;
					var entityId = x.a;

					// Entries with a score of zero or below are dropped, and rank only advances
					// for kept entries. For example, scores 50, 30 and 0 give ranks 1 and 2 and no
					// third entry.
					if (score <= 0)
						continue;

					result.Add(new StatisticsListEntry
					{
						Id = entityId,
						Rank = rank + 1,
						Score = (int)Mathf.Floor(score),
						Text = solveIdToNameCallback(entityId),
					});

					rank++;
				}
			}

			// Every recompute requests another round of challenge counters in ProcessDirty.
			top10ChallengesNecessary = true;

			return result;
		}, statsTimeout);
	}

	/// <summary>
	/// Removes the five listeners added in LoadContent and disposes storage. Anything that touches
	/// storage after this point fails on the null reference.
	/// </summary>
	public override void UnloadContent()
	{
		EventBus.RemoveListener<long, string, float>(EventBusEvent.STATISTICS_CHARACTER_INC, DoCharacterInc);
		EventBus.RemoveListener<int, string, float>(EventBusEvent.STATISTICS_CLAN_INC, DoClanInc);
		EventBus.RemoveListener<long, string, float>(EventBusEvent.STATISTICS_CHARACTER_SET, DoCharacterSet);
		EventBus.RemoveListener<int, string, float>(EventBusEvent.STATISTICS_CLAN_SET, DoClanSet);

		EventBus.RemoveListener<Entity>(EventBusEvent.CHARACTER_ENTER, OnCharacterEnter);

		storage.Dispose();
		storage = null;
	}

	/// <summary>
	/// Counts a played day at most once per 86400 seconds for each character, using the stored
	/// timestamp. It also queues the character and its clan for recalculation.
	/// </summary>
	void OnCharacterEnter(Entity characterEntity)
	{
		var characterUniqueId = characterEntity.UniqueId;
		GetCharacterValue(characterEntity.UniqueId, ASStatistics.KEY_CHAR_LAST_TRACKED_DAY_TS).Done(lastEnterTrackedTimestamp =>
		{
			int currTime = world.Clock.UnixTimestamp();
			// If the last tracked time is 1000 and the clock reads 87400, the difference is 86400,
			// so the timestamp is moved to 87400 and days_played goes up by 1.
			if (currTime - lastEnterTrackedTimestamp >= 86400)
			{
				if (log.IsInfoEnabled)
				{
					log.InfoFormat("inc days played for euid {0}", characterUniqueId);
				}
				SetCharacterValue(characterEntity.UniqueId, ASStatistics.KEY_CHAR_LAST_TRACKED_DAY_TS, currTime);
				NotifyCharacterInc(characterEntity.UniqueId, ASStatistics.KEY_CHAR_DAYS_PLAYED, 1);
			}
		}).Fail(() =>
		{
			if (log.IsInfoEnabled)
			{
				log.InfoFormat("no last day played value -> set for euid {0}", characterUniqueId);
			}
			// If the lookup fails, only the timestamp is written, so the first entry is not
			// counted as a day.
			var currTime = world.Clock.UnixTimestamp();
			SetCharacterValue(characterEntity.UniqueId, ASStatistics.KEY_CHAR_LAST_TRACKED_DAY_TS, currTime);
		});

		if (characterEntity != null)
		{
			var acOwner = characterEntity.GetComponent<ACOwner>();
			// Only characters in a clan (ClanId above 0) are queued here.
			if (acOwner != null && acOwner.ClanId > 0)
			{
				dirtyClanIds.Add(acOwner.ClanId);
				dirtyCharacterUniqueIds.Add(characterEntity.UniqueId);
			}
		}
	}

	/// <summary>
	/// Writes straight to storage. It bypasses the event bus, the ignore check, the cache patch and
	/// dirty marking.
	/// </summary>
	private void SetCharacterValue(long characterUniqueId, string key, float val)
	{
		storage.Set(KeyString2Int(key), characterUniqueId, val);
	}

	/// <summary>
	/// Integer statistic type to a timed cache of values per id, filled in LoadContent for every
	/// key in KEYS_CHAR and KEYS_CLAN.
	/// </summary>
	private Dictionary<int, CacheTimedAsync<long, float>> cacheMap;
	private CacheTimedAsync<int, List<UKTuple<long, float>>> cacheTop;
	private Balancing balancing;

	/// <summary>
	/// Returns whatever the per-key cache gives right away; the cache loads missing values from
	/// storage asynchronously.
	/// </summary>
	public float GetCharacterValueCached(long characterUniqueId, string key, float defaultVal = 0f)
	{
		return GetValueCached(characterUniqueId, key, defaultVal);
	}

	/// <summary>
	/// Renews the cached value for this id, but only for keys that have a cache, so unknown keys
	/// are ignored here.
	/// </summary>
	private void RenewCachedValue(long uniq, string key)
	{
		var intKey = KeyString2Int(key);
		CacheTimedAsync<long, float> cache;
		if (cacheMap.TryGetValue(intKey, out cache))
			cache.Renew(uniq);
	}

	/// <summary>
	/// The key must be in KEYS_CHAR or KEYS_CLAN, otherwise the cacheMap indexer throws
	/// KeyNotFoundException.
	/// </summary>
	private float GetValueCached(long uniq, string key, float defaultVal)
	{
		var intKey = KeyString2Int(key);
		return cacheMap[intKey].Get(uniq);
	}

	public float GetClanValueCached(int clanId, string key, float defaultVal = 0f)
	{
		return GetValueCached(clanId, key, defaultVal);
	}

	public Promises.Promise<float> GetCharacterValue(long characterUniqueId, string key)
	{
		return GetValue(characterUniqueId, key);
	}

	/// <summary>
	/// Reads directly from storage rather than from the cache. The promise settles on
	/// fiberForeground, so its handlers run during ProcessEntities.
	/// </summary>
	private Promises.Promise<float> GetValue(long uniq, string key)
	{
		var result = new Promises.Deferred<float>();

		storage.Get(KeyString2Int(key), uniq).Done(val =>
		{
			fiberForeground.Enqueue(() =>
			{
				result.Resolve(val);
			});
		}).Fail(() =>
		{
			fiberForeground.Enqueue(() =>
			{
				result.Reject();
			});
		});
		return result;
	}

	public Promises.Promise<float> GetClanValue(int clanId, string key)
	{
		return GetValue(clanId, key);
	}

	/// <summary>
	/// Increments in storage and in the cache. Storage is updated first, and then the cached entry
	/// is renewed and patched so that readers see the new value before the fetch completes.
	/// </summary>
	private void DoClanInc(int clanId, string key, float inc)
	{
		if (log.IsInfoEnabled)
		{
			log.InfoFormat("clan inc id={0} key={1} inc={2}", clanId, key, inc);
		}
		var intKey = KeyString2Int(key);
		storage.Inc(intKey, clanId, inc);
		RenewCachedValue(clanId, key);

		if (!isRecalcSuppressed)
		{
			dirtyClanIds.Add(clanId);
		}

		if (cacheMap.ContainsKey(intKey))
		{
			var cache = cacheMap[intKey];
			// Patches the cache with the old cached value plus the increment. For example, a
			// cached 5 and an inc of 2 give 7.
			var prev = cache.GetCachedOrDefault(clanId);
			cache.Patch(clanId, prev + inc);
		}
	}

	/// <summary>
	/// A set overwrites both storage and the cached value with the same number, so no renew is
	/// needed.
	/// </summary>
	private void DoClanSet(int clanId, string key, float set)
	{
		if (log.IsInfoEnabled)
		{
			log.InfoFormat("clan set id={0} key={1} inc={2}", clanId, key, set);
		}
		var intKey = KeyString2Int(key);
		storage.Set(intKey, clanId, set);

		if (!isRecalcSuppressed)
		{
			dirtyClanIds.Add(clanId);
		}

		if (cacheMap.ContainsKey(intKey))
		{
			var cache = cacheMap[intKey];
			cache.Patch(clanId, set);
		}
	}

	/// <summary>
	/// Runs the clan script only if ACStatistics names CallbackOnClan and the clan exists with a
	/// member list. Otherwise it logs a warning and does nothing.
	/// </summary>
	private void RecalcClanValues(int clanId)
	{
		if (currentMainStatistics != null && !string.IsNullOrEmpty(currentMainStatistics.CallbackOnClan))
		{
			var clan = clans.FindClan(clanId);
			if (clan != null && clan.MemberUniqueIds != null)
			{
				var memberTotals = new Dictionary<string, float>();
				foreach (var memberUid in clan.MemberUniqueIds)
				{
					foreach (var key in KEYS_CHAR)
					{
						// Sums each character key over all members from the caches. For example,
						// members with 3 and 4 kills give a kills total of 7.
						float val = GetCharacterValueCached(memberUid, key, 0);
						if (!memberTotals.ContainsKey(key))
						{
							memberTotals[key] = val;
						}
						else
						{
							memberTotals[key] += val;
						}
					}
				}

				var clanStats = new Dictionary<string, float>();
				foreach (string key in KEYS_CLAN)
				{
					clanStats[key] = GetClanValueCached(clan.Id, key, 0);
				}

				if (log.IsDebugEnabled)
				{
					log.DebugFormat("recalc clan values for {0}", clan);
				}

				// The script receives the clan id, the member count, the per-key member totals and
				// the clan's own cached values.
				world.ScriptSystem.ExecuteScriptFunction(0, currentMainStatistics.CallbackOnClan, clan.Id, clan.MemberUniqueIds.Count, memberTotals, clanStats);
			}
			else
			{
				if (log.IsWarnEnabled)
				{
					log.WarnFormat("RecalcClanValues: clan {0} not found or empty", clanId);
				}
			}
		}
	}

	/// <summary>
	/// Runs the character script only for characters that the entity manager currently holds.
	/// Others are logged and skipped, and ProcessDirty still removes them from the dirty set.
	/// </summary>
	private void RecalcCharacterValues(long characterUniqueId)
	{
		if (currentMainStatistics != null && !string.IsNullOrEmpty(currentMainStatistics.CallbackOnCharacter))
		{
			var character = world.EntityWorld.EntityManager.GetEntityByUniqueId(characterUniqueId);
			if (character != null)
			{
				// The script gets the unique id both through the entity and as a decimal string.
				string charIdString = ("" + characterUniqueId);
				var dict = new Dictionary<string, float>();
				foreach (string key in KEYS_CHAR)
				{
					var val = GetCharacterValueCached(characterUniqueId, key, 0);
					dict[key] = val;
				}

				if (log.IsDebugEnabled)
				{
					log.DebugFormat("recalc character values for {0}", character);
				}

				world.ScriptSystem.ExecuteScriptFunction(0, currentMainStatistics.CallbackOnCharacter, character, charIdString, dict);
			}
			else
			{
				if (log.IsWarnEnabled)
				{
					log.WarnFormat("failed to recalc char statistics for uid {0}, entity not found", characterUniqueId);
				}
			}
		}
	}

	/// <summary>
	/// An id with no loaded entity is not ignored, so updates for offline characters are still
	/// recorded.
	/// </summary>
	private bool IgnoreStatisticsOnEntity(long uniqueId)
	{
		var entity = EntityWorld.EntityManager.GetEntityByUniqueId(uniqueId);

		return entity != null && entity.HasComponent<ACNoStatisticsTracking>();
	}

	/// <summary>
	/// Mirrors DoClanInc for characters, but drops updates for entities marked
	/// ACNoStatisticsTracking. It also queues the character's clan when the entity is loaded and
	/// belongs to one.
	/// </summary>
	private void DoCharacterInc(long characterUniqueId, string key, float inc)
	{
		if (log.IsInfoEnabled)
		{
			log.InfoFormat("character inc uid={0} key={1} inc={2}", characterUniqueId, key, inc);
		}

		if (IgnoreStatisticsOnEntity(characterUniqueId))
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("ignore {0} due to ACNoStatisticsTracking", characterUniqueId);
			}

			return;
		}

		var intKey = KeyString2Int(key);
		storage.Inc(intKey, characterUniqueId, inc);
		RenewCachedValue(characterUniqueId, key);

		if (cacheMap.ContainsKey(intKey))
		{
			var cache = cacheMap[intKey];
			var prev = cache.GetCachedOrDefault(characterUniqueId);
			cache.Patch(characterUniqueId, prev + inc);
		}

		if (!isRecalcSuppressed)
		{
			dirtyCharacterUniqueIds.Add(characterUniqueId);
		}
		// The clan can only be found through a loaded entity, so an increment for an offline
		// character does not mark its clan.
		var character = world.EntityWorld.EntityManager.GetEntityByUniqueId(characterUniqueId);
		if (character != null)
		{
			var owner = character.GetComponent<ACOwner>();
			if (owner != null)
			{
				if (owner.ClanId > 0 && !isRecalcSuppressed)
					dirtyClanIds.Add(owner.ClanId);
			}
		}
	}

	/// <summary>
	/// Unlike DoCharacterInc, it does not renew the cache or mark the character's clan dirty.
	/// </summary>
	private void DoCharacterSet(long characterUniqueId, string key, float set)
	{
		if (log.IsInfoEnabled)
		{
			log.InfoFormat("character set uid={0} key={1} inc={2}", characterUniqueId, key, set);
		}


		if (IgnoreStatisticsOnEntity(characterUniqueId))
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("ignore {0} due to ACNoStatisticsTracking", characterUniqueId);
			}

			return;
		}

		var intKey = KeyString2Int(key);
		storage.Set(intKey, characterUniqueId, set);

		if (cacheMap.ContainsKey(intKey))
		{
			var cache = cacheMap[intKey];
			cache.Patch(characterUniqueId, set);
		}

		if (!isRecalcSuppressed)
		{
			dirtyCharacterUniqueIds.Add(characterUniqueId);
		}
	}

	/// <summary>
	/// Keeps trying each update until an ACStatistics entity exists and Setup succeeds.
	/// </summary>
	protected override void Begin()
	{
		profiler.Begin();
		if (currentMainStatistics == null)
		{
			try
			{
				// First throws when there are no active entities. The catch resets the field, so
				// the next Begin tries again, and a failure inside Setup is retried the same way.
				currentMainStatistics = ActiveEntities.First().GetComponent<ACStatistics>();
				Setup();
			}
			catch
			{
				currentMainStatistics = null;
			}
		}



	}

	/// <summary>
	/// Builds the top-10 pages with name lookups and then recalculates every character and clan at
	/// once, so scripts run before the first regular update.
	/// </summary>
	private void Setup()
	{
		var pageTimeout = balancing.StatisticsCacheTimeoutInSec;

		top10StatisticPages.Clear();

		foreach (var x in clanPageKeyMap)
		{
			// Clan ids come from storage as long and are cast back to int for the lookup. Clans
			// that cannot be found are shown as "???".
			SetupTop10Page(x.Key, x.Value, 10, pageTimeout, (id) =>
			{
				//get name callback
				var clan = clans.FindClan((int)id);
				if (clan != null)
					return clan.Name;
				return "???";
			}, id =>
				//exists callback
				clans.FindClan((int)id) != null && !clans.FindClan((int)id).IsSpecialNonPlayerClan
			);

		}

		foreach (var x in characterPageKeyMap)
		{
			SetupTop10Page(x.Key, x.Value, 10, pageTimeout, (id) =>
			{
				//get name callback
				return GetCharacterName(id);
			}, id =>
				//exists callback
				GetCharacterName(id) != "???"
			);

		}

		// ProcessDirty is called directly, so the full recalculation finishes inside this first
		// Begin.
		MarkAllDirty();
		ProcessDirty();
	}

	/// <summary>
	/// Prefers the world's name cache when one exists, and returns "???" when the world is missing.
	/// </summary>
	string GetCharacterName(long uid)
	{
		if (world == null)
		{
			return "???";
		}

		if (world.CacheUniqueIdToCharacterName != null)
		{
			return world.CacheUniqueIdToCharacterName.Get(uid);
		}
		return SelleMex.Game.Helpers.NameHelper.GetName(world, uid, "???");
	}

	/// <summary>
	/// Queues every entity that has an ACAccount, online or not, together with its clan when ClanId
	/// is above 0.
	/// </summary>
	private void MarkAllDirty()
	{
		world.VisitEntities(true, true, (isOnline, entityUid, components) =>
		{
			if (components.Any(it => it is ACAccount))
			{
				if (log.IsInfoEnabled)
				{
					log.InfoFormat("mark entity dirty {0}", entityUid);
				}

				dirtyCharacterUniqueIds.Add(entityUid);

				var owner = components.FirstOrDefault(it => it is ACOwner) as ACOwner;
				if (owner != null && owner.ClanId > 0)
				{
					if (log.IsInfoEnabled)
					{
						log.InfoFormat("mark clan dirty {0}", owner.ClanId);
					}

					dirtyClanIds.Add(owner.ClanId);
				}
			}
			return false;
		});
	}

	protected override void End()
	{
		profiler.End();
	}

	/// <summary>
	/// Recalculation runs first, then the queued promise callbacks, then storage processing.
	/// Callbacks queued during this update run within it as long as they are enqueued before
	/// Execute.
	/// </summary>
	protected override void ProcessEntities(IDictionary<int, Entity> entities)
	{
		ProcessDirty();
		fiberForeground.Execute();
		storage.Process();
	}

	/// <summary>
	/// Recalculates the dirty characters before the dirty clans, then clears both sets, and finally
	/// awards challenge counters if a page was rebuilt.
	/// </summary>
	private void ProcessDirty()
	{
		try
		{
			// The finally block clears the flag even when a script throws, so later updates are
			// marked dirty again.
			isRecalcSuppressed = true;
			if (dirtyCharacterUniqueIds.Count > 0)
			{
				foreach (var dirtyCharacterUnique in dirtyCharacterUniqueIds)
				{
					RecalcCharacterValues(dirtyCharacterUnique);
				}
				dirtyCharacterUniqueIds.Clear();
			}

			if (dirtyClanIds.Count > 0)
			{
				foreach (var dirtyClanId in dirtyClanIds)
				{
					RecalcClanValues(dirtyClanId);
				}
				dirtyClanIds.Clear();
			}
		}
		finally
		{
			isRecalcSuppressed = false;
		}

		// Reading the pages below may rebuild them, which sets the flag again before it is reset.
		if (top10ChallengesNecessary)
		{
			if (log.IsInfoEnabled)
			{
				log.Info("send top10 top3 challenges");
			}
			TrackChallengesClan("Respect", "top3_clan", "top10_clan");
			TrackChallengesClan("Elegance", "top3_elegance", "top10_elegance");
			TrackChallengesClan("Efficiency", "top3_efficiency", "top10_efficiency");
			TrackChallengesCharacter("Respect (Solo)", "top3_solo", "top10_solo");
			// Cleared after the pages are read, since reading a stale page recomputes it and sets
			// the flag again within this same refresh.
			top10ChallengesNecessary = false;
		}
	}

	/// <summary>
	/// Awards clan counters to each entry on the named page.
	/// </summary>
	private void TrackChallengesClan(string top10PageKey, string top3counterName, string top10CounterName)
	{
		foreach (var entry in top10StatisticPages[top10PageKey].Get())
		{
			// An entry ranked 2 gets both counters, an entry ranked 5 gets only the top-10
			// counter.
			if (entry.Rank <= 3)
			{
				ChallengeCounterHelper.IncClan(clans, (int)entry.Id, top3counterName, 1);
			}

			if (entry.Rank <= 10)
			{
				ChallengeCounterHelper.IncClan(clans, (int)entry.Id, top10CounterName, 1);
			}
		}
	}

	/// <summary>
	/// Same as TrackChallengesClan, but the counters go to character ids through
	/// ChallengeCounterHelper.Inc.
	/// </summary>
	private void TrackChallengesCharacter(string top10PageKey, string top3counterName, string top10CounterName)
	{
		foreach (var entry in top10StatisticPages[top10PageKey].Get())
		{
			if (entry.Rank <= 3)
			{
				ChallengeCounterHelper.Inc(entry.Id, top3counterName, 1);
			}

			if (entry.Rank <= 10)
			{
				ChallengeCounterHelper.Inc(entry.Id, top10CounterName, 1);
			}
		}
	}
}
