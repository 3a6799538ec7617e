using ProtoBuf;
using Artemis;
using Artemis.Attributes;
using SelleMex.Data.Core;

/// <summary>
/// Storm zone data. StartTime 0 means not started, so a real start at game time 0 cannot be told
/// apart from not started.
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACSandStorm : ComponentSerializable 
{
    /// <summary>
    /// The safe area reachable at the endpoint.
    /// </summary>
	[ProtoMember(1)]
	public Rect2 SafeAreaMax;

    /// <summary>
    /// The multiplier of the damage range during the storm.
    /// </summary>
    [ProtoMember(2)]
	public float EffectFactor = 0f;
    /// <summary>
    /// The safe area reachable at the start.
    /// </summary>
    [ProtoMember(3)]
	public Rect2 SafeAreaMin;

    /// <summary>
    /// The duration of the storm lasts.
    /// </summary>
    [ProtoMember(4)]
	public float Duration;
    
    /// <summary>
    /// The game time when the storm starts.
    /// If it has not started, it is 0.
    /// </summary>
    [ProtoMember(5)]
	public double StartTime = 0;

	/// <summary>
	/// Cached storm edges with no ProtoMember, so they are not serialized and start at 0 after
	/// load.
	/// </summary>
	public float tmpLastCalculatedStormLeft = 0;
	public float tmpLastCalculatedStormBottom = 0;
	public float tmpLastCalculatedStormRight = 0;
	public float tmpLastCalculatedStormTop = 0;

    public override string ToString()
    {
        return string.Format("ACSandStorm[]");
    }
}
