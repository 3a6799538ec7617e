/*
 * Combines several IItemContainerRule instances into one that passes a check as soon as any rule
 * in Rules passes it. Rules are asked in list order, and asking stops at the first success. An
 * empty Rules list refuses every check. All rules share the same errorMessage reference, so a
 * message written by a refusing rule stays set even when a later rule passes. When every rule
 * refuses, errorMessage holds whatever the last writing rule stored.
 */
using System.Collections.Generic;
using Artemis;
using SelleMex.Data.Item;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleOneTrue : IItemContainerRule {
        public List<IItemContainerRule> Rules = new List<IItemContainerRule>();
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            foreach (var rule in Rules) if (rule.CanEntityOpen(world, entity, container)) return true;
            return false;
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            foreach (var rule in Rules) if (rule.CanEntityTakeOutItem(world, entity, item, container, ref errorMessage)) return true;
            return false;
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            foreach (var rule in Rules) if (rule.CanEntityPutInItem(world, entity, item, container, ref errorMessage)) return true;
            return false;
        }

        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            foreach (var rule in Rules) if (rule.CanContainerHoldItem(world, item, container, ref errorMessage)) return true;
            return false;
        }

        /// <summary>
        /// Returns this for chaining; rules are tried in the order they are added.
        /// </summary>
        public ItemContainerRuleOneTrue AddRule(IItemContainerRule rule) {
            Rules.Add(rule);
            return this;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            foreach (var rule in Rules) if (rule.CanEntityUseItems(world, entity, container)) return true;
            return false;
        }

        /// <summary>
        /// The text is ignored; rules are supplied only through Rules or AddRule.
        /// </summary>
        public void Init(string text) {
            
        }
    }
}
