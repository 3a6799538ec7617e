/*
 * Combines several IItemContainerRule instances into one that passes a check only when every rule
 * in Rules passes it. Each check asks the rules in list order and stops at the first refusal, so
 * later rules are not asked. The errorMessage left behind is whatever the refusing rule wrote. An
 * empty Rules list passes every check.
 */
using System.Collections.Generic;
using Artemis;
using SelleMex.Data.Item;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleAllTrue : IItemContainerRule {
        public List<IItemContainerRule> Rules = new List<IItemContainerRule>();
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            foreach (var rule in Rules) if (!rule.CanEntityOpen(world, entity, container)) return false;
            return true;
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            foreach (var rule in Rules) if (!rule.CanEntityTakeOutItem(world, entity, item, container, ref errorMessage)) return false;
            return true;
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            foreach (var rule in Rules) if (!rule.CanEntityPutInItem(world, entity, item, container, ref errorMessage)) return false;
            return true;
        }
        
        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            foreach (var rule in Rules) if (!rule.CanContainerHoldItem(world, item, container, ref errorMessage)) return false;
            return true;
        }

        /// <summary>
        /// Returns this so calls can be chained. For example, new
        /// ItemContainerRuleAllTrue().AddRule(a).AddRule(b) asks a before b in every check.
        /// </summary>
        public ItemContainerRuleAllTrue AddRule(IItemContainerRule rule) {
            Rules.Add(rule);
            return this;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            foreach (var rule in Rules) if (!rule.CanEntityUseItems(world, entity, container)) return false;
            return true;
        }

        /// <summary>
        /// The text is ignored; rules are supplied only through Rules or AddRule.
        /// </summary>
        public void Init(string text) {
            
        }
    }
}
