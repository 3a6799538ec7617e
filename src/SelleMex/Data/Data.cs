/*
 * Wraps protobuf-net for byte-array round trips. Serialize writes into a pooled stream and returns
 * its bytes, Deserialize reads from a new stream over the array, and Copy chains the two into a
 * deep copy.
 */
using ProtoBuf;
using System.IO;
using PrilaRia.Common;

namespace SelleMex.Data
{
    public static class Data
    {
        public static byte[] Serialize<T>(T obj)
        {
            using (var ms = MemoryStreamPool.Instance.GetStream())
            {
                Serializer.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        public static string SerializeMetaInfo<T>()
        {
            return Serializer.GetProto<T>();
        }

        public static T Deserialize<T>(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                return Serializer.Deserialize<T>(ms);
            }
        }

        /// <summary>
        /// Only contract members survive the round trip. For example, Effects.TmpChanges comes back
        /// at its default.
        /// </summary>
        public static T Copy<T>(T t)
        {
            return Deserialize<T>(Serialize(t));
        }
    }
}
