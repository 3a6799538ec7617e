/*
 * Protobuf message holding a party id and its member names; the list is replaced on
 * deserialization.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace SelleMex.Data
{
    [ProtoContract]
    public class PartyInfo
    {
        [ProtoMember(1)]
        public int Id;

        [ProtoMember(2, OverwriteList = true)]
        public List<string> MemberNames;
    }
}
