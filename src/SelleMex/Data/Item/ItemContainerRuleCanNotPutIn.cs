/*
 * Refuses putting an item into a container when the item's definition has one of a configured set
 * of type names; every other check passes. The type names from the constructor or Init are kept as
 * text. On the first put-in check they are turned into a set of definition ids by scanning all
 * item definitions on the shared blackboard. Later checks test item.DefinitionId against that set,
 * so definitions added after the first check are not picked up.
 */
using Artemis;
using Artemis.System;
using log4net;
using System.Collections.Generic;
using System.Linq;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleCanNotPutIn : IItemContainerRule {
        /// <summary>
        /// Type names as configured; read only by Prepare.
        /// </summary>
        private string[] tmpUnpreparedDeniedItemTypes;
        /// <summary>
        /// Null until Prepare runs; once built, it is reused for every later check.
        /// </summary>
        private HashSet<int> deniedItemDefIds;

        public ItemContainerRuleCanNotPutIn() : base() {}

        public ItemContainerRuleCanNotPutIn(params string[] deniedItemTypes) : base() {
            Init(deniedItemTypes);
        }
        
        private void Prepare() {
            // The set is already built, so the scan is skipped.
            if (deniedItemDefIds != null) return;
            
            deniedItemDefIds = new HashSet<int>();

            var itemDefinitions = BlackBoardExtension.GetItemDefinitions(EntitySystem.BlackBoard);
            foreach (var itemDef in itemDefinitions.Definitions) {
                // Example: with denied types {"A"} and definitions id 3 of type "A" and id 4 of
                // type "B", only 3 is added.
                if (tmpUnpreparedDeniedItemTypes.Contains(itemDef.Type)) deniedItemDefIds.Add(itemDef.Id);
            }
        }
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }
        
        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            // A null container is refused before any lookup, and errorMessage is left unchanged.
            if (container == null) return false;
            
            Prepare();
            
            if (deniedItemDefIds != null && deniedItemDefIds.Contains(item.DefinitionId)) {
                errorMessage = "{{ERROR.ITEM_INVALID_ITEM_TYPE}}";
                return false;
            }
            
            return true;
        }

        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }
        
        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return true;
        }

        private void Init(string[] deniedItems) {
            tmpUnpreparedDeniedItemTypes = deniedItems;
        }

        public void Init(string text) {
            Init(StringUtil.CannonicalSplit(text));
        }
    }
}
