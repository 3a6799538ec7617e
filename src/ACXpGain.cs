/*
 * Component of serialized experience and statistics settings: XP factors per damage and per heal,
 * flat XP per last hit, a take-over amount and radius, per-last-hit character and clan stat
 * amounts each paired with a key string, and an OpportunitySolved string. ToString shows only the
 * first three.
 */
using Artemis.Attributes;
using ProtoBuf;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACXpGain : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACXpGain[XpPerDamageFactor={0} XpPerHealFactor={1} XpPerLastHit={2}]", this.XpPerDamageFactor, this.XpPerHealFactor, this.XpPerLastHit);
		}

		[ProtoMember(1)]
		public float XpPerDamageFactor;

		[ProtoMember(2)]
		public float XpPerHealFactor;

		[ProtoMember(3)]
		public float XpPerLastHit;

		[ProtoMember(4)]
		public float XpForTakeOver;

		[ProtoMember(5)]
		public float XpForTakeOverRadius;

		[ProtoMember(6)]
		public float CharacterStatsPerLastHit;

		[ProtoMember(7)]
		public string CharacterStatsPerLastHitKey;

		[ProtoMember(8)]
		public float ClanStatsPerLastHit;

		[ProtoMember(9)]
		public string ClanStatsPerLastHitKey;

		[ProtoMember(10)]
		public string OpportunitySolved;
	}
