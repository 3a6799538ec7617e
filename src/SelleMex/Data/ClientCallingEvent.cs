/*
 * Protobuf-net struct with the same command, position and entity id as ClientCalling, but
 * recording the sender's entity id instead of a calling type.
 */
using ProtoBuf;
using UnityEngine;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[ProtoContract]
	public struct ClientCallingEvent
	{
		[ProtoMember(1)]
		public string Command;

		[ProtoMember(2)]
		public Vec2 Position;

		[ProtoMember(3)]
		public int EntityId;

		[ProtoMember(4)]
		public int SenderEntityId;

        public override string ToString()
        {
			return string.Format("[ClientCallingEvent Command={0} SenderEntityId={1} Position={2} EntityId={3}]", Command, SenderEntityId, Position, EntityId);
        }
    }
}
