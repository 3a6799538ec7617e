using ProtoBuf;

namespace SelleMex.Data.Core {
    /// <summary>
    /// Float 4D vector of the map's zone splats (displacements).
    /// </summary>
    [System.Serializable]
    [ProtoContract]
    public struct Vec4 {
        [ProtoMember(1)] public float X;
        [ProtoMember(2)] public float Y;
        [ProtoMember(3)] public float Z;
        [ProtoMember(4)] public float W;
    }
}
