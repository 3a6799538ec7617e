/*
 * Pooled, serialized component carrying a single sound name, KoSound, under protobuf tag 1, and
 * printing it from ToString.
 */
using System;
using ProtoBuf;
using Artemis.Attributes;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACAudio : ComponentSerializable
{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ACAudio));

    [ProtoMember(1)]
    public string KoSound;

    public override string ToString()
    {
        return String.Format("ACAudio[KoSound={0}]", KoSound);
    }
}
