/*
 * Serializable component holding a clan donation building's round values: a callback name, the
 * donating clan, the last successful and current donation points, and a multiplier.
 */
using ProtoBuf;
using Artemis;
using Artemis.Attributes;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACRespectClanDonationBuilding : ComponentSerializable 
{
	[ProtoMember(1)]
	public string CallbackProcessingDonationRound;
	[ProtoMember(2)]
	public int DonatingClanId;
	[ProtoMember(3)]
	public float AmountLastSuccessfulDonation;
	[ProtoMember(4)]
	public float CurrentProcessingDonationPoints;
	[ProtoMember(5)]
	public float DonationMultiplier;

    public override string ToString()
    {
        return string.Format("ACRespectClanDonationBuilding[]");
    }
}
