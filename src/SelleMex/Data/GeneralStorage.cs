using System;
using System.Collections.Generic;
using log4net;
using ProtoBuf;

namespace SelleMex.Data
{
    /// <summary>
    /// Per-player key/value store of opaque byte buffers, serialized as a protobuf map.
    /// </summary>
    [ProtoContract]
    public class GeneralStorage
    {
        static readonly ILog log = LogManager.GetLogger(typeof(GeneralStorage));

        /// <summary>
        /// OverwriteList makes a deserialized map replace the current contents rather than merge
        /// into them.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public Dictionary<string, byte[]> KeyBufferMap;
            //buffers in general storage wont be decoded on the server side. the client has to 
            //decode/deserialize or encode/serialize it.
            //ah well, they actually will be decoded because its type is byte[] and the server knows how to decode that anyway.

        public byte[] Read(string key)
        {
            // A store that has never been written has a null map; reads then behave as if the key
            // is missing.
            if (KeyBufferMap == null)
                return null;
            byte[] buffer = null;
            if (KeyBufferMap.TryGetValue(key, out buffer))
                return buffer;
            return null;
        }

        public void Write(string key, byte[] buffer)
        {
            if (KeyBufferMap == null)
                KeyBufferMap = new Dictionary<string, byte[]>();
            // A null or empty buffer means delete, so an empty value can never be stored and reads
            // back as null.
            if (buffer != null && buffer.Length > 0)
            {
                // The check runs before the insert and uses greater-than, so up to 514 keys can
                // exist; it also blocks overwriting an existing key once past the limit.
                if (KeyBufferMap.Count > 512)
                {
                    string str = "due to denial of service protection you can not store any more in your general storage";
                    if (log.IsErrorEnabled) log.Error(str);
                    throw new Exception(str);
                }
                KeyBufferMap[key] = buffer;
                return;
            }
            KeyBufferMap.Remove(key);
        }

        public T ReadObject<T>(string key)
        {
            // A missing key passes null to Deserialize.
            var buffer = Read(key);
            return Data.Deserialize<T>(buffer);
        }

        public void WriteObject<T>(string key, T o)
        {
            // Writing an object that serializes to zero bytes removes the key.
            var buffer = Data.Serialize<T>(o);
            Write(key, buffer);
        }

        public override string ToString()
        {
            return string.Format("GeneralStorage[Buffers={0}]", (KeyBufferMap != null ? KeyBufferMap.Count : 0));
        }
    }
}
