/*
 * Pooled, protobuf-serialized bind-point settings: a newbie-only flag, a linked map area type, a
 * container ruleset override and a flag for ignoring its own bind-point area.
 */
using ProtoBuf;
using Artemis.Attributes;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACBindPoint : ComponentSerializable
{
    [ProtoMember(1)]
    public bool IsNewbieOnly;

    [ProtoMember(2)]
    public string LinkedMapAreaType;

    [ProtoMember(3)]
    public string OverrideContainerRuleset;

    [ProtoMember(4)]
    public bool IsIgnoringItsBindPointArea;
}
