/*
 * Protobuf record of a named, typed trigger with a relative position, a convex hull of points and
 * an int parameter.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[ProtoContract]
	public class Trigger
	{
		[ProtoMember(1)]
		public string Name;
		[ProtoMember(2)]
		public string Type;
		[ProtoMember(3)]
		public Vec2 RelativePosition;
		/// <summary>
		/// Starts as an empty list so callers can add points without a null check; OverwriteList
		/// replaces it on deserialisation.
		/// </summary>
		[ProtoMember(4, OverwriteList = true)]
		public List<Vec2> ConvexHull = new List<Vec2>();
		[ProtoMember(5)]
		public int Parameter;
		public override string ToString()
		{
			return string.Format("[Trigger Name={0} Type={1} Parameter={2}]", Name, Type, Parameter);
		}
	}
}
