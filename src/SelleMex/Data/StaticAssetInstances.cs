/*
 * Lists the transformations at which one asset is placed, together with collision information for
 * it.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class StaticAssetInstances
	{
		[ProtoMember(1)]
		public string Asset;

		[ProtoMember(2, OverwriteList = true)]
		public List<AssetTransformation> Transformations = new List<AssetTransformation>();

		[ProtoMember(7)]
		public CollisionInformation CollisionInformation;
	}
}
