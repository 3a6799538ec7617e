/*
 * Moves a player's opportunities from unknown to known on show events, and from known or tracked
 * to completed on triggers. It reads the group definitions given at construction and updates the
 * PlayerOpportunities passed to each call. Show picks entries by event name, completion state, an
 * optional equipment condition checked by IsCondition, and the group's rule for additional
 * entries.
 */
using System;
using log4net;
using Artemis;

namespace SelleMex.Data.Opportunities {
    public class OpportunityProcessor  {
        static readonly ILog log = LogManager.GetLogger (typeof(OpportunityProcessor));

        OpportunityDefinitions opportunities;

        public OpportunityProcessor (OpportunityDefinitions opportunities) {
            this.opportunities = opportunities;
        }

        /// <summary>
        /// Triggering an id that is neither known nor tracked does nothing, so an opportunity is
        /// completed only after it has been shown.
        /// </summary>
        public void Trigger (string id, PlayerOpportunities popts) {
            // mark event as triggered
            // the idea is that event should get completed when event is triggered only
            // new opportunities could be retrieved later though
            if (popts.IsKnown (id) || popts.IsTracked (id)) {
                popts.MarkCompleted (id);
            }
        }

        /// <summary>
        /// A null or empty condition passes. For a has_armor_ or has_weapon_ condition, the text is
        /// upper-cased and the suffix is parsed as an enum name, so has_armor_heavy looks up HEAVY.
        /// The prefix match is case-sensitive. A null body fails the condition and any other prefix
        /// returns false. Any exception is logged and returns false.
        /// </summary>
        public bool IsCondition (string condition, Body playerBody) {
            if (String.IsNullOrEmpty (condition)) {
                return true;
            }
            try {
                if (condition.StartsWith ("has_armor_")) {
                    var typeName = condition.ToUpper().Remove (0, "has_armor_".Length);
                    var armorType = (ArmorType)Enum.Parse (typeof(ArmorType), typeName);
                    return (playerBody != null) && (playerBody.Armor.Type == armorType);
                }
                if (condition.StartsWith ("has_weapon_")) {
                    var typeName = condition.ToUpper().Remove (0, "has_weapon_".Length);
                    var weaponType = (WeaponType)Enum.Parse (typeof(WeaponType), typeName);
                    return (playerBody != null) && (playerBody.Weapon.Type == weaponType);
                }
                return false;
            } catch (Exception e) {
                if (log.IsErrorEnabled) {
                    log.ErrorFormat ("condition {0} has an error: {1}", condition, e.Message);
                }
                return false;
            }
        }

        // get opportunity (if any) for show event
        public void Show (string showEvent, PlayerOpportunities popts, Body playerBody) {
            // Nothing new is shown once the known count has reached KnownOpportunityLimit.
            if (!popts.CanKnowNewOpportunities ()) {
                return;
            }
            if ((opportunities != null) && (opportunities.Groups != null)) {
                foreach (var group in opportunities.Groups) {
                    // group is no longer processed when at least one opportunity is known
                    if (!popts.IsAnyOfGroupKnown (group)) {
                        if (group.Entries != null) {
                            var allCompletedNonAdditional = popts.HasCompletedAllNonAdditionalFromGroup (group);
                            foreach (var entry in group.Entries) {
                                if (entry.ShowEvent != showEvent) {
                                    continue;
                                }
                                if (popts.IsCompleted (entry.Id)) {
                                    continue;
                                }
                                if (!IsCondition (entry.Condition, playerBody)) {
                                    continue;
                                }
                                if (popts.IsKnown (entry.Id)) {
                                    continue;
                                }
                                // A non-additional entry is always eligible, and an additional one
                                // only once every non-additional entry of its group is completed.
                                // After one entry is added the group is left, and if that reached
                                // the limit the whole call ends.
                                if (allCompletedNonAdditional || ((!allCompletedNonAdditional) && (!entry.IsAdditional))) {
                                    popts.AddKnown (entry.Id);
                                    if (popts.CanKnowNewOpportunities ()) {
                                        break;
                                    } else {
                                        return;
                                    }
                                }
                                // skip this entry if there are non-completed non-additional opportunities in group
                                // while this opportunity is additional
                            }
                        }
                    }
                }
            }
        }
    }
}
