using ProtoBuf;

namespace SelleMex.Data
{
#if !BESTHTTP
    [ProtoContract]
#endif
	public class CharacterStatsChanges
	{
#if !BESTHTTP
        [ProtoMember(1)]
#endif
		public float HealthMax;

#if !BESTHTTP
        [ProtoMember(2)]
#endif
		public float EnergyMax;

#if !BESTHTTP
        [ProtoMember(3)]
#endif
		public float RunSpeedRel;

#if !BESTHTTP
        [ProtoMember(4)]
#endif
		public float Determination;

#if !BESTHTTP
        [ProtoMember(5)]
#endif
		public float PhysicalResistance;

#if !BESTHTTP
        [ProtoMember(6)]
#endif
		public float MentalResistance;

#if !BESTHTTP
        [ProtoMember(7)]
#endif
		public float CastSpeed;

#if !BESTHTTP
        [ProtoMember(8)]
#endif
		public float RefreshSpeed;

		public override string ToString()
		{
			return string.Format("CharacterStatsChanges[HealthMax={0} EnergyMax={1} RunSpeedRel={2} Determination={3} PhysicalResistance={4} MentalResistance={5} CastSpeed={6} RefreshSpeed={7}]", HealthMax, EnergyMax, RunSpeedRel, Determination, PhysicalResistance, MentalResistance, CastSpeed, RefreshSpeed);
		}
	}
}
