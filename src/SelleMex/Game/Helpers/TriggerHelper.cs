/*
 * Forwards physics-fixture enter and leave events on trigger entities to skill functions named on
 * the trigger's ACTrigger component, run against the SkillInstance stored on that trigger. The
 * position passed is that of the entity that crossed the trigger.
 */
using Artemis;
using FarseerPhysics.Dynamics;
using System;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Skill;
using SelleMex.Game.Skills;

namespace SelleMex.Game.Helpers
{
    public static class TriggerHelper
    {
        public static void OnEnter(Trigger trigger, Fixture triggerFixture, Entity otherEntity)
        {
            ACCharacter cha = otherEntity.GetComponent<ACCharacter>();
        }

        public static void OnLeave(Trigger trigger, Fixture triggerFixture, Entity otherEntity)
        {
            ACCharacter cha = otherEntity.GetComponent<ACCharacter>();
        }

        public static void OnEnter(WorldRuntime world, Entity triggerEntity, Fixture self, Entity otherEntity)
        {
            ACTrigger trigger = triggerEntity.GetComponent<ACTrigger>();

            // The enter callback runs only when an enter function name is set, and a trigger
            // entity without ACTrigger is ignored.
            if(trigger != null && !String.IsNullOrEmpty(trigger.CallbackEnter))
            {
                Vec2 position = PositionHelper.GetPosition(otherEntity);
                SkillInstance inst = world.SkillInstances.FindById(trigger.SkillInstanceId);
                world.SkillSystem.ExecuteSkillFunction(inst, trigger.CallbackEnter, position, otherEntity, triggerEntity);
            }
        }

        public static void OnLeave(WorldRuntime world, Entity triggerEntity, Fixture self, Entity otherEntity)
        {
            ACTrigger trigger = triggerEntity.GetComponent<ACTrigger>();

            if (trigger != null)
            {
                Vec2 position = PositionHelper.GetPosition(otherEntity);
                SkillInstance inst = world.SkillInstances.FindById(trigger.SkillInstanceId);
                // Leave is called whenever ACTrigger exists, through the Try variant, without the
                // name check used on enter.
                world.SkillSystem.TryToExecuteSkillFunction(inst, trigger.CallbackLeave, position, otherEntity, triggerEntity);
            }
        }
    }
}
