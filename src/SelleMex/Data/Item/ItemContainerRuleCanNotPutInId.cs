/*
 * Refuses putting an item into a container when the item's definition is one of a configured list
 * of readable ids; all other checks pass. The readable ids are stored as given. On the first
 * put-in check they are resolved to numeric definition ids through FindByReadableId, using the
 * item definitions on the shared blackboard. Every listed id must resolve, and a failure is
 * rethrown with a message naming the readable id that could not be resolved.
 */
using Artemis;
using Artemis.System;
using log4net;
using System.Collections.Generic;
using System.Linq;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleCanNotPutInId : IItemContainerRule {
        /// <summary>
        /// Readable ids as configured; resolved by Prepare.
        /// </summary>
        private string[] tmpUnpreparedDeniedItems;
        private HashSet<int> deniedItemDefIds;

        public ItemContainerRuleCanNotPutInId() : base() {}

        public ItemContainerRuleCanNotPutInId(params string[] deniedItems) : base() {
            Init(deniedItems);
        }
        
        private void Prepare() {
            // Already resolved, so the cached set is reused.
            if (deniedItemDefIds != null) return;
            
            // The set is assigned only after every id resolves. If a lookup throws, nothing is
            // cached, and the next call tries again.
            var resolved = new HashSet<int>();

            var itemDefinitions = BlackBoardExtension.GetItemDefinitions(EntitySystem.BlackBoard);
            foreach (var deniedItem in tmpUnpreparedDeniedItems) {
                try {
                    resolved.Add(itemDefinitions.FindByReadableId(deniedItem).Id);
                } catch (System.Exception e) {
                    // Wraps the lookup's exception as the inner exception, so the new message
                    // names the failing readable id.
                    throw new System.Exception(string.Format("failed to resolve item {0}", deniedItem), e);
                }
            }
            deniedItemDefIds = resolved;
        }
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }
        
        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            // A null container is refused without a message.
            if (container == null) return false;
            
            Prepare();
            
            // The item's numeric definition id is compared with the resolved set; a match sets the
            // invalid-item-type message.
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
            tmpUnpreparedDeniedItems = deniedItems;
        }

        public void Init(string text) {
            // The text is split by StringUtil.CannonicalSplit into readable ids; nothing is
            // resolved until the first put-in check.
            Init(StringUtil.CannonicalSplit(text));
        }
    }
}
