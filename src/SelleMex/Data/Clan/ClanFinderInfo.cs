/*
 * A protobuf record with a nullable clan entry and two flags, which default to null and false.
 */
using PrilaRia.Common.Api;
using SelleMex.Utils;


namespace SelleMex.Data.Clan
{
    [ProtoBuf.ProtoContract]
    public class ClanFinderInfo
    {
        [ProtoBuf.ProtoMember(1)] public bool IsAllowedToSet = false;
        [ProtoBuf.ProtoMember(2)] public ApiFinderSync.ClanEntry? ClanEntry = null;
        [ProtoBuf.ProtoMember(3)] public bool IsDataAvailable = false;

    }
}
