using System;
using System.Collections.Generic;
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
    /// <summary>
    /// Describes one entity to spawn, positioned relative to its parent.
    /// </summary>
    [ProtoContract]
    public class InitialEntity
    {
        public enum ValueType
        {
            BOOL,
            FLOAT,
            STRING,
            TABLE,
        }

        /// <summary>
        /// Every value travels as a string; Type says how Value is to be read.
        /// </summary>
        [ProtoContract]
        public class ScriptContextValue
        {
            [ProtoMember(1)]
            public string Key;

            [ProtoMember(2)]
            public ValueType Type;

            [ProtoMember(3)]
            public string Value; //we need to do this because only one of these types is allowed in protobuf, does that work with the net serializer on linux?
        }

        [ProtoMember(1)]
        public Vec2 RelativePosition;
        [ProtoMember(2)]
        public string Template;
        [ProtoMember(3)]
        public string Group; //used client side and on server side
        [ProtoMember(4)]
        public string Tag; //only used on server side
        [ProtoMember(5, OverwriteList = true)]
        public List<string> Labels;

        [ProtoMember(6, OverwriteList = true)]
        public List<ScriptContextValue> ScriptContextValues; //only used on the server side

        [ProtoMember(7)]
        public string SpawnPhase; //only used on the server side
    }
}
