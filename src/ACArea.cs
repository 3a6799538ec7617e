/*
 * Pooled, serialized component naming which area name, area type and entity label to match and
 * which callbacks to run on enter, leave and stay, with timeouts for stay callbacks and for
 * checks.
 */
using System;
using ProtoBuf;
using Artemis.Attributes;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACArea : ComponentSerializable
{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ACArea));

    [ProtoMember(1)]
    public string MatchingAreaName;

    [ProtoMember(2)]
    public string MatchingAreaType;

    [ProtoMember(3)]
    public string MatchingEntityLabel;

    [ProtoMember(4)]
    public string CallbackOnEnter;

    [ProtoMember(5)]
    public string CallbackOnLeave;

    [ProtoMember(6)]
    public string CallbackOnStay;

    [ProtoMember(7)]
    public float OnStayTimeout;

    [ProtoMember(8)]
    public float CheckTimeout;

    /// <summary>
    /// The observer and the last check time have no tag, so after deserialization they hold null
    /// and zero until runtime code sets them.
    /// </summary>
    public ASArea.AreaObserver tmpObserver;
    public double tmpLastCheckTime;

    public override string ToString()
    {
        return String.Format("ACArea[MatchingAreaName={0} MatchingAreaType={1} MatchingEntityLabel={2}]",
            MatchingAreaName, MatchingAreaType, MatchingEntityLabel);
    }
}
