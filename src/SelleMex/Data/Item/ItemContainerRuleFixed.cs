/*
 * Answers all five checks with one stored boolean, ignores all arguments and never writes
 * errorMessage.
 */
using Artemis;
using SelleMex.Data.Item;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleFixed : IItemContainerRule {
        /// <summary>
        /// False until it is set, so the parameterless constructor refuses everything unless Init
        /// supplies a value.
        /// </summary>
        bool fixedResult;

        public ItemContainerRuleFixed() : base() {}

        public ItemContainerRuleFixed(bool fixedResult) : base() {
            this.fixedResult = fixedResult;
        }
        
        public bool CanEntityOpen(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return fixedResult;
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Artemis.Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return fixedResult;
        }
        
        public bool CanEntityPutInItem(WorldRuntime world, Artemis.Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return fixedResult;
        }
        
        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return fixedResult;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return fixedResult;
        }

        public void Init(string text) {
            // bool.Parse accepts "true" or "false" in any letter case, with surrounding
            // whitespace, and throws FormatException on any other text.
            fixedResult = bool.Parse(text);
        }
    }
}
