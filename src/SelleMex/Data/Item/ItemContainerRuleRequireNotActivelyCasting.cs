/*
 * Refuses any item being held by a container whose character has a skill active at the world
 * clock's current time; all entity checks pass. The container's entity and its ACCharacter are
 * looked up on each call. The skill test is delegated to SkillHelpers.IsAnySkillActive with the
 * character's skill belt.
 */
using Artemis;
using log4net;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;
using Vector2 = UnityEngine.Vector2;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleRequireNotActivelyCasting : IItemContainerRule {
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }
        
        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            // A null container or a missing entity is refused without a message.
            if (container == null) return false;
            
            var entityOfContainer = world.EntityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);
            if (entityOfContainer == null) return false;
            
            var character = entityOfContainer.GetComponent<ACCharacter>();
            // Only a present character with no active skill passes. A container entity without
            // ACCharacter also falls through to the skill-active message below.
            if (character != null && !SkillHelpers.IsAnySkillActive(character.SkillBelt, world.Clock.Time)) return true;
            
            errorMessage = "{{ERROR.ITEM_NOT_POSSIBLE_WHILE_SKILL_ACTIVE}}";
            return false;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return true;
        }

        public void Init(string text) {
        }
    }
}
