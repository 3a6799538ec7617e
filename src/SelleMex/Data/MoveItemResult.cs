/*
 * Protobuf struct reporting an item id with one of three outcomes; enum values follow declaration
 * order, so DONE is 0 and is also the default result.
 */
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public struct MoveItemResult
    {
        public enum ResultType
        {
            DONE,
            FAILED,
            QUEUED
        }

        [ProtoMember(1)]
        public int ItemId;

        [ProtoMember(2)]
        public ResultType Result;

        public override string ToString()
        {
            return string.Format("[MoveItemResult ItemId={0} Result={1}]", ItemId, Result);
        }
    }
}
