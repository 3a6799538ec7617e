/*
 * A protobuf message carrying a list of name and path entries. OverwriteList makes deserializing
 * into an existing object replace the list instead of appending to it.
 */
using System;
using System.Collections.Generic;


namespace SelleMex.Data.Admin
{
    [ProtoBuf.ProtoContract]
    public class DataAdminChilds
    {
        [ProtoBuf.ProtoContract]
        public class Entry
        {
            [ProtoBuf.ProtoMember(1)] public String Name;

            [ProtoBuf.ProtoMember(2)] public String Path;
        }

        [ProtoBuf.ProtoMember(1, OverwriteList = true)]
        public List<Entry> Entries;
    }
}
