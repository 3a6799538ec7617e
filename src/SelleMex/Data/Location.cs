/*
 * Protobuf record for a named, typed position with a string dictionary of extra values;
 * OverwriteList makes deserialization replace the dictionary rather than merge into it.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
    [ProtoContract]
    public class Location
    {
        [ProtoMember(1)]
        public Vec2 Position;

        [ProtoMember(2)]
        public string Name;

        [ProtoMember(3)]
        public string Type;

        [ProtoMember(4, OverwriteList = true)]
        public Dictionary<string, string> KeyValues;
    }
}
