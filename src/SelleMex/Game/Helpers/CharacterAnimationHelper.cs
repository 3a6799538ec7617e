/*
 * Keeps a character's full-body override animation state in step with the game and its observers.
 * Setting a different state stores it, queues a FULL_BODY_ANIM_STATE event with the entity id,
 * position, dimension and new name, and broadcasts body-change notices to self and others. Setting
 * the state already held does nothing. Unsetting clears the state to null only when the caller
 * names the state currently held, so an unset naming a state that has since been replaced leaves
 * the newer one in place.
 */
using SelleMex.Data;
using SelleMex.Data.Core;
using Artemis;
using Artemis.System;

namespace SelleMex.Game.Helpers
{
    public static class CharacterAnimationHelper
    {
        public static void UnSetFullBodyAnimationOverrideState(Entity e, ACCharacter cha, string previousStateName,
                                                          ASGameEvent gameEvent)
        {            
            if (cha.FullBodyOverrideAnimationState == previousStateName)
            {
                SetFullBodyAnimationOverrideState(e, cha, null, gameEvent);
            }
        }

        public static void SetFullBodyAnimationOverrideState(Entity e, ACCharacter cha, string stateName,
                                                             ASGameEvent gameEvent)
        {
            if (cha.FullBodyOverrideAnimationState == stateName)
            {
                return;
            }

            cha.FullBodyOverrideAnimationState = stateName;

            gameEvent.Events.Add((new GameEvent
            {
                Type = GameEvent.GameEventType.FULL_BODY_ANIM_STATE,
                EntityId = e.Id,
                LocalEventPostion = PositionHelper.GetPosition(e),
                Name = stateName
            }).Dimension(e));

            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, e);
        }
    }
}
