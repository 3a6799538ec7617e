/*
 * Defines two protobuf-net contracts, an Account record and an Armor value, whose ProtoMember tags
 * set the wire layout. Armor overrides Equals and GetHashCode together so that two values with the
 * same content compare as equal.
 */
using System;
using System.Collections.Generic;

using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public class Account
    {
        [ProtoMember(1)]
        public string Id;

        [ProtoMember(2)]
        public string Login;

        [ProtoMember(3)]
        public string Password;

        [ProtoMember(4)]
        public string Nick;

        [ProtoMember(5)]
        public string SessionId;

        [ProtoMember(6)]
        public bool IsAdmin;

        [ProtoMember(7)]
        public bool IsVip;

        /// <summary>
        /// OverwriteList makes deserialization replace any list already present instead of
        /// appending to it; the list may still be null when no features were sent.
        /// </summary>
        [ProtoMember(8, OverwriteList = true)]
        public List<string> GameFeatures;

        [ProtoMember(9)]
        public int PlaytimeInSec;

        public override string ToString()
        {
            return string.Format("[Account Id={0} Login={1} Nick={2}]", Id, Login, Nick);
        }

        /// <summary>
        /// A null or empty feature list answers false; otherwise the match is exact string
        /// equality, so case matters.
        /// </summary>
        public bool HasGameFeature(string feature)
        {
            if (GameFeatures == null || GameFeatures.Count == 0)
                return false;

            return GameFeatures.Contains(feature);
        }
    }

    [ProtoContract]
    public struct Armor
    {
        [ProtoMember(1)]
        public string Name;

        [ProtoMember(2, OverwriteList = true)]
        public List<string> Parts;

        [ProtoMember(3)]
        public ArmorType Type;


        public override string ToString()
        {
            return string.Format("[Armor Name={0} Parts={1}]", Name, Parts != null ? Parts.Count : 0);
        }

        /// <summary>
        /// Two Armors are equal when they have the same Name and the same Parts in the same order,
        /// and two null lists count as equal; Type is not compared.
        /// </summary>
        public override bool Equals(object ob)
        {
            if (ob is Armor)
            {
                var other = (Armor)ob;
                if (other.Name != this.Name)
                    return false;

                if (other.Parts == null && this.Parts != null)
                    return false;
                if (other.Parts != null && this.Parts == null)
                    return false;
                if (other.Parts == null && this.Parts == null)
                    return true;

                return System.Linq.Enumerable.SequenceEqual(this.Parts, other.Parts);
            }
            return false;
        }

        /// <summary>
        /// XORs the Name hash with each part's hash, so two Armors that are equal under Equals
        /// always get the same value.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Parts == null)
                return this.Name.GetHashCode();

            int hash = this.Name.GetHashCode();
            if (this.Parts != null)
            {
                for (int i = 0; i < this.Parts.Count; i++)
                    hash ^= this.Parts[i].GetHashCode();
            }

            return hash;
        }
    }
}
