/*
 * Describes a scheduled event with long and short texts, a type, an optional position, a timestamp
 * and an id. It defines a tolerant equality shared by ==, !=, both Equals overloads and
 * GetHashCode.
 */
using System;
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
    [ProtoContract]
    public struct EventScheduled : IEquatable<EventScheduled>
    {
        [ProtoMember(1)] public string TextLong;
        [ProtoMember(2)] public Vec2 Position;
        [ProtoMember(3)] public bool HasPosition;
        [ProtoMember(4)] public string Type;
        [ProtoMember(5)] public int Timestamp;
        [ProtoMember(6)] public string TextShort;
        [ProtoMember(7)] public string Id;

        public override string ToString()
        {
            return string.Format("[EventScheduled Name={0} Type={1} Position={2} Timestamp={3} Status={4} Id={5}]", TextLong, Type, HasPosition ? Position.ToString() : "-", Timestamp, TextShort, Id);
        }

        public override bool Equals(object obj)
        {
            return obj is EventScheduled && this == (EventScheduled)obj;
        }

        /// <summary>
        /// Leaves out Timestamp, Position and Id, so events that are equal under the timestamp
        /// tolerance still share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return (TextLong != null ? TextLong.GetHashCode() : 0) ^ HasPosition.GetHashCode() ^ (Type != null ? Type.GetHashCode() : 0) ^ (TextShort != null ? TextShort.GetHashCode() : 0);
        }
        
        /// <summary>
        /// Two events are equal when both texts, the type and HasPosition match, positions match if
        /// present, and timestamps differ by less than 5. Timestamps 100 and 104 are equal; 100 and
        /// 105 are not. Id is ignored. Because of the tolerance, 100 equals 104 and 104 equals 108,
        /// yet 100 does not equal 108.
        /// </summary>
        public static bool operator ==(EventScheduled x, EventScheduled y)
        {
            if (x.TextLong == y.TextLong && x.TextShort == y.TextShort && x.Type == y.Type && x.HasPosition == y.HasPosition)
            {
                if (!x.HasPosition || x.Position == y.Position)
                    return Math.Abs(x.Timestamp - y.Timestamp) < 5;
            }

            return false;
        }
        public static bool operator !=(EventScheduled x, EventScheduled y)
        {
            return !(x == y);
        }

        public bool Equals(EventScheduled other)
        {
            return this == other;
        }
    }
}
