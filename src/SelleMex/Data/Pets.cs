/*
 * Maps feature strings to asset names through a serialized list of PetFeature pairs.
 * GetAssetIfPossible tries the caller's features in order through FindAssetByFeature, a linear
 * scan of the list; the first match wins, and among duplicate feature entries the earliest one is
 * used.
 */
using log4net;
using ProtoBuf;
using System.Collections.Generic;
using SelleMex.Data;
using KeraLua;

namespace SelleMex.Data
{
    [ProtoContract]
    public class Pets
    {
        static readonly ILog log = LogManager.GetLogger(typeof(Pets));

        [ProtoContract]
        public class PetFeature
        {
            [ProtoMember(1)]
            public string Feature;
            [ProtoMember(2)]
            public string Asset;
        }

        [ProtoMember(1, OverwriteList = true)]
        public List<PetFeature> List;
        

        public string FindAssetByFeature(string feature)
        {
            if (List != null)
            {
                foreach (var pet in List)
                {
                    if (pet.Feature == feature)
                        return pet.Asset;
                }
            }
            return null;
        }

        /// <summary>
        /// Null for a null or empty features list, a null List or no match; for features [a, b]
        /// with only b listed, b's asset is returned.
        /// </summary>
        public string GetAssetIfPossible(List<string> features)
        {
            if (features == null)
                return null;
            foreach (var f in features)
            {
                var a = FindAssetByFeature(f);
                if (a != null)
                    return a;
            }
            return null;
        }
    }
}
