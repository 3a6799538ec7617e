/*
 * Component giving an entity a PositionHelper.SpatialObject; that field has no ProtoMember, so
 * serialization writes only the subtype tag and none of the spatial state.
 */
using Artemis.Attributes;
using ProtoBuf;
using SelleMex.Game.Helpers;
using Artemis;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACSpatialGridDynamic : ComponentSerializable
	{
		public override string ToString()
		{
			return "ACSpatialGridDynamic[]";
		}

		public PositionHelper.SpatialObject SpatialObject;
	}
