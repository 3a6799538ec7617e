/*
 * Turns a client's calling, which is a command with a position and a target entity id, into a
 * CLIENT_CALLING game event. The audience depends on the calling type and on the sender's clan or
 * party. TO_ALL goes to the sender's clan and TO_PARTY to its party. Either falls back to delivery
 * to the sender alone when that id is not positive. Other calling types add no event.
 */
using Artemis;
using SelleMex.Data;
using System;

namespace SelleMex.Game.Helpers
{
    public static class ClientCallingHelper
    {
        public static void SendCallingEvent(Entity sendingEntity, ClientCalling calling, ASGameEvent gameEvent)
        {
            // Without a sender there is nothing to send, since the audience and the position both
            // come from it.
            if(sendingEntity == null) {
                return;
            }

            ACOwner owner = sendingEntity.GetComponent<ACOwner>();
            ACCharacter character = sendingEntity.GetComponent<ACCharacter>();

            // A missing component counts as id 0, which selects the sender-only branch below.
            int clanId = owner != null ? owner.ClanId : 0;
            int partyId = character != null ? character.PartyId : 0;

            switch(calling.Type) {
            case ClientCalling.ClientCallingType.TO_ALL:
                if(clanId > 0) {
                    var evt = gameEvent.AddEntityCenteredToClanId(GameEvent.GameEventType.CLIENT_CALLING, sendingEntity, clanId)
                        .Dimension(sendingEntity);
                    evt.Text = calling.Command;
                    evt.Position2 = calling.Position;
                    evt.OtherEntityId = calling.EntityId;
                } else {
                    var evt = gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.CLIENT_CALLING, sendingEntity);
                    evt.Text = calling.Command;
                    evt.Position2 = calling.Position;
                    evt.OtherEntityId = calling.EntityId;
                }
                break;
            case ClientCalling.ClientCallingType.TO_PARTY:
                // The party event is added with null as its last argument, so the sender id and
                // position are set explicitly on it.
                if(partyId > 0) {
                    var evt = gameEvent.AddDeliveredOnlyToPartyId(GameEvent.GameEventType.CLIENT_CALLING, partyId, null)
                        .Dimension(sendingEntity);
                    evt.EntityId = sendingEntity.Id;
                    evt.LocalEventPostion = PositionHelper.GetPosition(sendingEntity);
                    evt.Text = calling.Command;
                    evt.Position2 = calling.Position;
                    evt.OtherEntityId = calling.EntityId;
                } else {
                    var evt = gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.CLIENT_CALLING, sendingEntity);

                    evt.EntityId = sendingEntity.Id;
                    evt.LocalEventPostion = PositionHelper.GetPosition(sendingEntity);
                    evt.Text = calling.Command;
                    evt.Position2 = calling.Position;
                    evt.OtherEntityId = calling.EntityId;
                }
                break;
            }
        }
    }
}
