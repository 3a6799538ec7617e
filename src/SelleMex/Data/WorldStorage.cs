/*
 * Serialisable snapshot of a world for protobuf-net. It holds the clock, online and offline entity
 * storages keyed by unique id, character lookups, skill instances, world-end state and statistics,
 * which is the same set of fields WorldRuntime keeps in memory. The ProtoMember numbers identify
 * each field in saved data, so an existing number must keep its meaning. CreateDefault builds the
 * starting state of a new world.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using SelleMex.Data.Cluster;
using SelleMex.Game.Skills;
using SelleMex.Utils;

namespace SelleMex.Data
{
	[ProtoContract]
	public class WorldStorage
	{
		[ProtoMember(1)]
		public int Version;

		[ProtoMember(2)]
		public WorldClock Clock;
		/// <summary>
		/// OverwriteList makes a deserialised map replace the initialiser's empty one instead of
		/// merging into it.
		/// </summary>
		[ProtoMember(3, OverwriteList = true)]
		public Dictionary<long, EntityStorage> Entities = new Dictionary<long, EntityStorage>();

		[ProtoMember(4, OverwriteList = true)]
		public Dictionary<string, long> CharacterIdEntityIdMap = new Dictionary<string, long>();
		[ProtoMember(5, OverwriteList = true)]
		public Dictionary<string, LastKnownLocation> CharacterIdLastKnownLocationMap = new Dictionary<string, LastKnownLocation>();
		[ProtoMember(6, OverwriteList = true)]
		public Dictionary<long, EntityStorage> EntitiesOffline = new Dictionary<long, EntityStorage>();

		[ProtoMember(7)]
		public bool IsWorldSetupNecessary;

		[ProtoMember(8)]
		public SkillInstances SkillInstances;

		[ProtoMember(9)]
		public bool IsCharacterCreationForbidden;
		[ProtoMember(10)]
		public bool IsWorldEnded;

		[ProtoMember(11, OverwriteList = true)]
		public Dictionary<long, GeneralStorage> CharacterGeneralStorageMap = new Dictionary<long, GeneralStorage>();

		[ProtoMember(12)]
		public int UnixTimestampOfWorldEnd;
		[ProtoMember(13)]
		public int WorldEndFinalProcessTicks;
		[ProtoMember(14, OverwriteList = true)]
		public Dictionary<string, ClusterCharacter> ReleasedCharacterMap;
		[ProtoMember(15)]
		public bool IsWorldEndReleaseCharactersTriggered;
		[ProtoMember(16, OverwriteList = true)]
		public Dictionary<string, ClusterCharacter> ClusterCharactersToSaveMap;

		[ProtoMember(17, OverwriteList = true)]
		public List<DistributedNumberStorage.Update> UnprocessesStatisticUpdates;
		[ProtoMember(18, OverwriteList = true)]
		public List<int> CcuHourlyAvg;
		[ProtoMember(19, OverwriteList = true)]
		public List<int> CcuHourlyMax;
		[ProtoMember(20)]
		public string WelcomeText;

		[ProtoMember(21, OverwriteList = true)]
		public List<string> SpawnedPhases;


		/// <summary>
		/// The clock starts at tick 0 with the given tick length, and IsWorldSetupNecessary is set
		/// to true. Maps with initialisers start empty, while ReleasedCharacterMap,
		/// ClusterCharactersToSaveMap and the statistics lists stay null.
		/// </summary>
		public static WorldStorage CreateDefault(float gameTickDelta)
		{
			return new WorldStorage()
			{
				Clock = new WorldClock() { Delta = gameTickDelta },
				Entities = new Dictionary<long, EntityStorage>(),
				IsWorldSetupNecessary = true,
				SkillInstances = new SkillInstances(),
			};
		}


	}


}
