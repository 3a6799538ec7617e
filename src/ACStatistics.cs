/*
 * Component with two serialized callback strings, one for character and one for clan, under tags 3
 * and 4, which must stay fixed for stored data to read back.
 */
using Artemis.Attributes;
using ProtoBuf;
using SelleMex.Data;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACStatistics : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACStatistics[CallbackOnCharacter={0} CallbackOnClan={1}]", CallbackOnCharacter, CallbackOnClan);
		}

		[ProtoMember(3)]
		public string CallbackOnCharacter;

		[ProtoMember(4)]
		public string CallbackOnClan;
	}
