using ProtoBuf;
using Artemis;
using Artemis.Attributes;
using System;
using SelleMex.Data;
using log4net;

// This serializable component is used to mark an entity as a scheduled synchronized event.
// The event is synchronized, due to the group unix timestamp and must be unique by design.
// an event must be unique in this way, because all other events, must be handled synchronized across all observers.
// We delegate the event to trigger the spawn of an entity, in that case to the unit died event at any given time.
// Further other events are expected to come, with time.

[ProtoContract]

[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACScheduledEvent : ComponentSerializable 
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ACScheduledEvent));

	// Either the text is stated here or in the conversion that modifies this value
	// This is a raw text that can be processed with our generic server text method
	// You must use double curly braces when interpreted: {{tokenName}}
	// e.g.: {{Enum(ApocalypseStage)}} can be longer: Apocalypse {{Enum(ApocalypseStage)}}/{{EnumMax(ApocalypseStage)}}
	[ProtoMember (1)]
	public string TextLong;
	// for the time being used for artillery
	[ProtoMember (3)]
	public bool HasPosition;
	// names like
	// "ArtilleryStrike"
	// "UnitDied"
	// "ArmageddonPrepare"
	// "ArmageddonDone"
	// "StaticDecalArtillery"
	// "MegaBorgTargetPeakAdjustmentClan"
	// and so on, any "ScheduledEvent" can be added with a new type here
	[ProtoMember (4)]
	public string Type;
	// Event scheduled at any designated wall clock time [unix timestamp (on server now, maybe on client it should consider a time offset)]
	// In between that, it is very random/arbitrary and recalculated based on the game time (perhaps changed if fast forward is executed)
	[ProtoMember (5)]
	public int UnixTimestamp;

	// tokenized string like text long 
	[ProtoMember (6)]
	public string TextShort;

	// Defines if this event has been created from an unix timestamp
	// If false, the scheduled event has been created by the new monotone game based timestamp
	[ProtoMember (7)]
	public bool IsUnixTimestamp;

	[ProtoMember (8)]
	public double GameTimestamp;

    public override string ToString()
    {
        return string.Format("[ACScheduledEvent TextLong={0} Type={1} HasPosition={2} UnixTimestamp={3} TextShort={4} GameTimestamp={5} IsUnixTimestamp={6}]", TextLong, Type, HasPosition, UnixTimestamp, TextShort, GameTimestamp, IsUnixTimestamp);
    }

	/// <summary>
	/// Converts to wall-clock seconds. A game-time event is shifted by its distance from the
	/// current game time. Example: game time 100, event at 160, clock unix 5000 gives 5060.
	/// </summary>
	public int Timestamp(WorldClock worldClock) 
	{
		if (IsUnixTimestamp) {
			return UnixTimestamp;
		}
		var relativeGameTimeDiff = GameTimestamp - worldClock.Time;
		// The cast truncates fractional seconds toward zero, so an event 0.9s in the past maps to
		// the current second.
		return worldClock.UnixTimestamp() + (int)relativeGameTimeDiff;
	}

	/// <summary>
	/// Same conversion for raw values. The unix branch floors, but the game-time branch truncates
	/// the difference toward zero.
	/// </summary>
	public static int Timestamp(WorldClock worldClock, bool isUnixTimestamp, double timestamp)
	{
		if (isUnixTimestamp) {
			return (int)Math.Floor(timestamp);
		}
		var relativeGameTimeDiff = timestamp - worldClock.Time;
		return worldClock.UnixTimestamp() + (int)relativeGameTimeDiff;
	}
}
