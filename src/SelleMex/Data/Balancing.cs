using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using PrilaRia.Common;

namespace SelleMex.Data
{
    /// <summary>
    /// Contains server side balancing data.
    /// </summary>
    [ProtoContract]
    public class Balancing
    {
        /// <summary>
        /// Number of slots in the skill bar.
        /// </summary>
        public const int SkillBarSize = 13;

        #region IniParsedValues
        
        /// <summary>
        /// Time after when AI target priority decreases if its position has not been
        /// updated (static AIs will not update it by definition).
        /// </summary>
        [Ini("TargetPrioDistance")]
        [ProtoMember(10)]
        public int TargetPrioDistance;

        /// <summary>
        /// Time after when entities without owners are removed in seconds.
        /// </summary>
        [Ini]
        [ProtoMember(1)]
        public float InactivityTimeout = 60;
       
        
        /// <summary>
        /// Time until a character finally loses their position after
        /// logging off with kick.
        /// </summary>
        [Ini]
        [ProtoMember(4)]
        public float KeepPositionOnJoinTimeout = 600; // 10min

        /// <summary>
        /// Limit to queued function calls per entity object before this entity
        /// is deleted.
        /// </summary>
        [Ini]
        [ProtoMember(5)]
        public int MaxQueuedCalls = 1000;

        /// <summary>
        /// Time after that dead entities are removed.
        /// </summary>
        [Ini]
        [ProtoMember(6)]
        public float MobRemoveDeadTimeout = 90;

        /// <summary>
        /// Time after that a dead entity gets removed if it was looted.
        /// </summary>
        [Ini]
        [ProtoMember(7)]
        public float MobRemoveDeadTimeoutLooted = 5;

        /// <summary>
        /// The priority of the targeting group for equal factions.
        /// </summary>
        [Ini]
        [ProtoMember(8)]
        public int TargetPrioGroup = 2;

        /// <summary>
        /// The priority of preferred targets for hostile factions.
        /// </summary>
        [Ini]
        [ProtoMember(9)]
        public int TargetPrioPreferred = 1;

        /// <summary>
        /// Max radius for NPC and CHARACTER using item containers
        /// in meter.
        /// </summary>
        [Ini]
        [ProtoMember(11)]
        public float ItemContainerDistanceLimit = 2f;

        /// <summary>
        /// List of skill ids to consider if smth is traiend in weapon usage
        /// (primary weapon) and this weapon is name WeaponType.SCYTHE
        /// </summary>
        [Ini]
        [ProtoMember(12, OverwriteList = true)]
        public List<int> SkillsWeapon_SCYTHE = new List<int>();
        
        /// <summary>
        /// List of skill ids to consider if smth is traiend in weapon usage
        /// (primary weapon) and this weapon is name WeaponType.STAFF
        /// </summary>
        [Ini]
        [ProtoMember(13, OverwriteList = true)]
        public List<int> SkillsWeapon_STAFF = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in weapon usage
        /// (primary weapon) and this weapon is name WeaponType.BOW
        /// </summary>
        [Ini]
        [ProtoMember(14, OverwriteList = true)]
        public List<int> SkillsWeapon_BOW = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in weapon usage
        /// (primary weapon) and this weapon is name WeaponType.TOTEM
        /// </summary>
        [Ini]
        [ProtoMember(15, OverwriteList = true)]
        public List<int> SkillsWeapon_TOTEM = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in weapon usage
        /// (primary weapon) and this weapon is name WeaponType.SLING
        /// </summary>
        [Ini]
        [ProtoMember(16, OverwriteList = true)]
        public List<int> SkillsWeapon_SLING = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in weapon usage
        /// (primary weapon) and this weapon is name WeaponType.SWORD
        /// </summary>
        [Ini]
        [ProtoMember(17, OverwriteList = true)]
        public List<int> SkillsWeapon_SWORD = new List<int>();
        
        /// <summary>
        /// List of skill ids to consider if smth is traiend in weapon usage
        /// (primary weapon) and this weapon is name WeaponType.SPEAR
        /// </summary>
        [Ini]
        [ProtoMember(18, OverwriteList = true)]
        public List<int> SkillsWeapon_SPEAR = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in weapon usage
        /// (primary weapon) and this weapon is name WeaponType.DAGGERS
        /// </summary>
        [Ini]
        [ProtoMember(19, OverwriteList = true)]
        public List<int> SkillsWeapon_DAGGERS = new List<int>();

        /// <summary>
        /// Default fallback list of skills to consider if nothing is match against any
        /// other weapon.
        /// </summary>
        [Ini]
        [ProtoMember(20, OverwriteList = true)]
        public List<int> SkillsWeapon_DEFAULT = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (body armor) and this armor is name ArmorType.ROBE
        /// </summary>
        [Ini]
        [ProtoMember(21, OverwriteList = true)]
        public List<int> SkillsArmor_ROBE = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (body armor) and this armor is name ArmorType.LEATHER
        /// </summary>
        [Ini]
        [ProtoMember(22, OverwriteList = true)]
        public List<int> SkillsArmor_LEATHER = new List<int>();
        
        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (body armor) and this armor is name ArmorType.SPLINT
        /// </summary>
        [Ini("SkillsArmor_SPLINT")]
        [ProtoMember(23, OverwriteList = true)]
        public List<int> SkillsArmor_SPLIT = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (body armor) and this armor is name ArmorType.CLOTH
        /// </summary>
        [Ini]
        [ProtoMember(24, OverwriteList = true)]
        public List<int> SkillsArmor_CLOTH = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (body armor) and this armor is name ArmorType.TATTOO
        /// </summary>
        [Ini]
        [ProtoMember(25, OverwriteList = true)]
        public List<int> SkillsArmor_TATTOO = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (backpack) and this armor is name ArmorType.BACKPACK
        /// </summary>
        [Ini]
        [ProtoMember(26, OverwriteList = true)]
        public List<int> SkillsArmor_BACKPACK = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (body armor) and this armor is name ArmorType.HIDE
        /// </summary>
        [Ini]
        [ProtoMember(27, OverwriteList = true)]
        public List<int> SkillsArmor_HIDE = new List<int>();
        
        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (body armor) and this armor is name ArmorType.FUR
        /// </summary>
        [Ini]
        [ProtoMember(28, OverwriteList = true)]
        public List<int> SkillsArmor_FUR = new List<int>();

