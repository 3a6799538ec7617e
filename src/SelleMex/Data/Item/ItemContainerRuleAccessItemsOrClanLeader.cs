/*
 * Combines ItemContainerRuleActorIsClanLeader and then ItemContainerRuleAccessItems inside an
 * ItemContainerRuleOneTrue, handed to the ItemContainerRuleWrapped base as wrappedRule; Init
 * ignores its text.
 */
namespace SelleMex.Data.Item
{
    public class ItemContainerRuleAccessItemsOrClanLeader : ItemContainerRuleWrapped
    {
        public ItemContainerRuleAccessItemsOrClanLeader()
        {
            var ruleOneTrue = new ItemContainerRuleOneTrue();
            ruleOneTrue.AddRule(new ItemContainerRuleActorIsClanLeader());
            ruleOneTrue.AddRule(new ItemContainerRuleAccessItems());
            wrappedRule = ruleOneTrue;
        }

        public override void Init(string text)
        {
            // nothing to do
        }
    }
}
