/*
 * Pooled entity component for an account and its current character; protobuf-net writes only the
 * five ProtoMember fields, under tags 1 to 5, so the Tmp admin, VIP and feature values exist in
 * memory only.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Artemis.Attributes;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACAccount : ComponentSerializable
{
    [ProtoMember(1)]
    public string Id;

    [ProtoMember(2)]
    public int PlaytimeTotal;

    [ProtoMember(3)]
    public int PlaytimeCharacter;

    [ProtoMember(4)]
    public int LastCharacterLoginUnixTime;

    [ProtoMember(5)]
    public string CharacterId;

    public bool TmpIsAdmin;
    public bool TmpIsVip;
    public List<string> TmpFeatures;

    public override string ToString()
    {
        return String.Format("ACAccount[Id={0} CharacterId={1}]",
            Id, CharacterId);
    }
}
