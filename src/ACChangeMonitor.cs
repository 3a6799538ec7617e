using System;
using System.Collections.Generic;
using System.Linq;

using ProtoBuf;
using log4net;

using Artemis;
using Artemis.Attributes;

using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Skill;

[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACChangeMonitor : ComponentSerializable
{
    /// <summary>
    /// Holds the last values seen, so changes can be detected between ticks. It has no ProtoMember
    /// fields, so none of it goes over the wire.
    /// </summary>
    public long TickOfLastChange = 0;
    public Vec2 LastVelocity;
    public float LastViewDirectionInDeg = 0;
    public bool LastIsUnableToMove = false;
    public bool LastIsDead = false;
    public int LastLastRelativeTeleportTick;
    public int LastHealthCurrent = 0;
    public int LastHealthMax = 0;
    public float LastHealthReg = 0;
    public int LastEnergyCurrent = 0;
    public int LastEnergyMax = 0;
    public float LastEnergyReg = 0;
    public float LastDetermination = 0;
    public int LastPositionChangeCounter = 0;
}

[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACCharacter : ComponentSerializable
{
    static readonly ILog log = LogManager.GetLogger(typeof(ACCharacter));

    /// <summary>
    /// Protobuf field numbers are the wire identity. Numbers in use must keep their meaning, and
    /// gaps must not be reused for other types.
    /// </summary>
    [ProtoMember(1)]
    public float HealthBaseMax;
    [ProtoMember(2)]
    public float HealthCurrent;
    [ProtoMember(3)]
    public float HealthRegAlive = 0;

    [ProtoMember(4)]
    public float EnergyBaseMax;
    [ProtoMember(5)]
    public float EnergyCurrent;
    [ProtoMember(6)]
    public float EnergyReg;
    
    [ProtoMember(7)]
    public float DeterminationCurrent = 0;
    [ProtoMember(8)]
    public float DeterminationCurrentReg;
    /// <summary>
    /// Not a ProtoMember, so it is reset on deserialization rather than synced.
    /// </summary>
    public float DeterminationCurrentMax;
    public float DeterminationImmunityDuration;

    [ProtoMember(15)]
    public Vec2 LookAt;
    // does not need to be persisted
    public int PreferredTargetEntityId = 0;

    [ProtoMember(17)]
    public float MoveSpeedBase;

    /// <summary>
    /// the character is dead
    /// </summary>
    [ProtoMember(18)]
    public bool IsDead = false;
    [ProtoMember(20)]
    public ArmorType? Armor = null;
    [ProtoMember(21)]
    public WeaponType? Weapon = null;

    /// <summary>
    /// A value between [0,1] statin the percentage of HealthMax to which the character is revived
    /// </summary>
    [ProtoMember(24)]
    public float ReviveAtPercentageHp;

    [ProtoMember(25)]
    public SkillBelt SkillBelt;

    [ProtoMember(27)]
    public Double CastingSkillUntilTime;
    [ProtoMember(28)]
    public Double CastingSkillStartTime;
    [ProtoMember(29)]
    public int CastSkillId;

    /// <summary>
    /// When true the character is rooted while casting, i.e. cannot move
    /// </summary>
    [ProtoMember(30)]
    public bool IsCastingRooting = false;
    [ProtoMember(31)]
    public bool IsCasting = false;

    [ProtoMember(32)]
    public float[] MovementDirectionSectorModifiers;
    
    [ProtoMember(33)]
    public float CurrentMaxSpeed;
    
    // how long does a dead character wait before it is revived. How long we have to pray till they arise again
    [ProtoMember(36)]
    public float ReviveTime;

    /// <summary>
    /// Animation time after a character has been revived during which the character can not move
    /// </summary>
    [ProtoMember(40)]
    public float GettingUpDuration;
    [ProtoMember(41)]
    public Double GettingUpUntilTime;
    [ProtoMember(42)]
    public bool IsGettingUp;
    [ProtoMember(43)]
    public Effects Effects;

    [ProtoMember(44)]
    public float MoveSpeedEffectiveWithoutDirection;

    [ProtoMember(45)]
    public bool IsMovementBlockedByEffect = false;
    [ProtoMember(46)]
    public bool IsCastingBlockedByEffect = false;
    [ProtoMember(47)]
    public bool IsInvulnerableByEffect = false;
    /// <summary>
    /// Factors used for computation of new health and stat mod
    /// </summary>
    [ProtoMember(48)]
    public float HealthRegModByEffect=0;
    [ProtoMember(49)]
    public float HealthDeregModByEffect=0;
    [ProtoMember(50)]
    public float EnergyRegModByEffect=0;
    [ProtoMember(51)]
    public float EnergyDeregModByEffect=0;

    [ProtoMember(52)]
    public GameMathHelper.RelAbsMod DamageReceivedIncByEffect;
    [ProtoMember(53)]
    public GameMathHelper.RelAbsMod DamageReceivedDecByEffect;
    [ProtoMember(54)]
    public GameMathHelper.RelAbsMod HealReceivedIncByEffect;
    [ProtoMember(55)]
    public GameMathHelper.RelAbsMod HealReceivedDecByEffect;
    [ProtoMember(56)]
    public GameMathHelper.RelAbsMod DamageDoneIncByEffect;
    [ProtoMember(57)]
    public GameMathHelper.RelAbsMod DamageDoneDecByEffect;
    [ProtoMember(58)]
    public GameMathHelper.RelAbsMod HealDoneIncByEffect;
    [ProtoMember(59)]
    public GameMathHelper.RelAbsMod HealDoneDecByEffect;

    [ProtoMember(60)]
    public Double LastDeathTime;

    [ProtoMember(66)]
    public long LastDamageEntityUniqueId;

    [ProtoMember(69)]
    public bool IsMovementBlockedByChanneling = false;
    [ProtoMember(70)]
    public bool IsCastingBlockedByChanneling = false;
    [ProtoMember(71)]
    public bool IsChanneling = false;
    /// <summary>
    /// Not serialized; it stays at its default after deserialization.
    /// </summary>
    public int VisibilityGroup;

    [ProtoMember(72)]
    public string FullBodyOverrideAnimationState;

    [ProtoMember(73)]
    public bool IsCastOntoSelf = false;

    [ProtoMember(74)]
    public float EquipmentChangeHealthMax;
    [ProtoMember(75)]
    public float EquipmentChangeEnergyMax;
    [ProtoMember(76)]
    public float EquipmentChangeRunSpeedRel;
    [ProtoMember(77)]
    public float EquipmentChangeDetermination;
    [ProtoMember(78)]
    public float DeterminationBase = 0;

    /// <summary>
    /// List of items to try to equip when respawning.
    /// </summary>
    [ProtoMember(80, OverwriteList=true)]
    public List<int> TryToReEquipOnGetup;

    [ProtoMember(81)]
    public string EquipmentWeaponAsset;
    
    [ProtoMember(82)]
    public string EquipmentArmorAsset;

    [ProtoMember(83)]
    public string LeftoversTemplate;
     
    [ProtoMember(84)]
    public float TmpMaxCapacityWeight = 0;
    [ProtoMember(85)]
    public bool IsOverweighted = false;
    public float CurrentWeight;

    /// <summary>
    /// Bind point (zone) entity unique id. Can not be serialized directly, since it gets an entity id which is not unique throughout
    /// existence of the entity. An unique entity id that is valid in between client and server, not outside there.
    /// </summary>
    [ProtoMember(89)]
    public long RespawnBoundToEntityUniqueId;
    /// <summary>
    /// Neccessary to suppress visibility check for admins
    /// </summary>
    [ProtoMember(90)]
    public bool IsAdminInvis = false;
    [ProtoMember(91)]
    public bool CanNoBeGanked;
    // is not persisted directly, but by Respawn id and other items. These are the computed values which are needed quite frequently for
    // computations by many systems.

    public EntityPositionInfo RespawnBoundToEntityTmpInfo;
    [ProtoMember(92)]
    public float MeshScaleBase;
    [ProtoMember(93)]
    public bool CanNoBeResurrected;
    [ProtoMember(94)]
    public float HealthRegOutOfCombat = 0;
    [ProtoMember(95)]
    public float EnergyRegOutOfCombat = 0;

    [ProtoMember(96)]
    public double LastCombatActionTime;

    /// <summary>
    /// Runtime-only caches with no ProtoMember; they reset to 0 after loading.
    /// </summary>
    public float tmpLastEffectiveEnergyReg;
    public float tmpLastEffectiveHealthReg;




    [ProtoMember(97)]
    public float EquipmentChangePhysicalResistance;
    [ProtoMember(98)]
    public float EquipmentChangeMentalResistance;
    [ProtoMember(99)]
    public float EquipmentChangeCastSpeed;
    [ProtoMember(100)]
    public float EquipmentChangeRefreshSpeed;

    [ProtoMember(101)]
    public float PhysicalResistanceBase = 0;
    [ProtoMember(102)]
    public float MentalResistanceBase = 0;
    [ProtoMember(103)]
    public float CastSpeedBase;
    [ProtoMember(104)]
    public float RefreshSpeedBase;

    [ProtoMember(105)]
    public bool IsEffectsInvis;

    [ProtoMember(106)]
    public float AfterCastSlowDown = 0;
    public List<string> tmpGameFeatures;

    /// <summary>
    /// Factors used for computation of new feature modifiers
    /// </summary>
    [ProtoMember(107)]
    public float HealthMaxIncByEffect=0;
    [ProtoMember(108)]
    public float EnergyMaxIncByEffect=0;
    [ProtoMember(109)]
    public float PhysicalResistIncByEffect=0;
    /// <summary>
    /// The name as it stands is what MentalResistance sums; renaming it changes the code only,
    /// since the field number carries the wire identity.
    /// </summary>
    [ProtoMember(110)]
    public float MetalResistIncByEffect=0;
    [ProtoMember(111)]
    public float CastSpeedIncByEffect=0;
    [ProtoMember(112)]
    public float RefreshSpeedIncByEffect=0;

    [ProtoMember(113)]
    public bool IsPlayerCharacter;
    [ProtoMember(114)]
    public int CastingSkillInstanceId;
    /// <summary>
    /// Runtime cache for the skill instance matching CastingSkillInstanceId; it is not serialized.
    /// </summary>
    public SkillInstance tmpCastingSkillInstance;

    [ProtoMember(115)]
    public bool IsFriendly;
    [ProtoMember(116)]
    public bool IsLookingForClan;
    [ProtoMember(117)]
    public Double IsUnfriendlyUntilGameTime;
    /// <summary>
    ///  When set to false, the character does not experience ko.
    /// </summary>
    [ProtoMember(118)]
    public bool HasLimitedLives = false;
    [ProtoMember(119)]
    public int LivesLeft;
    [ProtoMember(120)]
    public int LivesMax;
    
    /// <summary>
    /// Number of kos during the day. The counter gets reset at some predefined time.
    /// </summary>
    [ProtoMember(121)]
    public int DailyKoCounter;
    [ProtoMember(122)]
    public int DailyKoCounterUnixTimestampOfLastReset;

    [ProtoMember(123)]
    public bool SkillsCanNotMoveThis = false;

    /// <summary>
    /// asset override for mesh that is overriding what the items are defining. Used for some special npcs.
    /// </summary>
    [ProtoMember(124)]
    public string OtherAssetOverride;

    [ProtoMember(125)]
    public float MeshScaleIncByEffect;

    /// <summary>
    /// Similar to CanNoBeResurrected. Some entities should not be recalled for gameplay reasons.
    /// </summary>
    [ProtoMember(126)]
    public bool CanNoBeRecalled = false;

    [ProtoMember(127)]
    public double TimeOfLastKo = 0;
    
    /// <summary>
    /// Determination adds meta level cc protection. I.e. stops more than n ccs. CC can either be the determination effect with a maximum strength or the next cc if the time has passed.
    /// </summary>
    [ProtoMember(128)]
    public float EffectChangeDetermination;

    [ProtoMember(129)]
    public bool IsInCombatMode;


    [ProtoMember(130)]
    public bool IgnoreMovementDirectionSectorModifiersByEffect = false;
    [ProtoMember(131)]
    public double DeterminationImmunityUntil = 0;
    [ProtoMember(132)]
    public bool IsDeterminationImmunityActive;
    [ProtoMember(133)]
    public bool IsCCImmunityActiveByEffect;
    [ProtoMember(134)]
    public bool IsAdminInvul = false;

    [ProtoMember(135)]
    public double AfterCastSlowDownUntil = 0;

    /// <summary>
    /// Effective max is the sum of base, equipment and effect parts, so any of them may be negative
    /// and lower it. HealthCurrent is not clamped when the max drops.
    /// </summary>
    public float HealthMax { get { 
        return HealthBaseMax + EquipmentChangeHealthMax + HealthMaxIncByEffect; 
    } }
    public float EnergyMax { get { 
        return EnergyBaseMax + EquipmentChangeEnergyMax + EnergyMaxIncByEffect;
    } }
    /// <summary>
    /// Relative values return 0 when the max is not positive, so a character without a health pool
    /// does not divide by zero. The setter scales by the current HealthMax, so setting 0.5 with
    /// HealthMax 200 stores 100.
    /// </summary>
    public float HealthCurrentRelative { get { if (HealthMax > 0) { return HealthCurrent / HealthMax; } else { return 0; } }
        set { HealthCurrent = value * HealthMax; }
    }
    public float EnergyCurrentRelative {
        get { if (EnergyMax > 0) { return EnergyCurrent / EnergyMax; } else { return 0; } }
        set { EnergyCurrent = value * EnergyMax; }
    } 

    /// <summary>
    /// Admin invulnerability also lifts directional speed penalties and movement restrictions.
    /// </summary>
    public bool IgnoreMovementDirectionSectorModifiers { get { return IsAdminInvul || IgnoreMovementDirectionSectorModifiersByEffect; } }
    public bool IsAdminUnrestrictedMovement { get { return IsAdminInvul; } }

    /// <summary>
    /// EquipmentChangeRunSpeedRel is relative: 0.2 with base 5 gives 6.
    /// </summary>
    public float MoveSpeed { get {
            return MoveSpeedBase + MoveSpeedBase * EquipmentChangeRunSpeedRel;
        } }
    /// <summary>
    /// While dead, health regenerates fast enough to reach ReviveAtPercentageHp of HealthMax in
    /// ReviveTime seconds. For example, HealthMax 200, ReviveAtPercentageHp 0.5 and ReviveTime 10
    /// give 10 per second. A ReviveTime of 0 or less falls back to HealthRegAlive.
    /// </summary>
    public float HealthRegDead { get {
        // A ReviveTime of exactly 0 takes the fallback branch, so the division never sees 0.
        if (ReviveTime > 0) {
            return HealthMax * ReviveAtPercentageHp / ReviveTime;
        } else {
            return HealthRegAlive;
        }
    } }
    /// <summary>
    /// Admin invisibility overrides overweight only; every other block still applies to admins.
    /// `&amp;&amp;` binds tighter than `||`, so the channeling term needs both flags set.
    /// </summary>
    public bool IsUnableToMove { get {return IsDead || (!IsAdminInvis && IsOverweighted) || IsMovementBlockedByEffect
            || (IsCasting && IsCastingRooting) || IsGettingUp || IsChanneling && IsMovementBlockedByChanneling;} }
    /// <summary>
    /// Toggling ignores channeling, unlike casting, so a channeling character may still toggle.
    /// </summary>
    public bool IsUnableToCast { get { return IsCasting || IsGettingUp || IsCastingBlockedByEffect || (IsChanneling && IsCastingBlockedByChanneling); } }
    public bool IsUnableToToggle { get { return IsCasting || IsGettingUp || IsCastingBlockedByEffect; } }

    public override string ToString() {
        return string.Format("ACCharacter[Armor={0} Weapon={1} Health={2} Energy={3}]", Armor, Weapon, HealthCurrent, EnergyCurrent);
    }

    public bool IsDeadOrGettingUp { get { return IsDead || IsGettingUp; } }

    public float MeshScale { get { return MeshScaleBase + MeshScaleIncByEffect; } }

    /// <summary>
    /// The effective value sums base, equipment and effect parts, and effects can push it below
    /// base.
    /// </summary>
    public float Determination { get { return DeterminationBase + EquipmentChangeDetermination + EffectChangeDetermination; } }

    public float PhysicalResistance { get {
            return PhysicalResistanceBase + EquipmentChangePhysicalResistance + PhysicalResistIncByEffect; } }

    public float MentalResistance { get{
            return MentalResistanceBase + EquipmentChangeMentalResistance + MetalResistIncByEffect; } }

    public float CastSpeed { get {
            return CastSpeedBase + EquipmentChangeCastSpeed + CastSpeedIncByEffect; } }

    public float RefreshSpeed { get {
            return RefreshSpeedBase + EquipmentChangeRefreshSpeed + RefreshSpeedIncByEffect; } }

    public float DamageReceivedRelativeCapByEffect {
        // The cap is stored offset by one, so the serialized default of 0 reads back as a factor
        // of 1. Setting 1.5 stores 0.5, and a missing field on the wire still yields 1.
        get { return _DamageReceivedRelativeCapByEffect + 1; }
        set { _DamageReceivedRelativeCapByEffect = value - 1; }
    }
    public bool IsCCImmunityActive { get { return IsAdminInvul || IsDeterminationImmunityActive || IsCCImmunityActiveByEffect; } }
    public bool IsInvul { get { return IsAdminInvul || IsInvulnerableByEffect; } }

    /// <summary>
    /// Returns the time in seconds until after cast slow down ends.
    /// </summary>
    public float GetTimeUntilAfterCastSlowDownEnds(SelleMex.Data.WorldClock clock) {
        // Negative once the slow-down has ended; callers get no clamp to 0.
        return (float)(AfterCastSlowDownUntil - clock.Time);
    }

    /// <summary>
    /// Returns the time in seconds until CC immunity ends. When CC immunity comes from an effect or is not active, it returns 0.
    /// </summary>
    public float GetTimeUntilCCImmunityEnds(SelleMex.Data.WorldClock clock) {
        // Effect immunity is checked first and reports 0 even when determination immunity is also
        // active with time left.
        if (IsCCImmunityActiveByEffect) {
            return 0f;
        } else if (IsDeterminationImmunityActive) {
            // The result goes negative once DeterminationImmunityUntil has passed while the flag
            // is still set.
            return (float)(DeterminationImmunityUntil - clock.Time);
        } else {
            return 0f;
        }
    }

    public void MarkAsUnfriendlyUntil(Double gameTime)
    {
        // Taking the max means a shorter mark never cuts an existing unfriendly period short.
        IsUnfriendlyUntilGameTime = Math.Max(gameTime, IsUnfriendlyUntilGameTime);
    }

    public bool CheckIsFriendly(Double gameTime)
    {
        // A character counts as friendly only when flagged friendly and the unfriendly period has
        // expired at the given game time.
        return IsFriendly && (IsUnfriendlyUntilGameTime <= gameTime);
    }

    /// <summary>
    /// A null entity clears the cached bind info. Otherwise the same instance is reused and
    /// overwritten, so holders of the old reference see the update.
    /// </summary>
    public void UpdateTmpBindPointInfoFromEntity(Entity bindToEntity) {
        if (bindToEntity == null) {
            RespawnBoundToEntityTmpInfo = null;
        } else {
            if (RespawnBoundToEntityTmpInfo == null) {
                RespawnBoundToEntityTmpInfo = new EntityPositionInfo();
            }

            RespawnBoundToEntityTmpInfo.Id = bindToEntity.Id;
            RespawnBoundToEntityTmpInfo.Position = PositionHelper.GetPosition(bindToEntity);
        }
    }

    /// <summary>
    /// Assigns to cha, not to this instance.
    /// </summary>
    public void CreatePostProcess(EntityWorld world, Entity e, ACCharacter cha, IniParser.Model.SectionData section) {
        // A missing InitialSkillBelt key gives an empty belt rather than null, so later code can
        // use SkillBelt without a null check.
        if (section.Keys.ContainsKey("InitialSkillBelt")) {
            int[] skill_belt = (int[])StringUtil.ParseString(typeof(int[]), section.Keys["InitialSkillBelt"], true);
            cha.SkillBelt = SkillBelt.CreateWithIds(skill_belt);
        } else {
            cha.SkillBelt = SkillBelt.CreateWithIds(new int[] { });
        }
    }

    /// <summary>
    /// The bind point is stored only by unique id, and the cached info with the runtime entity id
    /// and position is rebuilt here after loading.
    /// </summary>
    public override void PostDeserialization(Entity entity, EntityWorld entityWorld) {
        UpdateTmpBindPointInfoFromEntity(entityWorld.EntityManager.GetEntityByUniqueId(RespawnBoundToEntityUniqueId));
    }

    public List<UKTuple<int, int, SkillTargetInfo>> _tmpRequestCastStart;
    public List<int> _tmpRequestCastCancel;
    public List<int> _tmpRequestCastToggle;

    /// <summary>
    /// Requests are only queued here, with the list created on first use. They stay queued until
    /// something else reads and clears the list, and duplicates are kept.
    /// </summary>
    public void RequestCastStart(int skillDefinitionId, int relativeTickStart, SkillTargetInfo skillTargetInfo) {
        if (_tmpRequestCastStart == null) {
            _tmpRequestCastStart = new List<UKTuple<int, int, SkillTargetInfo>>();
        }

        _tmpRequestCastStart.Add(new UKTuple<int, int, SkillTargetInfo>(skillDefinitionId, relativeTickStart, skillTargetInfo));
    }

    public void RequestCastCancel(int skillDefinitionId) {
        if (_tmpRequestCastCancel == null) {
            _tmpRequestCastCancel = new List<int>();
        }

        _tmpRequestCastCancel.Add(skillDefinitionId);
    }
    
    public void RequestCastToggle(int skillDefinitionId) {
        if (_tmpRequestCastToggle == null) {
            _tmpRequestCastToggle = new List<int>();
        }

        _tmpRequestCastToggle.Add(skillDefinitionId);
    }

    /// <summary>
    /// Hack to suppress the effects of an neccessary effect for certains things.
    /// </summary>
    [ProtoMember(136)]
    public bool HackToSuppressEffectsCausedByItems = false;
    
    
    /// <summary>
    /// The unix timestamp for when the character entered the world.
    /// </summary>
    [ProtoMember(137)]
    public int UnixTimestampOfEnteringWorld;

    /// <summary>
    /// Optional and not always supported. The label of the preferred bind point.
    /// </summary>
    [ProtoMember(138)]
    public string PreferredBindPointLabelForNextAutobind;

    /// <summary>
    /// When enabled it overwrites the ReviveTime using the techniques/skills rank.
    /// </summary>
    [ProtoMember(139)]
    public bool IsReviveTimeBasedOnRank = false;

    /// <summary>
    /// Used only when IsReviveTimeBasedOnRank is set.
    /// </summary>
    [ProtoMember(140)]
    public float ReviveTime_RANK_UNKNOWN = 0f;
    [ProtoMember(141)]
    public float ReviveTime_RANK_APP = 0f;
    [ProtoMember(142)]
    public float ReviveTime_RANK_AP = 0f;
    [ProtoMember(143)]
    public float ReviveTime_RANK_A = 0f;
    [ProtoMember(144)]
    public float ReviveTime_RANK_B = 0f;
    [ProtoMember(145)]
    public float ReviveTime_RANK_C = 0f;

    [ProtoMember(146)]
    public bool IsLimitedLivesManuallyChanged = false;

    [ProtoMember(147)]
    public int GankCountWhileKo = 0;

    /// <summary>
    /// Party membership is runtime-only and is not sent in this component.
    /// </summary>
    public int PartyId;
    public int InviteToPartyId;

    public List<Vec2> tmpPrivateStashLocations;

    /// <summary>
    /// Private but serialized, so the offset encoding of DamageReceivedRelativeCapByEffect is part
    /// of the wire format.
    /// </summary>
    [ProtoMember(148)]
    private float _DamageReceivedRelativeCapByEffect = 0;

    /// <summary>
    /// The player may charge lives using some in-game system (collectable, message).
    /// </summary>
    [ProtoMember(149)]
    public int LivesLeftRecharge = 0;

    /// <summary>
    /// After this many seconds passed without the player being ko'ed (or without an admin making a modification), we surely need to charge our lives.
    /// </summary>
    [ProtoMember(150)]
    public int LivesLeftRechargeTimeout = 0;

    /// <summary>
    /// The unix timestamp of the last modification of the lives left recharge system.
    /// </summary>
    [ProtoMember(151)]
    public int LivesLeftRechargeLastTimestamp = 0;

    /// <summary>
    /// Not serialized, so a pending unstuck request is lost across a sync.
    /// </summary>
    public bool UnstuckRequested;
}

[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACClanDatabase : ComponentSerializable
{
    /// <summary>
    /// OverwriteList replaces the collection on merge instead of appending to the existing one.
    /// </summary>
    [ProtoMember(1, OverwriteList=true)]
    public Dictionary<int, SelleMex.Data.Clan.Clan> ClanMap;
    [ProtoMember(3, OverwriteList=true)]
    public Dictionary<int, string> ClanIdNameMap;

    [ProtoMember(4, OverwriteList=true)]
    public List<int> ClanIdsQueuedForDeletion;
}

/// <summary>
/// Declares that the character found on the attached entity is using the color components
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACColor : ComponentSerializable
{
    [ProtoMember(1)]
    public Col4 Color;

    public override string ToString()
    {
        return String.Format("ACColor[col={0}]", this.Color);
    }
}

/// <summary>
/// The damage stats of a character
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACDamageStats : ComponentSerializable
{
    [ProtoMember(1)]
    public float TotalDamage;
    [ProtoMember(2)]
    public long LastDamageSourceEntityUniqueId;

    [ProtoMember(3, OverwriteList=true)]
    public List<string> ChallengeKillCounterNames;

    public override string ToString()
    {
        return String.Format("ACDamageStats[TotalDamage={0}]", this.TotalDamage);
    }
}

[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACDecay : ComponentSerializable
{
    [ProtoMember(1)]
    public float Age;
    [ProtoMember(2)]
    public float DeathAgeEmpty;
    [ProtoMember(3)]
    public float DeathAgeFull;
    /// <summary>
    /// Only the flag is stored here; how it affects ageing is decided elsewhere.
    /// </summary>
    [ProtoMember(4)]
    public bool IfCharacterOnlyAgeAndDeleteIfKo = false;
}

/// <summary>
/// Attach this component to an entity to give a destination to that entity
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACDestination : ComponentSerializable
{
    [ProtoMember(1)]
    public Vec2 Destination;
}

[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACDestinationColor : ComponentSerializable
{
    [ProtoMember(1)]
    public Col4 DestinationColor;
}

[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACDimension : ComponentSerializable
{
    static readonly ILog log = LogManager.GetLogger(typeof(ACDimension));

    [ProtoMember(1)]
    public int Dimension;

    public override string ToString() {
        return String.Format("ACDimension[Dim={0}]", this.Dimension);
    }
}

[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACDropTableSpawner : ComponentSerializable
{
    [ProtoMember(1)]
    public bool Spawned;

    [ProtoMember(3, OverwriteList=true)]
    public List<string> DrawFromDropTableIds;

    [ProtoMember(4)]
    public string DrawFromDropOMats;

    public override string ToString()
    {
        // Prints the count of drop table ids, treating a null list as 0.
        return String.Format("ACDropTableSpawner[Spawned={0} DrawFromDropTableIds={1}]", this.Spawned,
            this.DrawFromDropTableIds != null && this.DrawFromDropTableIds.Count > 0 ? this.DrawFromDropTableIds.Count : 0);
    }
}

[ProtoContract]
[ArtemisComponentPool(InitialSize=5, IsResizable=true, ResizeSize=20, IsSupportMultiThread=false)]
public class ACEffectLink : ComponentSerializable
{
    [ProtoMember(1)]
    public long FromEntityUid;
    [ProtoMember(2)]
    public long ToEntityUid;

    [ProtoMember(3)]
    public string LinkType;
    [ProtoMember(4)]
    public int SkillInstanceId;

    [ProtoMember(5)]
    public string OnBreakCallback;
    [ProtoMember(6)]
    public float MaxDistance;
    [ProtoMember(7)]
    public string Asset;

    [ProtoMember(8)]
    public string MaxCountKey;
    [ProtoMember(9)]
    public int MaxCount;

    /// <summary>
    /// Any uid that is not ToEntityUid, including one matching neither end, returns ToEntityUid.
    /// </summary>
    public long GetOtherUid(long uid) {
        if (ToEntityUid == uid) {
            return FromEntityUid;
        }
        return ToEntityUid;
    }
}
