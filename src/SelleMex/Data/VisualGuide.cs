/*
 * Protobuf struct tied to an entity id that carries a string id, a position, a type, a time and a
 * number; ToString lists all six fields.
 */
using ProtoBuf;
using System;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[ProtoContract]
	public struct VisualGuide
	{
		[ProtoMember(1)]
		public string Id;
		[ProtoMember(2)]
		public int EntityId;
		[ProtoMember(3)]
		public Vec2 Position;
		[ProtoMember(4)]
		public string Type;
		[ProtoMember(5)]
		public float Time;
		[ProtoMember(6)]
		public float Number;

		public override string ToString()
		{
			return string.Format("[Guide Id={0} EntityId={1} Position={2} Time={3} Number={4} Type={5}]", Id, EntityId, Position, Time, Number, Type);
		}
	}
}
