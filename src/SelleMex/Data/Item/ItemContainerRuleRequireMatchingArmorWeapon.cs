/*
 * Checks only whether a container can hold an item. Armor and weapon items must match the armor or
 * weapon class of the character the container belongs to, and every other item is accepted. All
 * entity checks pass. Each call looks up the container's entity through the world's entity manager
 * and the item definition through the ASItems system.
 */
using Artemis;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleRequireMatchingArmorWeapon : IItemContainerRule {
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
            // A null container or a missing entity is refused before the item definition is looked
            // up, without a message.
            if (container == null) return false;
            
            var entityOfContainer = world.EntityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);
            if (entityOfContainer == null) return false;
            
            var itemDef = world.EntityWorld.SystemManager.GetSystem<ASItems>().FindItemDefinition(item.DefinitionId);
            
            // only conditional
            if (!itemDef.IsEquipmentArmor && !itemDef.IsEquipmentWeapon) return true;

            // An armor or weapon item held for an entity with no ACCharacter cannot match, so it
            // is refused without a message.
            var character = entityOfContainer.GetComponent<ACCharacter>();
            if (character == null) return false;

            // An unset Armor or Weapon class matches nothing. Example: a weapon item whose
            // EquipmentWeapon equals character.Weapon passes at the second test. If the classes
            // differ, for a weapon or for armor, the class-mismatch message is set.
            if (itemDef.IsEquipmentArmor && character.Armor.HasValue && itemDef.EquipmentArmor == character.Armor.Value) return true;
            if (itemDef.IsEquipmentWeapon && character.Weapon.HasValue && itemDef.EquipmentWeapon == character.Weapon.Value) return true;
            
            errorMessage = "{{ERROR.ITEM_WEAPON_ARMOR_CLASS_DOES_NOT_MATCH}}";
            return false;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return true;
        }

        public void Init(string text) {
        }
    }
}
