/*
 * Holds entity components for an Artemis entity world that protobuf-net can save and load. Each
 * component is pooled, starting with 5 instances and growing by 20, without multi-thread support.
 * Fields marked ProtoMember are persisted; the rest are runtime state or caches that are not
 * saved. ACFarseer, ACHitbox, ACGear and ACItemContainer have CreatePostProcess methods that read
 * optional keys from an INI SectionData to set starting values. ACGear and ACItemContainer create
 * their container through the ASItems system and then share
 * ACItemContainer.CreatePostProcessContainerHelper, while ACFarseer writes its live physics body
 * state back into its saved fields before serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using ProtoBuf;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;
using IniParser.Model;
using SelleMex.Data.Scripting;
using SelleMex.Data;
using SelleMex.Data.Item;
using SelleMex.Utils;


/// <summary>
/// Stores links to other entities in both directions as UniqueId lists that are saved. The int id
/// and asset lists at the end of the class are not saved. The dirty flags are set whenever a UID
/// list really changes; nothing in this class clears them or fills the id lists.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true,
ResizeSize = 20, IsSupportMultiThread = false)]
public class ACEffectLinkTarget : ComponentSerializable
{
    /// <summary>
    /// OverwriteList makes protobuf-net replace the list on load instead of adding to an existing
    /// one. The list stays null until the first AddLinkIncoming.
    /// </summary>
    [ProtoMember(1, OverwriteList = true)]
    public List<long> IncomingLinksEntityUids;

    [ProtoMember(2, OverwriteList = true)]
    public List<long> OutgoingLinksEntityUids;

    /// <summary>
    /// Public so that code outside the class can reset them after it rebuilds the id caches.
    /// </summary>
    public bool _IsIncomingCacheDirty;
    public bool _IsOutgoingCacheDirty;

    /// <summary>
    /// Checks the saved UID lists, not the id caches, so it can be true before the caches are
    /// filled. For example, a null incoming list and an outgoing list of [42] give true.
    /// </summary>
    public bool HasLink
    {
        get
        {
            return (this.IncomingLinksEntityUids != null && this.IncomingLinksEntityUids.Count > 0) ||
                (this.OutgoingLinksEntityUids != null && this.OutgoingLinksEntityUids.Count > 0);
        }
    }

    /// <summary>
    /// A lazy iterator over the id caches: it yields incoming ids first, then outgoing ones. An
    /// entity linked both ways is yielded twice. Changing a cache list while a caller is
    /// enumerating makes the List enumerator throw.
    /// </summary>
    public IEnumerable<int> EnumLinkEntityIds()
    {
        if (this._IncomingLinksEntityIds != null)
        {
            foreach (var link in this._IncomingLinksEntityIds)
            {
                yield return link;
            }
        }
        if (this._OutgoingLinksEntityIds != null)
        {
            foreach (var link in this._OutgoingLinksEntityIds)
            {
                yield return link;
            }
        }
    }

    /// <summary>
    /// Creates the list on first use. Contains is a linear scan, so adding the same entity twice is
    /// ignored, and the dirty flag is set only when an entry is actually added. A null entity does
    /// nothing.
    /// </summary>
    public void AddLinkOutgoing(Entity entity)
    {
        if (entity == null) return;
        if (this.OutgoingLinksEntityUids == null) this.OutgoingLinksEntityUids = new List<long>();
        if (!this.OutgoingLinksEntityUids.Contains(entity.UniqueId))
        {
            this.OutgoingLinksEntityUids.Add(entity.UniqueId);
            this._IsOutgoingCacheDirty = true;
        }
    }

    /// <summary>
    /// Mirrors AddLinkOutgoing for the incoming list and its dirty flag.
    /// </summary>
    public void AddLinkIncoming(Entity entity)
    {
        if (entity == null) return;
        if (this.IncomingLinksEntityUids == null) this.IncomingLinksEntityUids = new List<long>();
        if (!this.IncomingLinksEntityUids.Contains(entity.UniqueId))
        {
            this.IncomingLinksEntityUids.Add(entity.UniqueId);
            this._IsIncomingCacheDirty = true;
        }
    }

    /// <summary>
    /// Does nothing when the list or the entity is null or the UID is absent. Only a real removal
    /// marks the cache dirty.
    /// </summary>
    public void RemoveLinkOutgoing(Entity entity)
    {
        if (this.OutgoingLinksEntityUids != null && entity != null && this.OutgoingLinksEntityUids.Contains(entity.UniqueId))
        {
            this.OutgoingLinksEntityUids.Remove(entity.UniqueId);
            this._IsOutgoingCacheDirty = true;
        }
    }

    /// <summary>
    /// Mirrors RemoveLinkOutgoing for the incoming list and its dirty flag.
    /// </summary>
    public void RemoveLinkIncoming(Entity entity)
    {
        if (this.IncomingLinksEntityUids != null && entity != null && this.IncomingLinksEntityUids.Contains(entity.UniqueId))
        {
            this.IncomingLinksEntityUids.Remove(entity.UniqueId);
            this._IsIncomingCacheDirty = true;
        }
    }

    /// <summary>
    /// These start as empty lists rather than null and are not protobuf members, so after a load
    /// they keep whatever the pool or constructor gave them.
    /// </summary>
    public List<int> _IncomingLinksEntityIds = new List<int>();
    public List<int> _OutgoingLinksEntityIds = new List<int>();
    /// <summary>
    /// Not read or written by any method in this class.
    /// </summary>
    public List<string> _IncomingLinksEntityIdAssets = new List<string>();
    public List<string> _OutgoingLinksEntityIdAssets = new List<string>();
}

/// <summary>
/// Saved per-character settings. ToString prints EnforceLivesMax under the label
/// EnforceLimitedLives.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true,
ResizeSize = 20, IsSupportMultiThread = false)]
public class ACEnforceCharacterSettings : ComponentSerializable
{
    [ProtoMember(1)]
    public int LivesMax;

    [ProtoMember(2)]
    public bool EnforceLivesMax;

    public override string ToString()
    {
        return String.Format("ACEnforceCharacterSettings[LivesMax={0} EnforceLimitedLives={1}]",
                             this.LivesMax, this.EnforceLivesMax);
    }
}

/// <summary>
/// Protobuf tag numbers identify fields in saved data, so existing numbers must not change, and new
/// fields need numbers not used here. Fields whose names end in Tmp are still saved, because they
/// carry ProtoMember.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACExperience : ComponentSerializable
{
    [ProtoMember(1)]
    public int Level;

    [ProtoMember(3)]
    public float XpConsumed;

    [ProtoMember(4)]
    public float XpAcitivities;

    [ProtoMember(6)]
    public float XpNextLevelTmp;

    [ProtoMember(7)]
    public float XpCapTmp;

    [ProtoMember(9)]
    public CappedValue XpActivitiesTmp;

    [ProtoMember(10)]
    public CappedValue XpConsumableTmp;

    [ProtoMember(11)]
    public int SkillPointsAvailable;

    [ProtoMember(12)]
    public float XpCurrentLevelStartTmp;

    [ProtoMember(13)]
    public float XpActivitiesMultiplierTmp;

    [ProtoMember(14)]
    public float XpConsumableMultiplierTmp;

    [ProtoMember(15)]
    public float XpAcitivitiesRemainingRested;

    [ProtoMember(16)]
    public float XpConsumableRemainingRested;

    [ProtoMember(17)]
    public int UnixTimestampOfDayOfLastRestedReset;

    /// <summary>
    /// Total XP is the sum of the consumed and activity XP values.
    /// </summary>
    public float XpTotal
    {
        get { return this.XpConsumed + this.XpAcitivities; }
    }

    /// <summary>
    /// Gives the fraction of the current level's XP span that has been reached. For example, a
    /// start of 100, a next level of 300 and a total of 250 give 150 / 200 = 0.75. The result is
    /// not clamped, so a total below the start goes negative and one past the next level exceeds 1.
    /// </summary>
    public float XpProgressTmp
    {
        get
        {
            // The negated comparison returns 0 for a zero, negative or NaN span, since NaN > 0 is
            // false. This also prevents division by zero.
            if (!(this.XpNextLevelTmp - this.XpCurrentLevelStartTmp > 0)) return 0;
            return (this.XpTotal - this.XpCurrentLevelStartTmp) / (this.XpNextLevelTmp - this.XpCurrentLevelStartTmp);
        }
    }

    public override string ToString()
    {
        return String.Format("ACExperience[Level={0} XpConsumed={1} XpAcitivities={2} SkillPointsAvailable={3}]",
                             this.Level, this.XpConsumed, this.XpAcitivities, this.SkillPointsAvailable);
    }
}

/// <summary>
/// The Initial* fields are the saved seed for the physics body. The Farseer Body itself is not
/// saved, and Position and Velocity read the live body.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true,
ResizeSize = 20, IsSupportMultiThread = false)]
public class ACFarseer : ComponentSerializable
{
    [ProtoMember(1)]
    public Vec2 InitialPosition;

    [ProtoMember(2)]
    public float InitialRadius;

    [ProtoMember(3)]
    public Vec2 InitialVelocity;

    [ProtoMember(4)]
    public float InitialMass;

    [ProtoMember(5)]
    public long InitialIgnoreCollisionWithEntity;

    [ProtoMember(6)]
    public Category CollisionCategory;

    [ProtoMember(7)]
    public Category CollidesWithCategory;

    [ProtoMember(8)]
    public bool IsStatic;

    /// <summary>
    /// An array with OverwriteList, so a loaded polygon replaces the existing one rather than being
    /// merged with it.
    /// </summary>
    [ProtoMember(9, OverwriteList = true)]
    public Vec2[] InitialPolygon;

    /// <summary>
    /// When IsLastPositionWithoutCollisionValid is set, PrepareSerialization uses this position in
    /// place of the random fallback.
    /// </summary>
    [ProtoMember(10)]
    public Vec2 LastPositionWithoutCollision;

    [ProtoMember(11)]
    public bool IsLastPositionWithoutCollisionValid;

    public int LastRelativeTeleportTick;

    /// <summary>
    /// Mass and Radius report the saved initial values, not values taken from Body.
    /// </summary>
    public float Mass
    {
        get
        {
            return this.InitialMass;
        }
    }

    public float Radius
    {
        get
        {
            return this.InitialRadius;
        }
    }

    /// <summary>
    /// Null until a body is created. The getters below then return Vec2.Zero, but the setters
    /// dereference Body and throw NullReferenceException.
    /// </summary>
    public FarseerPhysics.Dynamics.Body Body;
    /// <summary>
    /// Holds contacts for one tick only, the tick stored in currentCollisionTick.
    /// </summary>
    private UKList<FarseerPhysics.Dynamics.Contacts.Contact> currentCollisions = new UKList<FarseerPhysics.Dynamics.Contacts.Contact>();
    private int currentCollisionTick;

    public Vec2 PositionAfterLastResolveStatic;

    /// <summary>
    /// Converts between the game's Vec2 and XNA's Vector2 used by Farseer.
    /// </summary>
    public Vec2 Position
    {
        get
        {
            if (this.Body == null) return Vec2.Zero;
            return new Vec2(this.Body.Position.X, this.Body.Position.Y);
        }
        set
        {
            this.Body.Position = new Microsoft.Xna.Framework.Vector2(value.X, value.Y);
        }
    }

    public Vec2 Velocity
    {
        get
        {
            if (this.Body == null) return Vec2.Zero;
            return new Vec2(this.Body.LinearVelocity.X, this.Body.LinearVelocity.Y);
        }
        set
        {
            this.Body.LinearVelocity = new Microsoft.Xna.Framework.Vector2(value.X, value.Y);
        }
    }

    /// <summary>
    /// The first call with a tick other than the stored one clears the list, so only the latest
    /// tick's contacts remain. For example, adding A and B at tick 10 and then C at tick 11 leaves
    /// [C]. Ticks need not increase; any different value resets the list.
    /// </summary>
    public void AddCollision(int tick, FarseerPhysics.Dynamics.Contacts.Contact c)
    {
        if (this.currentCollisionTick != tick)
        {
            this.currentCollisionTick = tick;
            this.currentCollisions.Clear();
        }
        this.currentCollisions.Add(c);
    }

    /// <summary>
    /// Answers only for the stored tick, so asking about tick 10 after tick 11 was recorded gives
    /// false. A fresh component has tick 0 and an empty list, so it gives false.
    /// </summary>
    public bool HasCollisions(int tick)
    {
        return this.currentCollisionTick == tick && this.currentCollisions.Count > 0;
    }

    /// <summary>
    /// Returns only the first contact recorded for the tick, or null if there is none for that
    /// tick.
    /// </summary>
    public FarseerPhysics.Dynamics.Contacts.Contact GetCollision(int tick)
    {
        if (this.currentCollisionTick == tick && this.currentCollisions.Count > 0)
        {
            return this.currentCollisions[0];
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Runs before saving. It copies the live body position and velocity into the Initial fields so
    /// the save reflects where the entity is now. With no Body these become zero. Only the Initial
    /// fields change; the body is left as it is.
    /// </summary>
    public override void PrepareSerialization(bool throwExceptionsOnError)
    {
        base.PrepareSerialization(throwExceptionsOnError);
        this.InitialPosition = Position;
        this.InitialVelocity = Velocity;
        // If either vector is not sane, the method either throws or repairs the values, depending
        // on throwExceptionsOnError.
        if (!this.InitialPosition.IsSane() || !this.InitialVelocity.IsSane())
        {
            if (throwExceptionsOnError) throw new Exception("insave physics data");
            // The fallback is a fixed point plus a Unity random offset of 0 to 10 on each axis,
            // since Random.value lies in [0, 1].
            var depositionPosition = new Vec2(ASFarseer.INSANE_POSITION_FALLBACK_X, ASFarseer.INSANE_POSITION_FALLBACK_Y) + new Vec2(UnityEngine.Random.value, UnityEngine.Random.value) * 10;
            if (this.IsLastPositionWithoutCollisionValid)
            {
                depositionPosition = this.LastPositionWithoutCollision;
            }
            if (log.IsErrorEnabled) log.ErrorFormat("insane physics data for {0} (-> {1}): pos={2} vel={3}", this, depositionPosition, this.InitialPosition, this.InitialVelocity);
            this.InitialPosition = depositionPosition;
            // Velocity is zeroed so the entity does not restart with a broken motion.
            this.InitialVelocity = Vec2.Zero;
        }
        // A non-sane radius becomes 0 through SanitizeFloat and then 1 in the check below, so a
        // saved radius is never zero.
        this.InitialRadius = this.SanitizeFloat(this.InitialRadius);
        if (this.InitialRadius == 0f)
        {
            this.InitialRadius = 1;
            log.ErrorFormat("zero radius {0} found in {1}", this.InitialRadius, this);
        }
    }

    /// <summary>
    /// Logs a non-sane value and returns 0 for it; sane values pass through unchanged.
    /// </summary>
    private float SanitizeFloat(float f)
    {
        if (!f.IsSane())
        {
            log.ErrorFormat("broken float {0} found in {1}", f, this);
            return 0.0f;
        }
        return f;
    }

    public override string ToString()
    {
        return String.Format("ACFarseer[pos={0} vel={1} ipos={2} ivel={3} ir={4} collcat={5} collwithcat={6}]",
                             this.Position, this.Velocity, this.InitialPosition, this.InitialVelocity, this.InitialRadius,
                             this.CollisionCategory, this.CollidesWithCategory);
    }

    /// <summary>
    /// Both keys are optional, and an absent key leaves the category as it is. Values are written
    /// to the far argument, not to this. The collides-with key here is named
    /// InitialCollidesWithCategory.
    /// </summary>
    public void CreatePostProcess(EntityWorld world, Entity e, ACFarseer far, SectionData section)
    {
        if (section.Keys.ContainsKey("InitialCollisionCategory"))
        {
            far.CollisionCategory = CollisionCategories.Parse(section.Keys["InitialCollisionCategory"]);
        }
        if (section.Keys.ContainsKey("InitialCollidesWithCategory"))
        {
            far.CollidesWithCategory = CollisionCategories.Parse(section.Keys["InitialCollidesWithCategory"]);
        }
    }

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ACFarseer));
}

/// <summary>
/// Type, Distance and Duration are saved. LastPosition, WasLastLeft and the five-slot LastPositions
/// ring buffer are runtime state only.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACFootsteps : ComponentSerializable
{
    [ProtoMember(1)]
    public byte Type;

    [ProtoMember(2)]
    public float Distance;

    [ProtoMember(3)]
    public float Duration;

    public Vec2 LastPosition;

    public bool WasLastLeft;

    public RingBuffer<Vec2> LastPositions = new RingBuffer<Vec2>(5);

    public override string ToString()
    {
        return String.Format("ACFootsteps");
    }
}

/// <summary>
/// Only ItemContainerId is saved; the ItemContainer reference is runtime only.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACGear : ComponentSerializable
{
    [ProtoMember(1)]
    public int ItemContainerId;

    [ProtoMember(2)]
    public int WeaponTier;

    [ProtoMember(3)]
    public int ArmorTier;

    public ItemContainer ItemContainer;

    [ProtoMember(4)]
    public bool DoNotDropEquipmentOnKo;

    /// <summary>
    /// Creates an EQUIPMENT container only when no id has been assigned yet (0 or less) and the
    /// section has no NoInitialItemContainer key; only the key's presence matters, not its value.
    /// The id and reference are stored on this, not on the gear argument, before the shared helper
    /// applies the section's container settings.
    /// </summary>
    public void CreatePostProcess(EntityWorld world, Entity e, ACGear gear, SectionData section)
    {
        if (this.ItemContainerId <= 0 && !section.Keys.ContainsKey("NoInitialItemContainer"))
        {
            var items = world.SystemManager.GetSystem<ASItems>();
            var ic = items.CreateItemContainer(ItemContainerType.EQUIPMENT, e);
            this.ItemContainerId = ic.Id;
            this.ItemContainer = ic;
            ACItemContainer.CreatePostProcessContainerHelper(section, ic, items);
        }
    }
}

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACGlobalName : ComponentSerializable
{
    [ProtoMember(1)]
    public string Name;

    public override string ToString()
    {
        return String.Format("ACGlobalName[Name={0}]", this.Name);
    }
}

/// <summary>
/// Health values, death and revive data, and the last damaging entity, all saved.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACHealth : ComponentSerializable
{
    [ProtoMember(1)]
    public float HealthMax;

    [ProtoMember(2)]
    public float HealthCurrent;

    [ProtoMember(4)]
    public float ChangeHealthMax;

    [ProtoMember(5)]
    public bool IsDead;

    [ProtoMember(6)]
    public float ReviveAtPercentageHp;

    [ProtoMember(7)]
    public float ReviveTime;

    [ProtoMember(8)]
    public double LastDeathTime;

    [ProtoMember(9)]
    public long LastDamageEntityId;

    [ProtoMember(10)]
    public bool IsVulnerable = false;

    /// <summary>
    /// The getter returns 0 when HealthMax is 0 or less, which avoids division by zero; for
    /// example, 30 / 120 gives 0.25. The setter multiplies by HealthMax, so setting 0.5 with a max
    /// of 120 stores 60. The setter does not clamp, and with a max of 0 it always stores 0.
    /// </summary>
    public float HealthCurrentRelative
    {
        get
        {
            if (this.HealthMax > 0f) return this.HealthCurrent / this.HealthMax;
            return 0f;
        }
        set
        {
            this.HealthCurrent = value * HealthMax;
        }
    }

    public override string ToString()
    {
        return String.Format("ACHealth[Health={0} Max={1}]", this.HealthCurrent, this.HealthMax);
    }

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ACHealth));
}

/// <summary>
/// Radiuss and Displacements are parallel lists: index i describes one hit sphere.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true,
ResizeSize = 20, IsSupportMultiThread = false)]
public class ACHitbox : ComponentSerializable
{
    [ProtoMember(1)]
    public List<float> Radiuss;

    [ProtoMember(2)]
    public List<Vec2> Displacements;

    [ProtoMember(3)]
    public Category CollisionCategory;

    [ProtoMember(4)]
    public Category CollidesWith;

    private List<Sphere2> cachedHitSpheres;
    /// <summary>
    /// Built on first access and then kept, and it is not saved. Later edits to Radiuss or
    /// Displacements are not reflected, because nothing in this class resets the cache. Radiuss
    /// must be non-null, and Displacements must be at least as long as Radiuss, or the loop throws;
    /// extra displacements are ignored.
    /// </summary>
    public List<Sphere2> CachedHitSpheres
    {
        get
        {
            if (this.cachedHitSpheres == null)
            {
                var list = new List<Sphere2>();
                for (int i = 0; i < this.Radiuss.Count; i++)
                {
                    list.Add(new Sphere2() { Position = this.Displacements[i], Radius = this.Radiuss[i] });
                }
                this.cachedHitSpheres = list;
            }
            return this.cachedHitSpheres;
        }
    }

    public override string ToString()
    {
        return String.Format("ACHitbox[Radiuss={0} Displacements={1}]", this.Radiuss.Count, this.Displacements.Count);
    }

    /// <summary>
    /// The same optional-key pattern as ACFarseer, writing to the hit argument. Here the
    /// collides-with key is named InitialCollidesWith, not InitialCollidesWithCategory.
    /// </summary>
    public void CreatePostProcess(EntityWorld world, Entity e, ACHitbox hit, SectionData section)
    {
        if (section.Keys.ContainsKey("InitialCollisionCategory"))
        {
            hit.CollisionCategory = CollisionCategories.Parse(section.Keys["InitialCollisionCategory"]);
        }
        if (section.Keys.ContainsKey("InitialCollidesWith"))
        {
            hit.CollidesWith = CollisionCategories.Parse(section.Keys["InitialCollidesWith"]);
        }
    }
}

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACInfoText : ComponentSerializable
{
    [ProtoMember(1)]
    public string Text;

[ProtoMember(2)]
    public string TextTemplate;

    [ProtoMember(3)]
    public string UiTemplate;

    /// <summary>
    /// OverwriteList makes a loaded map replace any existing entries rather than merge with them.
    /// </summary>
    [ProtoMember(4, OverwriteList = true)]
    public Dictionary<string, Value> InfoTextKeyValueMap;

    /// <summary>
    /// The literal "\\n" is a backslash followed by n, not a newline, so only that two-character
    /// sequence is removed.
    /// </summary>
    public override string ToString()
    {
        return String.Format("ACInfoText[Text={0} TextTemplate={1}]", this.Text != null ? this.Text.Replace("\\n", "") : null, this.TextTemplate);
    }
}

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACItemContainer : ComponentSerializable
{
    [ProtoMember(1)]
    public int ItemContainerId;

    public ItemContainer ItemContainer;
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ACItemContainer));
    /// <summary>
    /// Copies optional Initial* keys from the section onto the container. For most keys a missing
    /// or empty value leaves the container's current value unchanged. Booleans use bool.Parse,
    /// which accepts true or false in any case and throws FormatException for other text.
    /// </summary>
    public static void CreatePostProcessContainerHelper(SectionData section, ItemContainer container, ASItems items)
    {
        var str = section.Keys["InitialTemplateOverride"];
        if (!string.IsNullOrEmpty(str))
        {
            container.TemplateOverride = str;
        }
        str = section.Keys["InitialAnimationMoveItemOverride"];
        if (!string.IsNullOrEmpty(str))
        {
            container.AnimationMoveItemOverride = str;
        }
        str = section.Keys["InitialTemplateOverrideName"];
        if (!string.IsNullOrEmpty(str))
        {
            container.TemplateOverrideName = str;
        }
        str = section.Keys["InitialWindowTitleOverride"];
        if (!string.IsNullOrEmpty(str))
        {
            container.WindowTitleOverride = str;
        }
        str = section.Keys["InitialWindowSubtitleOverride"];
        if (!string.IsNullOrEmpty(str))
        {
            container.WindowSubtitleOverride = str;
        }
        var help = section.Keys["InitialHelp"];
        if (!string.IsNullOrEmpty(help))
        {
            container.Help = help;
        }
        str = section.Keys["InitialDoesNotOpenInventory"];
        if (!string.IsNullOrEmpty(str))
        {
            container.DoesNotOpenInventory = bool.Parse(str);
        }
        str = section.Keys["InitialMergeInventoryIntoThis"];
        if (!string.IsNullOrEmpty(str))
        {
            container.MergeInventoryIntoThis = bool.Parse(str);
        }
        str = section.Keys["InitialIsSafeContainer"];
        if (!string.IsNullOrEmpty(str))
        {
            container.IsSafeContainer = bool.Parse(str);
        }
        str = section.Keys["InitialIsSlowMoveFromHereOther"];
        if (!string.IsNullOrEmpty(str))
        {
            container.IsSlowMoveFromHereOther = bool.Parse(str);
        }
        str = section.Keys["InitialIsSlowMoveIntoHereOther"];
        if (!string.IsNullOrEmpty(str))
        {
            container.IsSlowMoveIntoHereOther = bool.Parse(str);
        }
        str = section.Keys["InitialIsSlowMoveFromHereMine"];
        if (!string.IsNullOrEmpty(str))
        {
            container.IsSlowMoveFromHereMine = bool.Parse(str);
        }
        str = section.Keys["InitialIsSlowMoveIntoHereMine"];
        if (!string.IsNullOrEmpty(str))
        {
            container.IsSlowMoveIntoHereMine = bool.Parse(str);
        }
        str = section.Keys["InitialMaxCapacityWeight"];
        if (!string.IsNullOrEmpty(str))
        {
            // Parsed with the invariant culture, so the value must use a dot, as in 2.5.
            container.MaxCapacityWeight = float.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
        }
        // Each entry must read name|template. An entry with no pipe throws
        // IndexOutOfRangeException, and text after a second pipe is ignored. Tabs are appended, so
        // calling the helper twice on the same container duplicates them.
        str = section.Keys["InitialAdditionalTabs"];
        if (!string.IsNullOrEmpty(str))
        {
            foreach (var tab in StringUtil.CannonicalSplit(str))
            {
                var elems = tab.Split('|');
                var name = elems[0].Trim();
                var template = elems[1].Trim();
                if (container.AdditionalTabs == null)
                {
                    container.AdditionalTabs = new List<ItemContainer.AdditionalTab>();
                }
                container.AdditionalTabs.Add(new ItemContainer.AdditionalTab() { Name = name, Template = template });
            }
        }
        str = section.Keys["InitialInteractionType"];
        // Unlike the keys above, Interaction is always reset to OPEN first, so a value set before
        // this call is overwritten unless the key is present. The key is only checked for null, so
        // an empty value still goes to ParseString.
        container.Interaction = InteractionType.OPEN; // default
        if (str != null)
        {
            container.Interaction = (InteractionType)StringUtil.ParseString(typeof(InteractionType), str, true);
        }
        str = section.Keys["InitialRuleSet"];
        if (str != null)
        {
            container.RuleSet = str;
        }
        // Each entry is looked up first as a readable id, then as a numeric id if it parses as an
        // int. Unknown entries are logged and skipped while the rest continue. Each item is made
        // with CreateItem(itemdef, 1), patched from the entry's parameters, then added to the
        // container.
        str = section.Keys["InitialContentItemIds"];
        if (str != null)
        {
            foreach (var id in StringUtil.CannonicalSplitWithParameters(str))
            {
                var itemid = id.Text;
                var itemdef = items.FindItemDefinitionByReadableId(itemid);
                if (itemdef == null)
                {
                    int numerical = 0;
                    if (Int32.TryParse(itemid, out numerical))
                    {
                        itemdef = items.FindItemDefinition(numerical);
                    }
                }
                if (itemdef == null)
                {
                    if (log.IsErrorEnabled) log.ErrorFormat("missing item definition for id {0}", itemid);
                    continue;
                }
                Item initial = items.CreateItem(itemdef, 1);
                ACItemContainer.PatchItemFromExtendedInfos(initial, id.Parameters);
                items.AddItemIntoContainer(container, initial);
                if (log.IsDebugEnabled) log.DebugFormat("add initial item to container: {0}", itemdef);
            }
        }
    }

    /// <summary>
    /// Works like ACGear.CreatePostProcess, but the container type comes from
    /// InitialItemContainerType, defaulting to OTHER when that key is absent.
    /// </summary>
    public void CreatePostProcess(EntityWorld world, Entity e, ACItemContainer con, SectionData section)
    {
        if (this.ItemContainerId <= 0 && !section.Keys.ContainsKey("NoInitialItemContainer"))
        {
            var items = world.SystemManager.GetSystem<ASItems>();
            var str = section.Keys["InitialItemContainerType"];
            var type = ItemContainerType.OTHER;
            if (str != null)
            {
                type = (ItemContainerType)StringUtil.ParseString(typeof(ItemContainerType), str, true);
            }
            var ic = items.CreateItemContainer(type, e);
            this.ItemContainerId = ic.Id;
            this.ItemContainer = ic;
            ACItemContainer.CreatePostProcessContainerHelper(section, ic, items);
        }
    }

    /// <summary>
    /// Uses reflection over Item's public fields. Each key that exactly matches a field name
    /// (case-sensitive) is parsed to that field's type and assigned. Keys with no matching field,
    /// and properties, are silently ignored, and a null map does nothing.
    /// </summary>
    public static void PatchItemFromExtendedInfos(Item item, Dictionary<string, string> extended)
    {
        var fields = typeof(Item).GetFields();
        if (extended != null)
        {
            foreach (var kv in extended)
            {
                foreach (var f in fields)
                {
                    if (f.Name == kv.Key)
                    {
                        var value = kv.Value;
                        log.DebugFormat("parsing {0} for field {1}", value, f.Name);
                        f.SetValue(item, StringUtil.ParseString(f.FieldType, value, true));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Includes the container's own text only when the runtime reference is set, for example after
    /// a load where only the id is known.
    /// </summary>
    public override string ToString()
    {
        if (this.ItemContainer == null) return String.Format("ACItemContainer[ItemContainerId={0}]", this.ItemContainerId);
        return String.Format("ACItemContainer[ItemContainerId={0} {1}]", this.ItemContainerId, this.ItemContainer);
    }
}

/// <summary>
/// Saved maps of all items and containers by id, plus counters for the next ids. OverwriteList
/// makes loaded maps replace existing ones, and nothing in this class reads or advances the
/// counters.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACItemDatabase : ComponentSerializable
{
    [ProtoMember(2, OverwriteList = true)]
    public Dictionary<int, Item> ItemMap;

    [ProtoMember(3, OverwriteList = true)]
    public Dictionary<int, ItemContainer> ItemContainerMap;

    [ProtoMember(4)]
    public int NextItemId;

    [ProtoMember(5)]
    public int NextItemContainerId;
}

/// <summary>
/// Has no data, so its only information is whether an entity has it.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACKeyboardControlled : ComponentSerializable
{
}

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]

public class ACLastActive : ComponentSerializable
{
    [ProtoMember(1)]
    public double TimeOfLastActivity;

    public override string ToString()
    {
        return String.Format("ACLastActive[TimeOfLastActivity={0}]", this.TimeOfLastActivity);
    }
}

/// <summary>
/// EntityUid is a long, the same type as the UniqueId values stored by ACEffectLinkTarget.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACLifelink : ComponentSerializable
{
    [ProtoMember(1)]
    public long EntityUid;

    public override string ToString()
    {
        return String.Format("ACLifelink[EntityUid={0}]", this.EntityUid);
    }
}

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACLifetime : ComponentSerializable
{
    [ProtoMember(1)]
    public float TimeLeft;
}

/// <summary>
/// Holds two parallel sets of recharge, timeout and maximum values, one under the Noob prefix and
/// one under Normal, plus the playtime threshold. ToString shows only the threshold.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACLimitedLives : ComponentSerializable
{
    [ProtoMember(1)]
    public int NoobAccountPlaytimeThreshold;
    [ProtoMember(2)]
    public int NoobLivesLeftRecharge;
    [ProtoMember(3)]
    public int NoobLivesLeftRechargeTimeout;
    [ProtoMember(4)]
    public int NoobLivesMax;
    [ProtoMember(5)]
    public int NormalLivesLeftRecharge;
    [ProtoMember(6)]
    public int NormalLivesLeftRechargeTimeout;
    [ProtoMember(7)]
    public int NormalLivesMax;

    public override string ToString()
    {
        return String.Format("ACLimitedLives[NoobAccountPlaytimeThreshold={0}]", this.NoobAccountPlaytimeThreshold);
    }

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ACLimitedLives));
}