        /// <summary>
        /// List of skill ids to consider if smth is traiend in armor usage
        /// (body armor) and this armor is name ArmorType.DEFAULT
        /// </summary>
        [Ini]
        [ProtoMember(29, OverwriteList = true)]
        public List<int> SkillsArmor_DEFAULT = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the weapon type has the name WeaponType.SCYTHE, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(30, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_SCYTHE = new List<int>();
        
        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the weapon type has the name WeaponType.STAFF, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(31, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_STAFF = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the weapon type has the name WeaponType.BOW, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(32, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_BOW = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the weapon type has the name WeaponType.TOTEM, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(33, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_TOTEM = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the weapon type has the name WeaponType.SLING, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(34, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_SLING = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the weapon type has the name WeaponType.SWORD, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(35, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_SWORD = new List<int>();
        
        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the weapon type has the name WeaponType.SPEAR, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(36, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_SPEAR = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the weapon type has the name WeaponType.DAGGERS, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(37, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_DAGGERS = new List<int>();

        /// <summary>
        /// Default fallback list of ids of inventory operation type items to equip the player with
        /// if nothing is match against any other weapon, assuming the equipment
        /// is actually fitting its armor type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(38, OverwriteList = true)]
        public List<int> InitialEquipmentWeapon_DEFAULT = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the armor type has the name ArmorTaype.ROBE, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(39, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_ROBE = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the armor type has the name ArmorTaype.LEATHER, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(40, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_LEATHER = new List<int>();
        
        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the armor type has the name ArmorTaype.SPLINT, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini("InitialEquipmentArmor_SPLINT")]
        [ProtoMember(41, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_SPLIT = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the armor type has the name ArmorTaype.CLOTH, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(42, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_CLOTH = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the armor type has the name ArmorTaype.TATTOO, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(43, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_TATTOO = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the armor type has the name ArmorTaype.BACKPACK, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(44, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_BACKPACK = new List<int>();

        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the armor type has the name ArmorTaype.HIDE, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(45, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_HIDE = new List<int>();
        
        /// <summary>
        /// List of ids of inventory operation type items to equip the player with
        /// if the armor type has the name ArmorTaype.FUR, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(46, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_FUR = new List<int>();
        
        /// <summary>
        /// Default fallback list of ids of inventory operation type items to equip the player with
        /// if nothing is match against any other armor, assuming the equipment
        /// is actually fitting its weapon type (if allowed).
        /// </summary>
        [Ini]
        [ProtoMember(47, OverwriteList = true)]
        public List<int> InitialEquipmentArmor_DEFAULT = new List<int>();
        
        /// <summary>
        /// Number of world age ticks that must pass before consumed xp is reset to zero.
        /// 
        /// A value of 100 translates to the interval between gain time taken / 100.
        /// </summary>
        [Ini]
        [ProtoMember(49)]
        public float ProgressionXpConsumedLimitWorldAgeFactor = 16.666666f;

        /// <summary>
        /// Reference value, where the first skill in the learning queue is used
        /// as a default prediction of time taken to reach the limit again.
        /// </summary>
        [Ini]
        [ProtoMember(50)]
        public float ProgressionXpAcitivitiesLimitWorldAgeFactor = 16.666666f;

        /// <summary>
        /// The max possible value for learning from consumables per skill instance / world age
        /// ticks, which is the limit of how long is needed to reach a skill consumables limit
        /// (1 hour) at the lowest possible interval between gain time ticks.
        /// </summary>
        [Ini]
        [ProtoMember(52)]
        public float ProgressionXpConsumedLimitMaxValue = 59000;

        /// <summary>
        /// The max possible value for learning from consumables per skill instance / world
        /// age ticks, which is the limit of how long is needed to reach a skill activities
        /// limit (1 hour) at the lowest possible interval between gain time ticks.
        /// </summary>
        [Ini]
        [ProtoMember(53)]
        public float ProgressionXpAcitivitiesLimitMaxValue = 59000;
        
        /// <summary>
        /// Limit under which xp gain values are just integrated into current value
        /// but not taken into account otherwise.
        /// 
        /// Example problem: using max value for consumables at a low training level
        /// results in minimal needed xp values for each level and very fast training
        /// progression. This value lets the system ignore results of calculation, if
        /// they fall below some limit.
        /// </summary>
        [Ini]
        [ProtoMember(54)]
        public float MinOverTimeXpNecessary = 50;

        /// <summary>
        /// Flag for Character.ParseEquipmentFromInventory method to allow equipping
        /// primary weapon for example with wrong weapon type or inventory operation
        /// type items.
        /// </summary>
        [Ini]
        [ProtoMember(56)]
        public bool AllowEquipmentOfWrongArmorOrWeaponType = true;

        /// <summary>
        /// Client flag to color armors by the clan color.
        /// </summary>
        [Ini]
        [ProtoMember(57)]
        public bool Client_ColorArmorsByClanColor;

        /// <summary>
        /// Item type to check against inventory for reseting activity state
        /// while training.
        /// </summary>
        [Ini]
        [ProtoMember(59)]
        public string InactivityPreventedByItemTypeInInventory = "";

        /// <summary>
        /// Possibility to lose items when ganking a character.
        /// For KO,RD check ganking state for backup is still in action.
        /// </summary>
        [Ini]
        [ProtoMember(60)]
        public bool LoseItemsOnGank = true;
        
        /// <summary>
        /// Possibility to lose items when respawning after character
        /// was killed. For KO,RD check if respawn position is still
        /// a binding point to drop back inventory into.
        /// </summary>
        [Ini]
        [ProtoMember(61)]
        public bool LoseItemsOnRespawn = true;

        /// <summary>
        /// Flag allowing clan members to also see characters of the same
        /// clan when in bush area.
        /// 
        /// This does not influence taking damage if in bush.
        /// </summary>
        [Ini]
        [ProtoMember(62)]
        public bool VisibilitySameClanCanSeeInBush = true;

        /// <summary>
        /// Flag to switch between character movement behaviours in the AddCommandToBuffer method.
        /// 
        /// Continuous movement resulted in trouble on some clients, so this flag can
        /// be used to switch back to a discrete"step" approach.
        /// </summary>
        [Ini]
        [ProtoMember(64)]
        public bool CharacterMovementBasedOnVelocity = true;

        /// <summary>
        /// On second thought, I could just iterate over the client command buffer, but maybe this will turn useful after all.
        /// 
        /// Some UIs call command.process but waiting until the next entity tick isn't possible anymore earlier, hence this implementation.
        /// </summary>
        [Ini]
        [ProtoMember(65)]
        public int CharacterMovementMaxProcessedCommandsPerTick = 5;

        /// <summary>
        /// Unlike the weapon and armour lists above, this list has no initializer. It stays null
        /// until the INI reader or protobuf deserialization assigns it, so readers must handle
        /// null. OverwriteList makes deserialization replace the list instead of appending to it.
        /// </summary>
        [Ini]
        [ProtoMember(66, OverwriteList = true)]
        public List<int> SkillsOrphan;

        /// <summary>
        /// Initial amount of skill points at spawn.
        /// </summary>
        [Ini]
        [ProtoMember(58)]
        public int SkillsInitialSkillPoints;
        
        /// <summary>
        /// Initial amount of skill points at spawn, if subject to
        /// a configured kind of orphan state.
        /// </summary>
        [Ini]
        [ProtoMember(67)]
        public int SkillsInitialSkillPointsOrphan;

        /// <summary>
        /// Tag requirements of the skill bar slots.
        /// </summary>
        [Ini]
        [ProtoMember(68, OverwriteList = true)]
        public List<string> SkillBarTagRequirements;

        /// <summary>
        /// Maximum number of assigned skill points per skill.
        /// </summary>
        [Ini]
        [ProtoMember(69)]
        public int MaxSkillPointsPerSkill = 20;

        /// <summary>
        /// Maximum number of skills that can have assigned skill points.
        /// </summary>
        [Ini]
        [ProtoMember(70)]
        public int MaxNumberOfSkillsToSpentPointsOn = 8;
        
        /// <summary>
        /// Radius to repel colliding objects.
        /// </summary>
        [Ini]
        [ProtoMember(71)]
        public float PullPushSphereRadiusAdd = 0.2f;
        
        /// <summary>
        /// Collision checks on path setup per tick, starting at start position, adding raystep each.
        /// </summary>
        [Ini]
        [ProtoMember(72)]
        public int SphereCastRaySteps = 5;
        
        /// <summary>
        /// Distance around a respawn point, in which no bots are allowed to spawn.
        /// </summary>
        [Ini]
        [ProtoMember(73)]
        public float SpawnCampingProtectionDistance = 10f;

        /// <summary>
        /// Flag to switch on/off usage of an r-tree for spatial queries on colliders.
        /// </summary>
        [Ini]
        [ProtoMember(74)]
        public bool RTreeEnabled = true;

        /// <summary>
        /// Max child count to put in a cluster leaf node in the r-tree.
        /// </summary>
        [Ini]
        [ProtoMember(75)]
        public int RTreeNodeSize = 9;

        /// <summary>
        /// Flag to disable use of ray casts in AI handling, as those queries
        /// over farseer bodies seems have memory leaks with collider/fixture tracking.
        /// 
        /// Warning: This flag also disables detection if bushes are blocking line of
        /// sight.
        /// </summary>
        [Ini]
        [ProtoMember(76)]
        public bool AiDoRayCasts = true;

        /// <summary>
        /// Count of ticks of an entity entity to buffer position vectors.
        /// </summary>
        [Ini]
        [ProtoMember(77)]
        public int ChangeMonitorTickTimeout = 75;

        /// <summary>
        /// Angle change to other entities (in deg) before sending update packages.
        /// </summary>
        [Ini]
        [ProtoMember(78)]
        public float ChangeMonitorLookAtThresholdInDeg = 30f;

        /// <summary>
        /// Flag to disable change monitoring if the behaviour shows to cause
        /// too much trouble.
        /// </summary>
        [Ini]
        [ProtoMember(79)]
        public bool UseChangeMonitor = true;

        /// <summary>
        /// World age tick modulo timeout to start invalid skill instance removal
        /// from lists.
        /// </summary>
        [Ini]
        [ProtoMember(80)]
        public long SkillInstanceCleanupEachNthTick = 15;
        
        /// <summary>
        /// Number of seconds after which skill instances should be cleared from list
        /// if IsInvalid is returning true and no newer instance has been added to nlist.
        /// </summary>
        [Ini]
        [ProtoMember(81)]
        public double SkillInstanceCleanupTimeout = 300;

        /// <summary>
        /// Flag to full restore health on respawn.
        /// </summary>
        [Ini]
        [ProtoMember(82)]
        public bool FullHealthOnRespawnIfDead = true;

        /// <summary>
        /// Same as ClanActivityXpSharingRadiusHeal, but for last hits (damage kind).
        /// </summary>
        [Ini]
        [ProtoMember(83)]
        public float ClanAndPartyActivityXpSharingRadiusLastHit = 20;

        /// <summary>
        /// Share of xp gained by healing for all entities (weapon, armor, spell, attacker... skills)
        /// of a clan AND such NPC instances that own a WeaponBehaviour that's attached by an HealingBehaviour.
        /// </summary>
        [Ini]
        [ProtoMember(84)]
        public float ClanActivityXpSharingRadiusHeal;

        /// <summary>
        /// Same as ClanActivityXpSharingRadiusHeal, but for damage.
        /// </summary>
        [Ini]
        [ProtoMember(85)]
        public float ClanActivityXpSharingRadiusDamage;

        /// <summary>
        /// Time after that a character no longer is considered in combat.
        /// 
        /// Just resetting LastAttacked server time isn't enough, as this call does
        /// not earn certain consequences on characters already out of combat.
        /// </summary>
        [Ini]
        [ProtoMember(86)]
        public float OutOfCombatTimeout = 10;

        /// <summary>
        /// Server group label for game servers, as trusted origin of role playing data.
        /// </summary>
        [Ini]
        [ProtoMember(199)]
        public string ClanRespectServerGroupFilter = "game";

        /// <summary>
        /// Max allowed percent difference between calculated individual respect
        /// gains and recalculated, actual ones after server restart.
        /// </summary>
        [Ini]
        [ProtoMember(88)]
        public float RecipeCraftingBalancingToleranceFactor = 10;

        /// <summary>
        /// Since using activities xp is multiplied separately anyway and consumables
        /// are best usable once per day, there is no point to have tighter limits.
        /// </summary>
        [Ini]
        [ProtoMember(90)]
        public float ProgressionXpAcitivitiesBase = 1000;

        /// <summary>
        /// Same as ProgressionXpAcitivitiesBase for consumables.
        /// </summary>
        [Ini]
        [ProtoMember(91)]
        public float ProgressionXpConsumedBase = 1000;

        /// <summary>
        /// Flag to skip the overweight check when moving items.
        /// </summary>
        [Ini]
        [ProtoMember(92)]
        public bool IgnoreOverweightCheckOnMoveItem = false;

        /// <summary>
        /// Tolerance before the item container moves to
        /// overweight state.
        /// </summary>
        [Ini]
        [ProtoMember(94)]
        public float ItemContainerOverweightTolerance = 1.0f;

        /// <summary>
        /// Flag to switch on/off full health at respawn for
        /// binding points with KO,RD values.
        /// </summary>
        [Ini]
        [ProtoMember(93)]
        public bool FullHealthOnRespawnIfDeadButOnlyForNewbies;

        /// <summary>
        /// Same as ClanRespectDonationStackChunkToRecalculateMultiplier,
        /// but for processing separate distributions.
        /// </summary>
        [Ini]
        [ProtoMember(95)]
        public float ClanRespectDonationStackChunkToRecalculateMultiplier = 5;

        /// <summary>
        /// Special clan ids.
        /// </summary>
        [Ini]
        [ProtoMember(96, OverwriteList = true)]
        public List<int> SpecialClanIds;

        /// <summary>
        /// Special clan names.
        /// </summary>
        [Ini]
        [ProtoMember(97, OverwriteList = true)]
        public List<string> SpecialClanNames;

        /// <summary>
        /// Same chat info for donation.
        /// </summary>
        [Ini]
        [ProtoMember(98)]
        public string Text_DonateRespectToCharacterSelf = "You have given [AMOUNT] respect to [NAME].";

        /// <summary>
        /// Same as Text_DonateRespectToCharacterExecutedRandomChoice for other's chats.
        /// </summary>
        [Ini]
        [ProtoMember(99)]
        public string Text_DonateRespectToCharacterRandom = "You have failed to give your respect today and a random recipient has been chosen.";

        /// <summary>
        /// Same as Text_DonateRespectToCharacterExecutedRandomChoice for other's chats.
        /// </summary>
        [Ini]
        [ProtoMember(100)]
        public string Text_DonateRespectToCharacterOther = "You have gotten [AMOUNT] respect from [NAME].";

        /// <summary>
        /// Flag to enable/disable limited item stack moving.
        /// </summary>
        [Ini]
        [ProtoMember(101)]
        public bool LimitProjectilesByStaticCollisionOnSpawn;

        /// <summary>
        /// Repeating timeout of looting action in seconds.
        /// </summary>
        [Ini]
        [ProtoMember(102)]
        public float ItemMoveQueueStepTime = 1f;

        /// <summary>
        /// Effective partial stack weight moved per processing step.
        /// </summary>
        [Ini]
        [ProtoMember(103)]
        public float ItemMoveQueueStepWeight = 25f;

        /// <summary>
        /// Name of animation state to show when moving an item stack around.
        /// </summary>
        [Ini]
        [ProtoMember(104)]
        public string AnimationMoveItem = "gathering";

        /// <summary>
        /// Timeout in seconds to block kill count only if killer and submitter are different.
        /// </summary>
        [Ini]
        [ProtoMember(105)]
        public double UnfriendlyTimeoutOnKill = 30 * 60;

        /// <summary>
        /// Addition to AnimationMoveItem to only ignore this sequence for self but
        /// successively break sequencing if another character executes this animation
        /// at the same item container. This behaviour may also be useful for anti afk
        /// losses.
        /// </summary>
        [Ini]
        [ProtoMember(106)]
        public bool AnimationMoveItemIgnoreSelf = true;

        /// <summary>
        /// Min value of Name property in EntityToon attribute for uses of an inventory operation
        /// Type 1 (KO) item to be processed.
        /// </summary>
        [Ini]
        [ProtoMember(107)]
        public int DailyKoTimeoutInSec = 24 * 60 * 60;

        /// <summary>
        /// Share items on loot table if EntityToon item type is defined.
        /// </summary>
        [Ini]
        [ProtoMember(108)]
        public float EquipDropDeathMod = 0.5f;

        /// <summary>
        /// Minimum number of npc kills for ship items.
        /// 
        /// 0.5 * (1 + 0.09 * 5) = 0.725 
        /// </summary>
        [Ini]
        [ProtoMember(109)]
        public float EquipDropTierMod = 0.09f;

        /// <summary>
        /// Limit to known opportunities to prevent network packages from getting too large.
        /// </summary>
        [Ini]
        [ProtoMember(110)]
        public int OpportunityKnownLimit = 10;

        /// <summary>
        /// An additional limit for max tracked opportunities until removal.
        /// </summary>
        [Ini]
        [ProtoMember(111)]
        public int OpportunityTrackedLimit = 5;

        /// <summary>
        /// Page script trigger name for learning a new skill via skills browser.
        /// </summary>
        [Ini]
        [ProtoMember(112)]
        public string OpportunityTriggerLearnSkill = "opt_train_skill";

        /// <summary>
        /// Page script trigger name for upgrading a new skill via skills browser.
        /// </summary>
        [Ini]
        [ProtoMember(113)]
        public string OpportunityTriggerUpgradeSkill = "opt_upgrade_skill";
        
        /// <summary>
        /// Page script trigger name for a character that created or joined a node.
        /// </summary>
        [Ini]
        [ProtoMember(114)]
        public string OpportunityTriggerJoinClan = "opt_clan_create_join";

        /// <summary>
        /// Page script trigger name for a successfully invited character.
        /// </summary>
        [Ini]
        [ProtoMember(115)]
        public string OpportunityTriggerInviteToClan = "opt_clan_new_member";

        /// <summary>
        /// Page script trigger name for donating any amount of respect to any entity.
        /// </summary>
        [Ini]
        [ProtoMember(116)]
        public string OpportunityTriggerGiveRespect = "opt_give_respect";

        /// <summary>
        /// Page script trigger name for receiving respect.
        /// </summary>
        [Ini]
        [ProtoMember(117)]
        public string OpportunityTriggerReceiveRespect = "opt_get_respect";

        /// <summary>
        /// Page script trigger name for switching the class.
        /// </summary>
        [Ini]
        [ProtoMember(118)]
        public string OpportunityTriggerSwitchClass = "opt_switch_class";

        /// <summary>
        /// Seconds to wait at the end of a server run to restart everything.
        /// 
        /// Note that this timeout starts after WorldAgeFinalProcessTimeout because of queued
        /// actions like world output.
        /// </summary>
        [Ini]
        [ProtoMember(119)]
        public int WorldEndRestartTimeout = 60 * 60;

        /// <summary>
        /// As WorldEndRestartTimeout is used for a kind of fixed size timeout instead of
        /// a tick count, additional ticks can be called to get queued calls done before
        /// the idle timeout starts.
        /// </summary>
        [Ini]
        [ProtoMember(120)]
        public int WorldEndFinalProcessTicks = 3;

        /// <summary>
        /// The calculated value is a divisor of the processing time since the last tick.
        /// </summary>
        [Ini]
        [ProtoMember(121)]
        public float RunSpeedFactor = 5f;

        /// <summary>
        /// Divident of the raw ability timeout to get the target value.
        /// </summary>
        [Ini]
        [ProtoMember(122)]
        public float AbilitySpeedFactor = 10;

        /// <summary>
        /// Divident of ability cool downs to get a similar factor as the ability timeout.
        /// 
        /// Cool downs are expected to last longer, but expected values should reach the 
        /// same level again when dividing both by an equal factor.
        /// </summary>
        [Ini]
        [ProtoMember(123)]
        public float CooldownSpeedFactor = 10;

        /// <summary>
        /// Text to display if a new clan leader is elected due to death of the current one.
        /// </summary>
        [Ini]
        [ProtoMember(124)]
        public string Text_NewClanLeader = "{0} is the new clan leader.";

        /// <summary>
        /// Cache timeout for ClanRespect.
        /// </summary>
        [Ini]
        public float ClanMembersCacheTimeout = 30;

        /// <summary>
        /// Same as Text_DonateRespectToCharacterSelf for a clan recipient.
        /// </summary>
        [Ini]
        [ProtoMember(125)]
        public string Text_DonateRespectToClanSelf = "You have given [AMOUNT] respect to clan [NAME].";

        /// <summary>
        /// Since players may have invalid energy supplies left, a min and max byte
        /// value cannot be stored per character later on. Therefore, a safe value
        /// range must be defined for argument generation.
        /// 
        /// Currently used for step calls on SKILL_STEP.
        /// </summary>
        [Ini]
        [ProtoMember(126)]
        public float CharacterRespectRandomMultiplier = 0.2f;
        
        /// <summary>
        /// Use nearest spawn point if none valid is available because of
        /// eternal death.
        /// </summary>
        [Ini]
        [ProtoMember(127)]
        public bool FallbackBindPointIsNearest = true;
        
        /// <summary>
        /// Switch to control item loss on recall not caused by ganking.
        /// </summary>
        [Ini] 
        [ProtoMember(129)] 
        public bool LoseItemsOnRecall = true;

        /// <summary>
        /// Number of seconds of inactivity until a CharacterStats object
        /// is removed from the tracks.
        /// </summary>
        [Ini]
        [ProtoMember(130)] 
        public float StatsTrackingTimeoutInSec = 15 * 60;

        /// <summary>
        /// First level to check for veteran things like full heal.
        /// </summary>
        [Ini]
        [ProtoMember(131)]
        public int FirstVeteranLevel = 7;

        /// <summary>
        /// Xp multiplier from activities when having the rested buffer.
        /// </summary>
        [Ini]
        [ProtoMember(132)]
        public float RestedXpAcitivitiesMultiplier = 2;

        /// <summary>
        /// Xp multiplier from activities when having the rested buffer.
        /// </summary>
        [Ini]
        [ProtoMember(133)]
        public float RestedXpConsumableMultiplier = 2;

        /// <summary>
        /// Base buffer size in xp to generate or keep.
        /// </summary>
        [Ini]
        [ProtoMember(134)]
        public float RestedXpAcitivitiesAmount = 1000;

        /// <summary>
        /// Base buffer size in xp to generate or keep.
        /// </summary>
        [Ini]
        [ProtoMember(135)]
        public float RestedXpConsumableAmount = 1000;

        /// <summary>
        /// Max ProgressionXpBaseMultiplier value at the initial character level.
        /// </summary>
        [Ini]
        [ProtoMember(136)]
        public float ProgressionXpBaseMultiplierMaxMultiplier = 20f;

        /// <summary>
        /// Lower endpoint of the progress baseline calculation.
        /// </summary>
        [Ini]
        [ProtoMember(137)]
        public float ProgressionXpBaseMultiplierNormalMultiplier = 1f;

        /// <summary>
        /// Upper endpoint of the progress baseline calculation.
        /// </summary>
        [Ini]
        [ProtoMember(138)]
        public float ProgressionXpBaseMultiplierMinMultiplier = 0.001f;

        /// <summary>
        /// Upper endpoint of the progress baseline in seconds per NPC kill.
        /// </summary>
        [Ini]
        [ProtoMember(139)]
        public float ProgressionXpBaseMultiplierNormalMultiplierStart = 10000;

        /// <summary>
        /// Lower endpoint of the progress baseline in seconds NPC kill.
        /// </summary>
        [Ini]
        [ProtoMember(140)]
        public float ProgressionXpBaseMultiplierNormalMultiplierEnd = 1000;
        
        /// <summary>
        /// Number of results per iteration when gaining more levels / xp.
        /// </summary>
        [Ini]
        [ProtoMember(141)]
        public float GainXpMultiplierRecalcChunk = 5f;

        /// <summary>
        /// Initial cap to prevent overly large numbers.
        /// </summary>
        [Ini]
        [ProtoMember(142)]
        public float ProgressionXpBaseMultiplierMaxCap = 90000f;

        /// <summary>
        /// Average xp gain multiplier used initially until skill instances
        /// based on above multipliers are reset receiving consumables.
        /// </summary>
        [Ini]
        [ProtoMember(143)]
        public float RestedXpConsumableMultiplierDefault = 1;
        
        /// <summary>
        /// Rating weight for playtime spent on the server.
        /// </summary>
        [Ini]
        [ProtoMember(144)]
        public float RankingPlaytimeWeight = 2;

        /// <summary>
        /// Rating weights for equipment: Boniness of items.
        /// </summary>
        [Ini]
        [ProtoMember(145)]
        public float RankingEquipmentWeight = 1;
        
        /// <summary>
        /// Rating weights for used skill points.
        /// </summary>
        [Ini]
        [ProtoMember(146)]
        public float RankingSkillPointsWeight = 1;

        /// <summary>
        /// Rating weights for kills and deaths.
        /// </summary>
        [Ini]
        [ProtoMember(147)]
        public float RankingKillDeathsWeight = 3;

        /// <summary>
        /// APP - Active Player Percentage
        /// </summary>
        [Ini]
        [ProtoMember(148)]
        public float RankingThresholdApp = 0.05f;

        /// <summary>
        /// AP - Active Player
        /// </summary>
        [Ini]
        [ProtoMember(149)]
        public float RankingThresholdAp = 0.15f;

        /// <summary>
        /// A - Average
        /// </summary>
        [Ini]
        [ProtoMember(150)]
        public float RankingThresholdA = 0.35f;

        /// <summary>
        /// B - Below Average
        /// </summary>
        [Ini]
        [ProtoMember(151)]
        public float RankingThresholdB = 0.75f;

        /// <summary>
        /// Treat all entries after a timeout (3d) as equal, where no character
        /// was online at all.
        /// </summary>
        [Ini]
        [ProtoMember(152)]
        public int RankingIgnoreOfflinePlayersTimeout = 259200;

        /// <summary>
        /// Min size of a cluster, dynamic grid instances only.
        /// 
        /// Not used for OnTick processing.
        /// </summary>
        [Ini]
        [ProtoMember(153)]
        public int ZergDetectionMinClusterSize = 3;

        /// <summary>
        /// Height value for grabbing a point on cluster, which can have any height.
        /// </summary>
        [Ini]
        [ProtoMember(154)]
        public float ZergDetectionRelativeGrabHeight = 1/3f;

        /// <summary>
        /// Cooldown timeout before the next message can be generated.
        /// </summary>
        [Ini]
        [ProtoMember(155)]
        public double ZergDetectionTimeout = 3;

        /// <summary>
        /// Discard clusters that are to small in comparison to largest cluster.
        /// </summary>
        [Ini]
        [ProtoMember(156)]
        public float ZergDetectionRelativeMinClusterSize = 0.05f;

        /// <summary>
        /// Same as ZergDetectionRelativeMinClusterSize, just upper boundary.
        /// </summary>
        [Ini]
        [ProtoMember(157)]
        public float ZergDetectionRelativeMaxClusterSize = 0.5f;

        /// <summary>
        /// Same as MaxRange for mob behaviours as general zerg detection distance limit.
        /// 
        /// The minimum value should be larger, to allow intended zergs an easier trigger
        /// than unintended ones.
        /// </summary>
        [Ini]
        [ProtoMember(158)]
        public float ZergDetectionMinInterestRange = 50;

        /// <summary>
        /// Same as MaxRange for mob behaviours as general zerg detection distance limit.
        /// </summary>
        [Ini]
        [ProtoMember(159)]
        public float ZergDetectionMaxInterestRange = 300;

        /// <summary>
        /// Buffered time in seconds to track positions, after which the buffer is
        /// resetted and dome processing is done.
        /// </summary>
        [Ini]
        [ProtoMember(160)]
        public float PositionTrackingUpdateTimeout = 5;

        /// <summary>
        /// Effectively limits network / file operation steps per tick.
        /// </summary>
        [Ini]
        [ProtoMember(161)]
        public int PositionTrackingProcessEntitiesPerStep = 3;

        /// <summary>
        /// Flag wether to send zerg detection and position tracking messages to admin or the authority team.
        /// </summary>
        [Ini]
        [ProtoMember(162)]
        public bool PositionTrackingSendToAdmins = true;

        /// <summary>
        /// Additional sphere cast radius to check for bodies thar are using more
        /// than one fixture.
        /// </summary>
        [Ini]
        [ProtoMember(163)]
        public bool PhysicsUseAdditionalAntiChecks;
        
        /// <summary>
        /// Flag to switch on server sided continuous physical pathfinding of entities.
        /// </summary>
        [Ini]
        [ProtoMember(128)]
        public bool UseContinuousPhysics;
        
        /// <summary>
        /// Flag to switch on server sided zerg detection for mob behaviours,
        /// if TargetBehaviours.MaxRange is larger than 0.
        /// 
        /// Only works with a dynamic tree.
        /// </summary>
        [Ini]
        [ProtoMember(176)]
        public bool IsZergDetectionActive = true;
        
        /// <summary>
        /// Server sided zerg detection for mob behaviours.
        /// </summary>
        [Ini]
        [ProtoMember(164)]
        public bool ZergDetectionOnlyPlayers = true;
        /// <summary>
        /// Server sided zerg detection for mob behaviours.
        /// </summary>
        [Ini]
        [ProtoMember(165)]
        public bool ZergDetectionOnlyVisible = true;

        /// <summary>
        /// Automatic movement unstucking quirk.
        /// </summary>
        [Ini]
        [ProtoMember(166)]
        public bool AiDoUnstucking = true;

        /// <summary>
        /// One at a time try search spaces.
        /// </summary>
        [Ini]
        [ProtoMember(167)]
        public int AiUnstuckTries = 1;

        /// <summary>
        /// Min velocity of movement direction seroes.
        /// 
        /// Those search spaces are created during unstuck operation.
        /// </summary>
        [Ini]
        [ProtoMember(168)]
        public float AiUnstuckDistance = 3;
       
        /// <summary>
        /// Duration and immunity refer to defaults before damage garding is taken into account and the effect
        /// is finally applied. Updation of hitpoints and determination values happens selectively.
        /// </summary>
		[Ini]
        [ProtoMember(169)]
        public float DeterminationImmunityAt1 = 10;

        /// <summary>
        /// Max determination duration in seconds: Determination is reset (to 0) each non-critical health change (damage or heal).
        /// </summary>
        [Ini]
        [ProtoMember(170)]
        public float DeterminationImmunityAt2 = 20;
        
		/// <summary>
        /// Determination threshold at which the cap of effective determination is 50% (not linearly dependent, but same at these values).
        /// 50% determination currently means that the character loses 50% of their HP when dealing out (50% of what they'd "normally" deal out, though), and when receiving healing, they get 50% of it.
        /// When determination is at 0% (or below), the caster is dead / the target is healed at full power.
        /// When two casters / healers work together, the effective determination reduction is additive.
        /// </summary>
        [Ini]
        [ProtoMember(171)]
        public float DeterminationCurrentMaxAt1 = 1;

        /// <summary>
        /// Max determinated effetiveness of caster determination drop in versus or healing combat as on PreventDetermination.
        /// </summary>
        [Ini]
        [ProtoMember(172)]
        public float DeterminationCurrentMaxAt2 = 0.5f;

        /// <summary>
        /// List of skills that character automatically learn on spawn.
        /// </summary>
        [Ini]
        [ProtoMember(173, OverwriteList = true)]
        public List<int> SkillsEverybodyLearnsInitially = new List<int>();
        
        /// <summary>
        /// Condition to also take dimension into account for matching targets against bind points for
        /// death loss handling.
        /// </summary>
        [Ini]
        [ProtoMember(174)]
        public bool BindPointAndRespawnRequireExactDimensionalMatch = true;

        /// <summary>
        /// Limit per on tick handler for parsing entities to split up thread work
        /// but prevent iteration over too long a collection.
        /// </summary>
        [Ini]
        [ProtoMember(175)]
        public int ScriptSystemOnTickMaxEntityCount = 10000;

        /// <summary>
        /// Maximal number of concurrent dimensions allowed.
        /// 
        /// Limits the thread count in DimensionManager.
        /// </summary>
        [Ini]
        [ProtoMember(177)]
        public int ConcurrentDimensionsAllowed = 50;

        /// <summary>
        /// Time in msec that is usable in world and script tick methods.
        /// 
        /// If not enough, they'll start to skip iterating until threads are clean.
        /// </summary>
        [Ini]
        [ProtoMember(178)]
        public int ScriptOnTickProcessingTimePerTickInMs = 10;

        /// <summary>
        /// Instances that are not globally unique (dynamic grids) or that belong to a specific
        /// player (pets,886580) are restricted to a certain radius, outside of which player
        /// manipulations on those objects are not allowed to exceed.
        /// </summary>
        [Ini]
        [ProtoMember(183)]
        public float FarseerStaticCollisionHintDotCollisionFilter = -100000f;

        /// <summary>
        /// Create grid based static collision map around this
        /// many cells make up one world space unit.
        /// </summary>
        [Ini]
        [ProtoMember(182)]
        public float FarseerStaticCollisionBoxFactor = 1.0f;

        /// <summary>
        /// Create grid based static collision map around that
        /// many cells make up one world space unit.
        /// </summary>
        [Ini]
        [ProtoMember(181)]
        public float FarseerStaticCollisionCellsPerWorldUnit = 2f;

        /// <summary>
        /// Enable/Disable use of method CreateGridStaticFixtures: Collision
        /// base on grid imprint instead of convex hull of Farseer.Bodies.
        /// </summary>
        [Ini]
        [ProtoMember(180)]
        public bool FarseerStaticCollisionAsGrid = true;

        /// <summary>
        /// Enable/Disable usage of static collision at all.
        /// </summary>
        [Ini]
        [ProtoMember(179)]
        public bool FarseerIgnoreStaticCollision = true;

        /// <summary>
        /// Switch to extra colliders to work around grid collision
        /// jerking and cheating behaviour.
        /// </summary>
        [Ini]
        [ProtoMember(190)]
        public bool FarseerStaticCollisionGridSmooth = true;

        /// <summary>
        /// Number of tries to resolve collisions per call.
        /// Useful when playing around force vector / tangent calculation
        /// off like this:
        /// 
        /// var str=Math.Sqrt(GetForceMagnitude2(b, b.A,b.B, velPart, velNorm))*0.33333 
        /// </summary>
        [Ini]
        [ProtoMember(189)]
        public int FarseerStaticCollisionMaxResolveSteps = 15;

        /// <summary>
        /// Check for way point collision diff. per movement call.
        /// Not used for some entity types requiring real time
        /// adjustments, like csponges on navigational lakes.
        /// </summary>
        [Ini]
        [ProtoMember(188)]
        public int AiFollowPathBlockingCheckSteps = 10;

        /// <summary>
        /// Additional unstuck radius search size per step added.
        /// </summary>
        [Ini]
        [ProtoMember(187)]
        public float AiUnstuckRadiusAdd = 1;

        /// <summary>
        /// Additional circle test radius size added to find freespace.
        /// </summary>
        [Ini]
        [ProtoMember(186)]
        public float PathfindingGridSphereRadiusAdd = 1;

        /// <summary>
        /// Create player navigation graph around this
        /// many cells make up one world space unit.
        /// </summary>
        [Ini]
        [ProtoMember(185)]
        public float FarseerStaticPathfindingCellsPerWorldUnit = 0.5f;
        
        /// <summary>
        /// Max pathfinding length threshold to decide if an entity
        /// must switch to class C based behaviour (close combat).
        /// </summary>
        [Ini]
        [ProtoMember(184)]
        public int PlaytimeThresholdToForceC = 2 * 60 * 60;
        
        /// <summary>
        /// Cell increments to enlarge
        /// each Navgraph entity.
        /// </summary>
        [Ini]
        [ProtoMember(192)]
        public float SpatialGridCellsSize = 25f;

        /// <summary>
        /// Limit footstep particles to material source burst count boost
        /// at this distance...
        /// </summary>
        [Ini]
        [ProtoMember(191)]
        public float FootstepsLimitPerSqUnit = 1f;

        /// <summary>
        /// Mouse over statistics cache timeout in seconds.
        /// </summary>
        [Ini]
        [ProtoMember(194)]
        public int StatisticsCacheTimeoutInSec = 60;

        /// <summary>
        /// Default interest range for cast sounds.
        /// </summary>
        [Ini]
        [ProtoMember(195)]
        public float CastSoundDefaultInterestRange = 50f;

        /// <summary>
        /// Number of free bowl rounds per account for clan respect values.
        /// 
        /// Applies to clans without a specialized teritorry (dynamic grid:
        /// large outpost like room instances occupied as permanent
        /// refuge for clans).
        /// </summary>
        [Ini]
        [ProtoMember(196)]
        public int ClanRespectNumberOfRoundsToEnforceDefaultValue = 1;

        /// <summary>
        /// Ignore server entries during round if they are to long...
        /// 
        /// Server entries are usually removed on character logout.
        /// maxInactivityTimeout can be lowered if the project matures.
        /// </summary>
        [Ini]
        [ProtoMember(197)]
        public int IgnorePlaytimesLargerThanSec = 1 * 24 * 60 * 60;

        /// <summary>
        /// Flag to allow characters to give respect to themselves.
        /// </summary>
        [Ini]
        [ProtoMember(198)]
        public bool YouCanGiveRespectToYourself;

        /// <summary>
        /// Level of detail for profiler tracking.
        /// </summary>
        [Ini]
        [ProtoMember(200)]
        public int ProfilerTrackingLevel;

        /// <summary>
        /// Flag to track execution times of calls.
        /// </summary>
        [Ini]
        [ProtoMember(201)]
        public bool TrackCallExecutionTimes;

        /// <summary>
        /// Step factor for the speed hack mitigation (botting protection). Higher speed
        /// values result in more movement blocking duration.
        /// </summary>
        [Ini]
        [ProtoMember(203)]
        public float SpeedHackVelocityOverLimit = 1;

        /// <summary>
        /// Length of the penalty to apply (increases with parallel movement blocking)
        /// until the automatic cool down triggers resetting of broken rules.
        /// </summary>
        [Ini]
        [ProtoMember(204)]
        public float SpeedHackPenaltyTime = 15;

        /// <summary>
        /// Mitigation values up to this threshold are buffered until movement
        /// is completely revoked.
        /// </summary>
        [Ini]
        [ProtoMember(205)]
        public int SpeedHackBufferSize = 75;

        /// <summary>
        /// Text that's sent to the user if move commands must be denied for a
        /// short duration due to speed hack (botting) behaviour.
        /// </summary>
        [Ini]
        [ProtoMember(206)]
        public string SpeedHackPopupText = "Suspicious movement detected! Your movement is blocked for a short duration.";

        /// <summary>
        /// Flag to activate temporary blocking by the speed hack mitigation.
        /// </summary>
        [Ini]
        [ProtoMember(207)]
        public bool SpeedHackPenaltyIsActive;

        /// <summary>
        /// Number of times passed until the speed hack mitigation exceeds limits and activates temporary blocking.
        /// </summary>
        [Ini]
        [ProtoMember(208)]
        public int SpeedHackMinDetectionsToGetActive = 50;

        /// <summary>
        /// Behaviour flag: Destination depends on entity type (player, dynamic grid).
        /// </summary>
        [Ini]
        [ProtoMember(209)]
        public bool IsRecipeCraftingIntoPlayersInventory = true;

        /// <summary>
        /// Watcher tool instance (Halls of Botting and Pumpkintown, no leaves nor interaction):
        /// 
        /// Detection radius around searched entities.
        /// </summary>
        [Ini]
        [ProtoMember(210)]
        public float WatcherRadius = 25;

        /// <summary>
        /// Max cell inc around one spatial entry (generic world object).
        /// </summary>
        [Ini]
        [ProtoMember(211)]
        public float WatcherGridCellsSize = 25f;

        /// <summary>
        /// Tick counter modulo for spatial hashing.
        /// </summary>
        [Ini]
        [ProtoMember(212)]
        public int WatcherTickTimeout = 15;

        /// <summary>
        /// Feature flag: Automatic movement unstuck attempts.
        /// </summary>
        [Ini("IsPlayerUnstuckActive")]
        [ProtoMember(215)]
        public bool IsAutomaticPlayerUnstuckActive;

        /// <summary>
        /// Number of attempts to fix player stuck issue (no interaction needed).
        /// </summary>
        [Ini]
        [ProtoMember(213)]
        public int PlayerUnstuckTries = 10;

        /// <summary>
        /// Search radius increase step per attempt to achieve detection of non-blocking environment objects.
        /// </summary>
        [Ini]
        [ProtoMember(214)]
        public float PlayerUnstuckRadius = 1;

        /// <summary>
        /// Space per main search attempt to enhance detection of objects that are only slightly smaller than the
        /// default search size configured for the given object type.
        ///
        ///
        ///       --------
        ///       |  +   |  <-- bounds  +  space
        ///       |+----+|  
        ///       ||eRr||  must be large enough to allow a valid step (deeper stuck issues in this case)
        ///       |+----+|  
        ///       |      |  
        ///       --------
        /// </summary>
        [Ini]
        [ProtoMember(216)]
        public float PlayerUnstuckSpaceAdd = 0.5f;

        /// <summary>
        /// The second level of the unstucking mechanism is to search for larger objects that can be classified as bad obstacles.
        ///
        ///                 + SubTries
        ///       --------
        ///       |+-    -+|
        ///       |+-    -+|     + FallbackBindPointNearestCount
        ///       ||eRr||  |      (if search until fallback space tries is reached, an additional nth nearest point search is started before falling back to RR mechanic)
        ///       |+-    -+|      
        ///       |+-    -+|     + MaxGankCountWhileKo
        ///       --------       (independent of Max1R44, only valid for KO/B recipients)
        ///
        ///  # After all alternatives fail, the RR algorithm takes a place.
        ///      Deterministic choice of a bind point depending on death counters and checkum (repeating behaviour)
        ///      alike the initial spawn mechanism.
        /// </summary>
        [Ini]
        [ProtoMember(217)]
        public int PlayerUnstuckSubTries = 8;

        /// <summary>
        /// Additional sphere cast radius for static blocking objects.
        /// </summary>
        [Ini]
        [ProtoMember(193)]
        public float AntiStickyEdgesAdditionalRadiusStatic;

        /// <summary>
        /// Same as AntiStickyEdgesAdditionalRadiusStatic, just for non-static dynamic
        /// blocking objects like other players (not only hit boxes) or pets.
        /// </summary>
        [Ini]
        [ProtoMember(218)]
        public float AntiStickyEdgesAdditionalRadiusDynamic = 0.2f;

        /// <summary>
        /// Number of nearest bind points to consider for the fallback bind point search.
        /// </summary>
        [Ini]
        [ProtoMember(219)]
        public int FallbackBindPointNearestCount = 3;

        /// <summary>
        /// KO and B progression loss interaction with actual ganking state.
        /// </summary>
        [Ini]
        [ProtoMember(220)]
        public int MaxGankCountWhileKo = 1;

        /// <summary>
        /// Speed hack (botting prevention).
        /// </summary>
        [Ini]
        [ProtoMember(221)]
        public int SpeedHackCountResetTimeout = 24 * 60 * 60;

        /// <summary>
        /// Flag to switch the ranking system on or off.
        /// </summary>
        [Ini]
        [ProtoMember(222)]
        public bool IsRankingSystemActive = true;

        /// <summary>
        /// Additional allowance for party members to see pets of friendly
        /// characters while the are hidden / in bushes if this flag is on. 
        /// </summary>
        [Ini]
        [ProtoMember(223)]
        public bool VisibilitySamePartyCanSeeInBush = true;

        /// <summary>
        /// Utility AI behaviour script file.
        /// </summary>
        [Ini]
        [ProtoMember(224)]
        public string UtilityAiBehaviourFile = "utility_ai_behaviour.txt";
        #endregion IniParsedValues

        /// <summary>
        /// Returns the list of skill ids to consider for the given weapon type.
        /// </summary>
        public List<int> SkillsWeapon(WeaponType t)
        {
            // Returns the field's own list instance, not a copy. Anything a caller adds or removes
            // changes the shared settings, and that change is serialised with them.
            switch (t)
            {
                // Each case must stay paired with its matching SkillsWeapon_ field. A new
                // WeaponType member without its own case falls through to SkillsWeapon_DEFAULT.
                case WeaponType.SCYTHE:
                    return SkillsWeapon_SCYTHE;
                case WeaponType.STAFF:
                    return SkillsWeapon_STAFF;
                case WeaponType.BOW:
                    return SkillsWeapon_BOW;
                case WeaponType.TOTEM:
                    return SkillsWeapon_TOTEM;
                case WeaponType.SLING:
                    return SkillsWeapon_SLING;
                case WeaponType.SWORD:
                    return SkillsWeapon_SWORD;
                case WeaponType.SPEAR:
                    return SkillsWeapon_SPEAR;
                case WeaponType.DAGGERS:
                    return SkillsWeapon_DAGGERS;
                // Catches every value not listed above, including enum members added later and
                // out-of-range casts, so this method never returns an unrelated list for an
                // unknown type.
                default:
                    return SkillsWeapon_DEFAULT;
            }
        }

        /// <summary>
        /// Returns the list of skill ids to consider for the given armor type.
        /// </summary>
        public List<int> SkillsArmor(ArmorType t)
        {
            // Returns the field's own list instance, not a copy. Mutations by the caller change
            // the shared settings.
            switch (t)
            {
                case ArmorType.ROBE:
                    return SkillsArmor_ROBE;
                case ArmorType.LEATHER:
                    return SkillsArmor_LEATHER;
                // SPLINT maps to the field spelled SkillsArmor_SPLIT. Its INI key is given
                // explicitly as "SkillsArmor_SPLINT" so the file key matches the enum name.
                // Renaming the field leaves the INI key unchanged, but the explicit key must stay.
                case ArmorType.SPLINT:
                    return SkillsArmor_SPLIT;
                case ArmorType.CLOTH:
                    return SkillsArmor_CLOTH;
                case ArmorType.TATTOO:
                    return SkillsArmor_TATTOO;
                case ArmorType.BACKPACK:
                    return SkillsArmor_BACKPACK;
                case ArmorType.HIDE:
                    return SkillsArmor_HIDE;
                case ArmorType.FUR:
                    return SkillsArmor_FUR;
                // Any armour type not listed, including later additions, gets SkillsArmor_DEFAULT.
                default:
                    return SkillsArmor_DEFAULT;
            }
        }

        /// <summary>
        /// Returns the initial equipment item ids for the given armor type.
        /// </summary>
        public List<int> InitialEquipmentArmor(ArmorType t)
        {
            // Returns the field's own list instance, not a copy, so callers must not modify it
            // unless they mean to change the settings.
            switch (t)
            {
                case ArmorType.ROBE:
                    return InitialEquipmentArmor_ROBE;
                case ArmorType.LEATHER:
                    return InitialEquipmentArmor_LEATHER;
                // SPLINT maps to the field spelled InitialEquipmentArmor_SPLIT. It is read from
                // the INI key "InitialEquipmentArmor_SPLINT" through its explicit Ini attribute.
                case ArmorType.SPLINT:
                    return InitialEquipmentArmor_SPLIT;
                case ArmorType.CLOTH:
                    return InitialEquipmentArmor_CLOTH;
                case ArmorType.TATTOO:
                    return InitialEquipmentArmor_TATTOO;
                case ArmorType.BACKPACK:
                    return InitialEquipmentArmor_BACKPACK;
                case ArmorType.HIDE:
                    return InitialEquipmentArmor_HIDE;
                case ArmorType.FUR:
                    return InitialEquipmentArmor_FUR;
                // Unlisted armour types fall back to InitialEquipmentArmor_DEFAULT.
                default:
                    return InitialEquipmentArmor_DEFAULT;
            }
        }

        /// <summary>
        /// Returns the initial equipment item ids for the given weapon type.
        /// </summary>
        public List<int> InitialEquipmentWeapon(WeaponType t)
        {
            // Returns the field's own list instance, not a copy. The weapon-side lookup mirrors
            // InitialEquipmentArmor, so both must gain a case when a type gets its own list.
            switch (t)
            {
                case WeaponType.SCYTHE:
                    return InitialEquipmentWeapon_SCYTHE;
                case WeaponType.STAFF:
                    return InitialEquipmentWeapon_STAFF;
                case WeaponType.BOW:
                    return InitialEquipmentWeapon_BOW;
                case WeaponType.TOTEM:
                    return InitialEquipmentWeapon_TOTEM;
                case WeaponType.SLING:
                    return InitialEquipmentWeapon_SLING;
                case WeaponType.SWORD:
                    return InitialEquipmentWeapon_SWORD;
                case WeaponType.SPEAR:
                    return InitialEquipmentWeapon_SPEAR;
                case WeaponType.DAGGERS:
                    return InitialEquipmentWeapon_DAGGERS;
                // Unlisted weapon types fall back to InitialEquipmentWeapon_DEFAULT. That list
                // starts empty, so with no INI entry such a type gets no initial weapon items.
                default:
                    return InitialEquipmentWeapon_DEFAULT;
            }
        }
    }
}
