/*
 * Holds the list of scheduled events. OverwriteList makes deserialization replace an existing list
 * instead of appending to it.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace SelleMex.Data
{
    [ProtoContract]
    public class EventSchedule
    {
        [ProtoMember(1, OverwriteList = true)]
        public List<EventScheduled> Events;
    }
}
