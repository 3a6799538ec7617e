using ProtoBuf;
using Artemis;
using Artemis.Attributes;
using SelleMex.Data.Scripting;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACScriptTicker : ComponentSerializable 
{
	// We use this to be able to join tickers for specific ticker.
	[ProtoMember(1)]
	public string Label;
	// Number of entities that are processed in one Tick/Timeout  (maxNumberToScriptTick)
	[ProtoMember(2)]
	public int NumberPerTick;
	[ProtoMember(3)]
	public float TimeoutBetweenTicks;
	[ProtoMember(4)]
	public string CallbackTick;
	/// <summary>
	/// Cursor of the last processed entity uid, so the next tick can go on after it in batches of
	/// NumberPerTick.
	/// </summary>
	[ProtoMember(5)]
	public long LastTicketEntityUniqueId;
	[ProtoMember(6)]
	public double LastTickTime;
}
