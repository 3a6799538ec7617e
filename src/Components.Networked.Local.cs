using Artemis.Attributes;
using ProtoBuf;
using SelleMex.Data.Core;

/// <summary>
/// Client-side copy of ACMapMarker with the same protobuf field numbers 1 to 10, so keep both in
/// step when adding or renumbering members.
/// </summary>
[ProtoContract()]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACMapMarkerLocal : ComponentSerializable {
  [ProtoMember (1)]
    public string Text;
  [ProtoMember (2)]
    public string Image;

  [ProtoMember (3)]
    public bool IsBlinking;

  /// <summary>
  /// If there is no owner or the owner moved to far away, markers can show the entity name instead.
  /// The entity name is used when TextOwnerEntity is set!
  /// Not used in networking (yet)
  /// </summary>
  [ProtoMember (4)]
    public string TextOwnerEntity;
  /// <summary>
  /// If there is no owner or the owner moved to far away, markers can show the clan name instead.
  /// The entity name is used when TextOwnerEntity is set!
  /// Not used in networking (yet)
  /// </summary>
  [ProtoMember (5)]
    public string TextOwnerClan;
  /// <summary>
  /// If there is no owner or the owner moved to far away, markers can show images of the clan.
  /// The entity name is used when TextOwnerEntity is set!
  /// Not used in networking (yet)
  /// </summary>
  [ProtoMember (6)]
    public string ImageSuffixOwnerClan;
  /// <summary>
  /// If there is no owner or the owner moved to far away, markers can show images of the entity,
  /// e.g. class either warrior or recon.
  /// The entity name is used when TextOwnerEntity is set!
  /// Not used in networking (yet)
  /// </summary>
  [ProtoMember (7)]
    public string ImageSuffixOwnerEntity;
  /// <summary>
  /// if set to true, marker is shown even when exploring was disabled
  /// </summary>
  [ProtoMember (8)]
    public bool IsForcedInRange;

  /// <summary>
  /// if true, marker is not shown at all, X position is matching on map though
  /// </summary>
  [ProtoMember (9)]
    public bool IsHiddenWithinRange;

  /// <summary>
  /// sometimes we need to hide stuff until it was seen on the 
  /// map for the first time (by exploring)
  /// </summary>
  [ProtoMember (10)]
    public string OpportunityShowed;

  /// <summary>
  /// Broadcasts the generic component-changed event with this component as payload, so listeners
  /// react to any field edit; call it after changing fields.
  /// </summary>
  public void NotifyChange(Artemis.Entity entity) {
    SelleMex.Game.EventBus.Broadcast(SelleMex.Game.EventBusEvent.NOTIFY_CHANGE_ANY_COMPONENT, entity, this);
  }

  /// <summary>
  /// Lists only fields 1 to 7; the range and visibility flags and OpportunityShowed do not appear
  /// in log output.
  /// </summary>
  public override string ToString() {
    return string.Format("ACMapMarkerLocal[Text={0} Image={1} IsBlinking={2} TextOwnerEntity={3} TextOwnerClan={4} ImageSuffixOwnerClan={5} ImageSuffixOwnerEntity={6}]", Text, Image, IsBlinking, TextOwnerEntity, TextOwnerClan, ImageSuffixOwnerClan, ImageSuffixOwnerEntity);
  }
}
