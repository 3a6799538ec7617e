/*
 * A protobuf-net collision shape: transformation, radius, hull points with a convexity flag and an
 * IsLow flag; tag 2 is unused.
 */
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[ProtoContract]
	public class CollisionInformation
	{   
		[ProtoMember(1)]
		public AssetTransformation Transformation;

		[ProtoMember(3)]
		public float CollisionRadius;

		[ProtoMember(4, OverwriteList = true)]
		public Vec2[] CollisionHull;

		[ProtoMember(5)]
		public bool IsLow;

		[ProtoMember(6)]
		public bool IsHullConvex;

        public CollisionInformation()
        {
        }
	}
}
