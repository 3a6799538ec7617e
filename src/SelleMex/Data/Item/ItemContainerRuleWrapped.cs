/*
 * Base for container rules that pass every permission check on to an inner rule, leaving
 * subclasses to implement Init from a text argument. Each check returns false when no inner rule
 * is set. A rule built with the parameterless constructor therefore denies opening, taking out,
 * putting in, holding and using items until a subclass assigns wrappedRule.
 */
using Artemis;
using SelleMex.Data.Core;

namespace SelleMex.Data.Item
{
	public abstract class ItemContainerRuleWrapped : IItemContainerRule
	{
		/// <summary>
		/// Inner rule that all five checks delegate to; when it is null, every check fails.
		/// </summary>
		protected IItemContainerRule wrappedRule;

		public ItemContainerRuleWrapped() {
		}

		public ItemContainerRuleWrapped(IItemContainerRule wrappedRule) {
			this.wrappedRule = wrappedRule;
		}

		public abstract void Init (string text);

		public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
			return wrappedRule != null && wrappedRule.CanEntityOpen (world, entity, container);
		}

		public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity,
			Item item, ItemContainer container, ref string errorMessage) {
			return wrappedRule != null && wrappedRule.CanEntityTakeOutItem (world, entity, item, container, ref errorMessage);
		}

		public bool CanEntityPutInItem(WorldRuntime world, Entity entity,
			Item item, ItemContainer container, ref string errorMessage) {
			return wrappedRule != null && wrappedRule.CanEntityPutInItem (world, entity, item, container, ref errorMessage);
		}

		public bool CanContainerHoldItem(WorldRuntime world, Item item,
			ItemContainer container, ref string errorMessage) {
			return wrappedRule != null && wrappedRule.CanContainerHoldItem (world, item, container, ref errorMessage);
		}

		public bool CanEntityUseItems(WorldRuntime world, Entity entity, ItemContainer container) {
			return wrappedRule != null && wrappedRule.CanEntityUseItems (world, entity, container);
		}
	}
}
