/*
 * Numbers the message kinds and converts objects to and from protobuf bytes.
 */
using System;
using System.IO;


namespace PrilaRia.Common
{
    public static class Msg
    {
        public enum Type
        {
            Chat = 1,
            Login = 2,
            Signup = 3,
            Ok = 4,
            Version = 5,
        }

        public static byte[] Serialize<T>(T obj)
        {
            // Disposing the stream hands it back to the pool.
            using (var stream = MemoryStreamPool.Instance.GetStream())
            {
                ProtoBuf.Serializer.Serialize(stream, obj);
                // ToArray copies the buffer, so the returned array stays valid after the stream is
                // returned.
                return stream.ToArray();
            }
        }

        public static T Deserialize<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return ProtoBuf.Serializer.Deserialize<T>(stream);
            }
        }
    }
}
