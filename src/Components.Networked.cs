using Artemis.Attributes;
using ProtoBuf;
using FarseerPhysics.Dynamics;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Game;


[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACMapMarker : ComponentSerializable {
  [ProtoMember (1)]
    public string Text;
  [ProtoMember (2)]
    public string Image;

  [ProtoMember (3)]
    public bool IsBlinking;

  /// <summary>
  /// If there is no owner or the owner moved to far away, markers can show the entity name instead.
  /// The entity name is used when TextOwnerEntity is set!
  /// </summary>
  [ProtoMember (4)]
    public string TextOwnerEntity;
  /// <summary>
  /// If there is no owner or the owner moved to far away, markers can show the clan name instead.
  /// The entity name is used when TextOwnerEntity is set!
  /// </summary>
  [ProtoMember (5)]
    public string TextOwnerClan;
  /// <summary>
  /// If there is no owner or the owner moved to far away, markers can show images of the clan.
  /// The entity name is used when TextOwnerEntity is set!
  /// </summary>
  [ProtoMember (6)]
    public string ImageSuffixOwnerClan;
  /// <summary>
  /// If there is no owner or the owner moved to far away, markers can show images of the entity,
  /// e.g. class either warrior or recon.
  /// The entity name is used when TextOwnerEntity is set!
  /// </summary>
  [ProtoMember (7)]
    public string ImageSuffixOwnerEntity;
  /// <summary>
  /// if set to true, marker is shown even when exploring was disabled
  /// </summary>
  [ProtoMember (8)]
    public bool IsForcedInRange;

  /// <summary>
  /// if true, marker is not shown at all, X position is matching on map though
  /// </summary>
  [ProtoMember (9)]
    public bool IsHiddenWithinRange;

  /// <summary>
  /// sometimes we need to hide stuff until it was seen on the 
  /// map for the first time (by exploring)
  /// </summary>
  [ProtoMember (10)]
    public string OpportunityShowed;

  /// <summary>
  /// Broadcasts the generic component-changed event with this marker as payload; field writes alone
  /// raise no event, so call this after editing.
  /// </summary>
  public void NotifyChange(Artemis.Entity entity) {
    SelleMex.Game.EventBus.Broadcast(SelleMex.Game.EventBusEvent.NOTIFY_CHANGE_ANY_COMPONENT, entity, this);
  }

  public override string ToString() {
    // Logs only fields 1 to 7; IsForcedInRange, IsHiddenWithinRange and OpportunityShowed are left
    // out of the text.
    return string.Format("ACMapMarker[Text={0} Image={1} IsBlinking={2} TextOwnerEntity={3} TextOwnerClan={4} ImageSuffixOwnerClan={5} ImageSuffixOwnerEntity={6}]", Text, Image, IsBlinking, TextOwnerEntity, TextOwnerClan, ImageSuffixOwnerClan, ImageSuffixOwnerEntity);
  }
}

/// <summary>
/// Spawn point for a mob template; protobuf field 1 is unused, so a new member must not take it
/// without checking stored data.
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACMobSpawn : ComponentSerializable {
  [ProtoMember (2)]
    public float SpawnRadius;
  [ProtoMember (3)]
    public Vec2 Position;
  [ProtoMember (4)]
    public int MaxEntities;
  /// <summary>
  /// OverwriteList makes deserialization replace the list instead of appending to it, so repeated
  /// syncs never duplicate ids.
  /// </summary>
  [ProtoMember (5, OverwriteList=true)]
    public List<long> SpawnedUniqueIds;

  [ProtoMember (6)]
    public string MobTemplate;
  [ProtoMember (7)]
    public double TimeLastSpawn;
  [ProtoMember (8)]
    public float SpawnTimeout;

  [ProtoMember (9)]
    public float MoveRadius;

  public override string ToString() {
    // A null SpawnedUniqueIds counts as zero spawns, e.g. "Spawns=0/5" for MaxEntities 5.
    return string.Format("ACMobSpawn[Position={0} SpawnRadius={1} Spawns={2}/{3}]", Position, SpawnRadius, SpawnedUniqueIds != null ? SpawnedUniqueIds.Count : 0, MaxEntities);
  }
}

[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACMoveItemQueue : ComponentSerializable {

  /// <summary>
  /// Not a ProtoMember, so pending moves stay on the machine that queued them and are never synced.
  /// </summary>
  public Queue<MoveAction> Actions = new Queue<MoveAction>();

  public struct MoveAction {
    //for saftey, always refer to an item by id and not index
    public int ItemId;
    public int SrcContainerId;
    public int DstContainerId;
    public int DstItemId;
  }

  /// <summary>
  /// Null when no move is running; ActiveUntil is only meaningful while this holds a value.
  /// </summary>
  public MoveAction? ActiveAction;
  public double ActiveUntil;
  public string MoveItemAnimation;

  static readonly ILog log = LogManager.GetLogger(typeof (ACMoveItemQueue));
}

/// <summary>
/// move into a <see cref="MoveDirection"/> until close to the border (or other obstacles)
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACMovementDirectional : ComponentSerializable {
  [ProtoMember (1)]
    public Vec2 MoveDirection;

  [ProtoMember (2)]
    public int PositionChangeCounter;

  /// <summary>
  /// if <see cref="IsTargetReached"/> is false, movement will continue until this target is reached
  /// </summary>
  [ProtoMember (3)]
    public Vec2 TargetPosition;
  /// <summary>
  /// <see cref="TargetPosition"/> has been reached, clients may change the movement direction
  /// </summary>
  public bool IsTargetReached;

  /// <summary>
  /// check if we moved since last check
  /// </summary>
  public Vec2 StuckCheckPosition;

  /// <summary>
  /// check if we moved since last check, in this time
  /// </summary>
  public double StuckCheckTime;

  public bool IsStuck;

  [ProtoMember (5)]
    public float OverTheEdgeDistance;

  /// <summary>
  /// StuckCheckThreshold and StuckCheckTimout are synced, but the running stuck state (position,
  /// time, IsStuck) stays local.
  /// </summary>
  [ProtoMember (6)]
    public float StuckCheckThreshold;

  [ProtoMember (7)]
    public float StuckCheckTimout;

  public override string ToString() {
    return string.Format("ACMovementDirectional[mov={0}]", MoveDirection);
  }
}

[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACMovementStepped : ComponentSerializable {

  /// <summary>
  /// None of the sequence and tick counters above the ProtoMembers are serialized, so each side
  /// keeps its own.
  /// </summary>
  public Vec2 AccumulatedMovement;
  
  /// <summary>
  /// client: last server tick when we updated AccumulatedMovement (which resulted in
  ///         an update of Position) - provided by server message
  /// </summary>
  public int RelativeTickLastAccepted;

  /// <summary>
  /// client: last seq number of accepted server movements from the server.
  ///         This determines how RelativeTickLastAccepted is interpreted
  ///         and if the packet should be appliead.
  /// server: last accepted client seq number of reported movements from the client.
  ///         This is the one I am still waiting for, and o other packets are accepted.
  /// </summary>
  public int SeqNrLastAccepted;

  /// <summary>
  /// server: the last seq number of client movement that was originally sent by a client
  ///         and has been aggregated.
  ///         It is the last ACK I've send back,
  ///         may not have been received by *this client* yet.
  /// </summary>
  public int SeqNrLastAckSend;


  /// <summary>
  /// server: last server tick when we updated AccumulatedMovement (which resulted in
  ///         an update of Position)
  /// client: records the last tick we've updated position ourself, used to compute
  ///         how often client side roll back should be applied
  /// </summary>
  public int RelativeTickLastProcessed;
  
  /// <summary>
  /// Field numbers 1 to 4 are spread over the class; only the speed hack members are synced.
  /// </summary>
  [ProtoMember (1)]
    public int SpeedHackDetectedCount;
  [ProtoMember (2)]
    public bool IsSpeedHackPenaltyDisabled;

  /// <summary>
  /// last client move action from client. This must be updated
  /// when new UnprocessedMovementCommands are added!
  /// </summary>
  public Vec2 LastMovementDirection;

  public int PositionChangeCounter;

  public bool TeleportedAndBlockMovementUntilSeqReset;

  [ProtoMember (3)]
    public bool IgnoreSpeedHackMinDetection;

  public float SpeedHackPenaltyTimeLeft;

  /// <summary>
  /// track avg velocity over many frames (server only)
  /// </summary>
  public RingBuffer<float> VelocityHistoryOver;
  [ProtoMember (4)]
    public int SpeedHackDetectedCountResetTimestamp;

  /// <summary>
  /// avg of <see cref="VelocityHistoryOver"/>, server only (this property is not serialized)
  /// </summary>
  public float VelocityAverageOver {
    get {
      // A null or empty history yields 0 rather than dividing by zero.
      if (VelocityHistoryOver == null || VelocityHistoryOver.Count == 0) {
        return 0f;
      }
      float avg = 0f;
      for (int i = 0; i < VelocityHistoryOver.Count; ++i) {
        avg += VelocityHistoryOver[i];
      }
      // Plain mean over the stored samples, e.g. 2, 4 and 6 give 4.
      return avg / VelocityHistoryOver.Count;
    }
  }
  
  /// <summary>
  /// (at least) last 20 seconds of movement packages. This is a server side only field.
  /// To compute current position, add all movements (with possible changes to delta time)
  /// over <see cref="AccumulatedMovement"/> of this entity and apply.
  /// When processed on server, movement packets are stored in <see cref="AccumulatedMovement"/>.
  /// </summary>
  public UKQueue<BodyMovement> UnprocessedMovementCommands = new UKQueue<BodyMovement>();

  public override string ToString() {
    return string.Format("ACMovementStepped[acc={0} reltick={1}]",
                         AccumulatedMovement,
                         RelativeTickLastProcessed);
  }
}

/// <summary>
/// nickname for a <see cref="SelleMex.Data.Character"/>. Used by
/// <see cref="ASName"/> and entities that do not use <see cref="SelleMex.Data.Item.ASEntityToCharacterDataPool"/>.
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACName : ComponentSerializable {
  [ProtoMember (1)]
    public string Name;

  public override string ToString() {
    return string.Format("ACName[Name={0}]", Name);
  }
}

[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACNoStatisticsTracking : ComponentSerializable {
  public override string ToString() {
    return string.Format("ACNoStatisticsTracking[]");
  }
}

[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACOpenContainerTracker : ComponentSerializable {

  /// <summary>
  /// client: synced by server
  /// server: used by server to synchronize container state with client
  /// </summary>
  public HashSet<int> OpenContainerIds;

  /// <summary>
  /// at least one open container is a safe container. This is usually the case when the gui
  /// has just been opened. Mouse moves out of the gui, to the RT window and then, user presses
  /// ALT and can see some feedback! However, right clicking the inventory will again allow for mouse
  /// gin and a partially opened inventory.
  /// </summary>
  public bool IsSafeContainerOpen;

  /// <summary>
  /// Check if the container with containerId has IsSafeContainer flag, if so this flag is set.
  /// If the gui is only paritally open, this possible unset again 
  /// </summary>
  public static void HelperAddContainer(Artemis.Entity e, int containerId, ASItems items) {
    // Entities without the tracker are ignored, as is a null entity.
    ACOpenContainerTracker ope = e?.GetComponent<ACOpenContainerTracker>();
    if (ope != null) {
      if (ope.OpenContainerIds == null) {
        ope.OpenContainerIds = new HashSet<int>();
      }
      // HashSet keeps ids unique, so opening the same container twice adds it once.
      ope.OpenContainerIds.Add(containerId);
      // Recomputed after every add so the flag always reflects the whole set.
      UpdateSafeFlag(e, ope, items); 
    }
  }

  public static void HelperRemoveContainer(Artemis.Entity e, int containerId, ASItems items) {
    ACOpenContainerTracker ope = e?.GetComponent<ACOpenContainerTracker>();
    if (ope != null) {
      if (ope.OpenContainerIds != null) {
        // Removing an id that is not present is a no-op; the flag is still recomputed.
        ope.OpenContainerIds.Remove(containerId);
      }
      UpdateSafeFlag(e, ope, items);
    }
  }

  static void UpdateSafeFlag(Artemis.Entity e, ACOpenContainerTracker ope, ASItems items) {
    // An empty or null set always clears the flag.
    if (ope.OpenContainerIds == null || ope.OpenContainerIds.Count == 0) {
      ope.IsSafeContainerOpen = false;
      return;
    }
    // The flag is set when any open container is found and marked safe; ids with no container
    // found do not count.
    ope.IsSafeContainerOpen = ope.OpenContainerIds.Any(containerId => {
      SelleMex.Data.Item.ItemContainer ic = items.FindItemContainer(containerId);
      return ic != null && ic.IsSafeContainer;
    });
  } 

  public override string ToString() {
    return string.Format("ACOpenContainerTracker[OpenContainerIds={0}]", OpenContainerIds != null ? OpenContainerIds.Count : 0);
  }
}

[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACOwner : ComponentSerializable {
  [ProtoMember (2)]
    public long? UniqueEntityId;
  [ProtoMember (3)]
    public int ClanId;

  public override string ToString() {
    return string.Format("ACOwner[ClanId={0} UniqueEntityId={1}]", ClanId, UniqueEntityId);
  }

  public bool IsOwnedBy(Artemis.Entity owningEntity) {
    // owningEntity must not be null; it is dereferenced before any check.
    ACOwner ao = owningEntity.GetComponent<ACOwner>();

    // Clan match needs a positive ClanId, so two entities both with ClanId 0 are not treated as
    // same clan.
    if (ao != null && this.ClanId > 0 && ao.ClanId == this.ClanId) {
      return true;
    }
    // Falls back to the owner unique id when clans differ or are unset.
    if (UniqueEntityId.HasValue && owningEntity.UniqueId == UniqueEntityId.Value) {
      return true;
    }

    return false;
  }
}

[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACPet : ComponentSerializable {
  [ProtoMember (1)]
    public string AssetFeature;
  [ProtoMember (2)]
    public string AssetOverwrite;

  public string Asset {
    // An empty or null override falls back to AssetFeature.
    get { return string.IsNullOrEmpty(AssetOverwrite) ? AssetFeature : AssetOverwrite; }
  }

  public override string ToString() {
    return string.Format("ACPet[AssetFeature={0} AssetOverwrite={1}]", AssetFeature, AssetOverwrite);
  }

}

[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACPosition : ComponentSerializable {
  [ProtoMember (1)]
    public Vec2 Position;
  [ProtoMember (2)]
    public float Radius;

  public override string ToString() {
    return string.Format("ACPosition[pos={0} radius={1}]", Position, Radius);
  }
}

/// <summary>
/// projectiles are used for grenade skills and other flying weapons.
/// Not for melee or ray based skills (these are <see cref="ACRay"/>).
/// 
/// every projectile that already happened in the past should be marked for network
/// removal. Use <see cref="GameProjectiles.MarkForNetworkRemoval"/>.
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACProjectile : ComponentSerializable {
  [ProtoMember (1)]
    public Vec2 Start;
  [ProtoMember (2)]
    public Vec2 End;
  [ProtoMember (3)]
    public double TimeStart;
  [ProtoMember (4)]
    public double TimeEnd;
  [ProtoMember (5)]
    public string Asset;
  [ProtoMember (6)]
    public SelleMex.Data.SkillEffect ExplosionEffect;
  /// <summary>
  /// OnHit is a free string, not an enum; a misspelled value will not be caught here.
  /// </summary>
  [ProtoMember (7)] //possible values: nothing, remove, bounce, pierce
    public string OnHit;
  
  [ProtoMember (8)]
    public int EntityHitsLeft;
  /// <summary>
  /// OverwriteList replaces the pierced list on each sync instead of appending.
  /// </summary>
  [ProtoMember (9, OverwriteList=true)]
    public List<long> PiercedEntityUniqueIds;

    /// <summary>
    /// this projectile was created by this entity (identified uniquely)
    /// </summary>
  [ProtoMember (10)]
    public long SourceEntityUniqueId;
  
  /// <summary>
  /// when local (?) entity does a change to the projectile, it gets a flag to be pushed
  /// back to the client immediately. This is needed for some arrows (e.g. bouncing). The component is removed
  /// on next system tick.
  /// </summary>
  public bool ForceNetworkResync;
  /// <summary>
  /// Not serialized; pairs with ForceNetworkResync for clearing the flag on a later tick.
  /// </summary>
  public bool ResetForceNetworkResync;

  /// <summary>
  /// If this projectile was spawned by (or relative to) a skill, this optionally holds
  /// the skill instance id.
  /// </summary>
  [ProtoMember (11)]
    public int SkillInstanceId;

  /// <summary>
  /// temporary field used on client sid only. The entity id of the source entity 
  /// is received by network message and converted to a uniqueId, which is then
  /// assigned to the client local entity id. This needs a lookup
  /// from unique id to id which is not always possible at some times.
  /// The client may cache this value. It this is not 0, it the source entity.
  /// 
  /// See [Client] Projectile Entity Id Lookup: clients may not known the remote source entity id because
  /// its not networked
  /// </summary>
  public int tmpSourceEntityId;

  /// <summary>
  /// Straight-line distance from Start to End, e.g. (0,0) to (3,4) gives 5.
  /// </summary>
  public float Range { get { return Start.DistTo(End); } }

  public override void PostDeserialization(Artemis.Entity entity, Artemis.EntityWorld entityWorld) {
    base.PostDeserialization(entity, entityWorld);

    // Resolves the synced unique id to a local entity id; if the source is not known locally,
    // tmpSourceEntityId keeps its previous value.
    Artemis.Entity se = entityWorld.EntityManager.GetEntityByUniqueId(this.SourceEntityUniqueId);
    if (se != null) {
      this.tmpSourceEntityId = se.Id;
    }
  }
}

[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACRank : ComponentSerializable {
  [ProtoMember (2)]
    public float RelativeRank;
  [ProtoMember (3)]
    public int AbsoluteRank;
  /// <summary>
  /// Defaults to RANK_UNKNOWN, which ReadableRank turns into an empty string.
  /// </summary>
  [ProtoMember (4)]
    public RankType Rank = RankType.RANK_UNKNOWN;

  [ProtoMember (5)]
    public bool IsForceC;

  /// <summary>
  /// Order matters: values are implicit, so inserting a member shifts the numbers sent over the
  /// network.
  /// </summary>
  public enum RankType {
    RANK_UNKNOWN = 0,
    RANK_APP,
    RANK_AP,
    RANK_A,
    RANK_B,
    RANK_C,
  }

  public static string ReadableRank(RankType rank) {
    switch (rank) {
    case RankType.RANK_APP: return "A++";
    case RankType.RANK_AP: return "A+";
    case RankType.RANK_A: return "A";
    case RankType.RANK_B: return "B";
    case RankType.RANK_C: return "C";
    }
    // Unknown or unlisted ranks give an empty string, not an exception.
    return "";
  }

  public override string ToString() {
    // Format indexes are out of order on purpose: {2} is the readable rank, printed first.
    return string.Format("ACRank[Rank={2} RelativeRank={0} AbsoluteRank={1}]", RelativeRank, AbsoluteRank, ReadableRank(Rank));
  }
}



/// <summary>
/// instead of using balistic projectiles, this component provides support for ray
/// based skill like attacks that instantly hit the target
/// 
/// Ray will ignore friendly clan members.
/// Ray will send RaycastHit message.
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACRay : ComponentSerializable {
  [ProtoMember (1)]
    public Vec2 Position;
  /// <summary>
  /// start point and end point are considered ot be on the same line
  /// </summary>
  [ProtoMember (2)]
    public Vec2 Start;
  /// <summary>
  /// end point is computed using <see cref="End"/> up to <see cref="Range"/> limit
  /// </summary>
  [ProtoMember (3)]
    public Vec2 Velocity;
  [ProtoMember (4)]
    public float Range;

  /// <summary>
  /// results of raycast test: an hit this move (and not a past move)
  /// </summary>
  public bool HasCollision;
  /// <summary>
  /// Not serialized; an entity reference is only valid in the local world.
  /// </summary>
  public Artemis.Entity HasCollisionWithEntity;

  /// <summary>
  /// make ray ignore collision with given entity for its first frame.
  /// </summary>
  [ProtoMember (5)]
    public long InitialIgnoreCollisionWithEntityUniqueId;

  /// <summary>
  /// how the ray interacts with other entities hit boxes
  /// </summary>
  [ProtoMember (6)]
    public Category CollidesWith;
  
  /// <summary>
  /// width of the ray in meter
  /// </summary>
  [ProtoMember (7)]
    public float Width;

  static readonly ILog log = LogManager.GetLogger(typeof (ACRay));

  public Vec2 End {
    // A zero velocity makes End equal Start whatever Range is.
    get { return Start + Velocity.NormalizeOrZero * Range; }
    set {
      // Keeps the speed and only turns the direction, e.g. speed 10 with End at (0,5) from (0,0)
      // gives Velocity (0,10) and Range 5.
      float vm = Velocity.Magnitude;
      Range = Vec2.Dist(Start, value);
      // If End equals Start the direction becomes zero, which also zeroes Velocity and loses the
      // stored speed.
      Velocity = Vec2.FromTo(Start, value).NormalizeOrZero * vm;
    }
  }

  public override string ToString() {
    return string.Format("ACRay[pos={0} vel={1} ran={2} width={3}]", Position, Velocity, Range, Width);
  }
}

/// <summary>
/// Entity will be deleted during sand storm or
/// respawns/bind components will be removed.
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACReactToSandStorm : ComponentSerializable {
  [ProtoMember (1)]
    public bool DeleteWhenInStorm;
  [ProtoMember (2)]
    public bool DeleteComponentBindPoint;
  [ProtoMember (3)]
    public bool DeleteComponentSpawnPoint;
  
  public override string ToString() {
    // The text label says RespawnPoint while the field is DeleteComponentSpawnPoint; search logs
    // by the label.
    return string.Format("ACReactToSandStorm[DeleteWhenInStorm={0} DeleteComponentBindPoint={1} DeleteComponentRespawnPoint={2}]", 
                         DeleteWhenInStorm, DeleteComponentBindPoint, DeleteComponentSpawnPoint);
  }
}

/// <summary>
/// tag for item containers to be deleted when safe remove criteria are met.
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACRemoveEmptyItemContainer : ComponentSerializable {
}

/// <summary>
/// This component creates resorces on this entities position when timeout runs over.
/// 
/// Server side only
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACResources : ComponentSerializable {
  [ProtoMember (1)]
    public int StacksPerTimeout;
  [ProtoMember (2)]
    public string ItemDefinitionReadableId;
  [ProtoMember (3)]
    public float Timeout;
  [ProtoMember (4)]
    public int MaxStacks;

  /// <summary>
  /// Stored as a double like other game times; the per-key maps below carry the same settings by
  /// key.
  /// </summary>
  [ProtoMember (5)]
    public double LastSpawnTime;

  /// <summary>
  /// Field 6 lacks OverwriteList, unlike the other maps, so deserializing merges into an existing
  /// dictionary.
  /// </summary>
  [ProtoMember (6)]
    public Dictionary<string, string> ItemDefinitionReadableIdMap;
  [ProtoMember (7, OverwriteList = true)]
    public Dictionary<string, int> StacksPerTimeoutMap;
  [ProtoMember (8, OverwriteList = true)]
    public Dictionary<string, float> TimeoutMap;
  [ProtoMember (9, OverwriteList = true)]
    public Dictionary<string, int> MaxStacksMap;
  [ProtoMember (10, OverwriteList = true)]
    public Dictionary<string, double> LastSpawnTimeMap;
}
