/*
 * Maps rule-set names to IItemContainerRule instances and falls back to one default rule for names
 * that are not registered. Named entries can be replaced one at a time, merged in from another
 * instance or all cleared.
 */
using System.Collections.Generic;
using log4net;
using SelleMex.Data.Item;

namespace SelleMex.Data.Item
{
	public class ItemContainerRuleSets {
		readonly static ILog log = LogManager.GetLogger(typeof(ItemContainerRuleSets));

		/// <summary>
		/// Set once in the constructor; Clear and Merge leave it untouched.
		/// </summary>
		private IItemContainerRule defaultRuleSet;
		private Dictionary<string, IItemContainerRule> ruleSets = new Dictionary<string, IItemContainerRule>();

		public ItemContainerRuleSets(IItemContainerRule defaultRuleSet) {
			this.defaultRuleSet = defaultRuleSet;
		}

		public void Clear() {
			if (log.IsInfoEnabled) log.Info("clear rules");
			ruleSets.Clear();
		}

		public void Set(string ruleSetName, IItemContainerRule ruleSet) {
			if (log.IsDebugEnabled) log.DebugFormat("set ruleset {0}", ruleSetName);
			// Setting a name that already exists replaces its rule.
			ruleSets[ruleSetName] = ruleSet;
		}

		public IItemContainerRule Get(string ruleSetName) {
			if (log.IsDebugEnabled) log.DebugFormat("get ruleset {0}", ruleSetName);
			// A name that is not registered, including one removed by Clear, falls back to the
			// default rule.
			return ruleSets.ContainsKey(ruleSetName) ? ruleSets[ruleSetName] : defaultRuleSet;
		}

		public void Merge(ItemContainerRuleSets newRuleSets) {
			// Names in newRuleSets override same-named entries here, and names that exist only
			// here are kept.
			foreach (var kv in newRuleSets.ruleSets) ruleSets[kv.Key] = kv.Value;
		}
	}
}
