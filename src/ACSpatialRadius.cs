/*
 * Component holding a serialized radius; NotifyChange broadcasts the entity and this component on
 * the event bus as a NOTIFY_CHANGE_ANY_COMPONENT event.
 */
using Artemis.Attributes;
using ProtoBuf;
using SelleMex.Game;
using Artemis;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACSpatialRadius : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACSpatialRadius[radius={0}]", Radius);
		}

		/// <summary>
		/// Setting Radius does not call this, so listeners only hear of a change when it is invoked
		/// explicitly.
		/// </summary>
		public void NotifyChange(Entity entity)
		{
			EventBus.Broadcast<Entity, ACSpatialRadius>(EventBusEvent.NOTIFY_CHANGE_ANY_COMPONENT, entity, this);
		}

		[ProtoMember(1)]
		public float Radius;
	}
