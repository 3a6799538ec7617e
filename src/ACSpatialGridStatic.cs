/*
 * Counterpart of ACSpatialGridDynamic under tag 118: it holds an unserialized
 * PositionHelper.SpatialObject, so only its presence is stored.
 */
using Artemis.Attributes;
using ProtoBuf;
using SelleMex.Game.Helpers;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACSpatialGridStatic : ComponentSerializable
	{
		public override string ToString()
		{
			return "ACSpatialGridStatic[]";
		}

		public PositionHelper.SpatialObject SpatialObject;
	}
