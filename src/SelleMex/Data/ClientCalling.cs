/*
 * Protobuf-net struct pairing a command string with a position, an entity id and a
 * ClientCallingType.
 */
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[ProtoContract]
	public struct ClientCalling
	{
		/// <summary>
		/// Members take values 0, 1 and 2 in declaration order, and protobuf-net writes enums by
		/// value, so reordering them changes what stored or sent data means.
		/// </summary>
		public enum ClientCallingType
		{
			TO_CLAN_NEARBY,
			TO_PARTY, TO_ALL
		}

		[ProtoMember(1)]
		public string Command;

		[ProtoMember(2)]
		public Vec2 Position;

		[ProtoMember(3)]
		public int EntityId;

		[ProtoMember(4)]
		public ClientCallingType Type;

        public override string ToString()
        {
			return string.Format ("[ClientCalling Command={0} Type={1} Position={2} EntityId={3}]", Command, Type, Position, EntityId);
        }
    }
}
