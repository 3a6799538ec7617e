/*
 * Holds the protobuf-net state of one body: identity, health and energy, position and movement,
 * gear, skills, progress, clan and party, lives, links to other entities and thirst times. Every
 * float property except MeshScale is backed by an int field and converts through FloatFixed with
 * the shared FIXED_FLOAT_BITS, so the wire carries ints. MeshScale instead stores a whole-percent
 * offset from 1. ToString reports only id, name, position, health, energy, look-at and clan.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[ProtoContract]
	public class Body
	{
        /// <summary>
        /// Passed to every FloatFixed call in this class; reads must use the same value as writes,
        /// so changing it changes how every int already serialized through these fields is
        /// interpreted.
        /// </summary>
        const int FIXED_FLOAT_BITS = 10;

		/// <summary>
		/// protobuf-net matches fields by these tag numbers, not by name or order; tags 7, 11, 14,
		/// 18 and 23 are unused here, and renumbering or reassigning a tag makes older payloads
		/// decode into the wrong field.
		/// </summary>
		[ProtoMember(1)]
		public int Id;

		[ProtoMember(2)]
		public string Name;

		[ProtoMember(3)]
		public bool IsDead;

        [ProtoMember(4)]
        public CappedValueInt Health;

        [ProtoMember(5)]
        public CappedValueInt Energy;

		[ProtoMember(6)]
		public Vec2 Position;

		[ProtoMember(8)]
		public Vec2 LookAt;

        [ProtoMember(9)]
        public Weapon Weapon;

        [ProtoMember(10)]
        public Armor Armor;

		/// <summary>
		/// Raw backing int for CurrentMaxSpeed; assigning it directly skips the FloatFixed
		/// conversion, so write through the property.
		/// </summary>
		[ProtoMember(12)]
		private int _CurrentMaxSpeed;

		[ProtoMember(13)]
		private int _Radius;

		[ProtoMember(15)]
		public SkillBelt SkillBelt;

        [ProtoMember(16)]
        public bool IsUnableToMove;

		[ProtoMember(17)]
		public Vec2 Velocity;

		[ProtoMember(19)]
		public int PositionChangeCounter;

        [ProtoMember(20)]
        public short LastRelativeTeleportTickMod;

		[ProtoMember(21)]
		public List<Sphere2> HitSpheres;

		[ProtoMember(22)]
		private int _HealthReg;

		[ProtoMember(24)]
		private int _EnergyReg;

        [ProtoMember(25)]
        public CappedValue DeterminationCurrent;

        /// <summary>
        /// OverwriteList makes deserializing into an existing Body replace this list instead of
        /// appending to it.
        /// </summary>
        [ProtoMember(26, OverwriteList = true)]
        public List<EffectType> Effects;

        [ProtoMember(27)]
        public string FullBodyOverrideAnimationState;

        [ProtoMember(28)]
        public int InventoryContainerId;

        [ProtoMember(29)]
        public int EquipmentContainerId;

        [ProtoMember(30)]
        public CharacterProgress Progress;

        [ProtoMember(31)]
        public int ClanId;

        [ProtoMember(32)]
        public bool IsHidden;

        [ProtoMember(33)]
        public int WeightCurrent;

        [ProtoMember(34)]
        public int WeightMax;

        [ProtoMember(35)]
        public EntityPositionInfo RespawnPointInfo;

		[ProtoMember(36)]
		private int _BaseMaxSpeed;

		/// <summary>
		/// Backing int for MeshScale, stored as percent above or below 1; the default 0 therefore
		/// reads as a scale of 1.
		/// </summary>
		[ProtoMember(37)]
		private int _MeshScale;

        [ProtoMember(38)]
        private int _PhysicalResistance;

        [ProtoMember(39)]
        private int _MentalResistance;

        [ProtoMember(40)]
        private int _CastSpeed;

        [ProtoMember(41)]
        private int _RefreshSpeed;

		[ProtoMember(42)]
		public bool IsFriendly;

		[ProtoMember(43)]
		public bool IsLookingForClan;

		[ProtoMember(44)]
		public bool HasLimitedLives;

		[ProtoMember(45)]
		public int LivesLeft;

		[ProtoMember(46)]
		public int LivesMax;

		[ProtoMember(47)]
		public BodyPrivate Private;

		[ProtoMember(48)]
		public string OtherAssetOverride;

		[ProtoMember(49)]
		public ACRank.RankType Rank;

		[ProtoMember(50)]
		public int SecondsUntilDeterminationImmunityEnds;

		/// <summary>
		/// Although public, this is the raw FloatFixed int behind Determination, as the next field
		/// is for DeterminationImmunityDuration; assign through the float properties.
		/// </summary>
		[ProtoMember(51)]
		public int _Determination;

		[ProtoMember(52)]
		public int _DeterminationImmunityDuration;

		[ProtoMember(53)]
		public bool IsCCImmunityActive;

		[ProtoMember(54)]
		public bool IsSpectator;

		[ProtoMember(55)]
		public bool IsNpc;

		[ProtoMember(56)]
		public string Pet;

		[ProtoMember(57)]
		public bool IsInSameParty;

		[ProtoMember(58)]
		public List<int> IncomingEntityIdLinks;

		[ProtoMember(59)]
		public List<int> OutgoingEntityIdLinks;

		[ProtoMember(60)]
		public List<string> IncomingEntityIdLinkAssets;

		[ProtoMember(61)]
		public List<string> OutgoingEntityIdLinkAssets;

        [ProtoMember(62)]
        public int ThirstStartGameTime;

        [ProtoMember(63)]
        public int ThirstUntilGameTime;

		// //////////////////////////////////////////////////////////////////////
		// Attributes
		// //////////////////////////////////////////////////////////////////////

		public float CurrentMaxSpeed
		{
			get { return FloatFixed.ToFloat(_CurrentMaxSpeed, FIXED_FLOAT_BITS); }
			set { _CurrentMaxSpeed = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
		}

		public float Radius
		{
			get { return FloatFixed.ToFloat(_Radius, FIXED_FLOAT_BITS); }
			set { _Radius = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
		}

		public float HealthReg
		{
			get { return FloatFixed.ToFloat(_HealthReg, FIXED_FLOAT_BITS); }
			set { _HealthReg = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
		}

		public float EnergyReg
		{
			get { return FloatFixed.ToFloat(_EnergyReg, FIXED_FLOAT_BITS); }
			set { _EnergyReg = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
		}

		public float BaseMaxSpeed
		{
			get { return FloatFixed.ToFloat(_BaseMaxSpeed, FIXED_FLOAT_BITS); }
			set { _BaseMaxSpeed = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
		}

		public float MeshScale
		{
			// Example: a stored 25 reads as 1 + 25/100 = 1.25, and -50 reads as 0.5.
			get { return 1f + _MeshScale / 100f; }
			// The int cast truncates toward zero, so only whole percents survive: setting 1.257
			// stores 25 and reads back 1.25.
			set { _MeshScale = (int)((value - 1f) * 100f); }
		}

		public float PhysicalResistance
		{
			get { return FloatFixed.ToFloat(_PhysicalResistance, FIXED_FLOAT_BITS); }
			set { _PhysicalResistance = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
		}

        public float MentalResistance
        {
			get { return FloatFixed.ToFloat(_MentalResistance, FIXED_FLOAT_BITS); }
			set { _MentalResistance = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
        }

        public float CastSpeed
        {
            get { return FloatFixed.ToFloat(_CastSpeed, FIXED_FLOAT_BITS); }
            set { _CastSpeed = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
        }

        public float RefreshSpeed
        {
			get { return FloatFixed.ToFloat(_RefreshSpeed, FIXED_FLOAT_BITS); }
			set { _RefreshSpeed = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
        }

        public float Determination
        {
            get { return FloatFixed.ToFloat(_Determination, FIXED_FLOAT_BITS); }
            set { _Determination = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
        }

        public float DeterminationImmunityDuration
        {
            get { return FloatFixed.ToFloat(_DeterminationImmunityDuration, FIXED_FLOAT_BITS); }
            set { _DeterminationImmunityDuration = FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
        }


		public override string ToString()
		{
			// Health and Energy are printed via ValueAbsolute, whose getter returns Value
			// unclamped, so out-of-range values show as stored.
			return string.Format("[Body Id={0} Name={1} Pos={2} Health={3} Energy={4} LookAt={5} Clanid={6}]", Id, Name, Position, Health.ValueAbsolute, Energy.ValueAbsolute, LookAt, ClanId);
		}
	}
}
