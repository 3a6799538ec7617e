/*
 * Turns game actions into challenge-tracking increments. Every path ends in the uid overload of
 * Inc, which broadcasts one event carrying the body's unique id, the counter name and the amount.
 * The item helpers fan an item definition's loot or craft counter list out to one entity. The clan
 * helper fans one counter out to every member uid of a clan.
 */
using Artemis;
using SelleMex.Data.Item;

namespace SelleMex.Game.Helpers
{
    public static class ChallengeCounterHelper
    {
        /// <summary>
        /// Counter names passed as counterName to Inc and sent unchanged in the broadcast.
        /// </summary>
        public const string DONATION_VALUE = "donation_value";
        public const string LEVELS = "levels";
        public const string LEARN_ABILITIES = "learn_abilities";
        public const string RESPECT_GIVE_TO_PLAYER = "give_respect_player";
        public const string RESPECT_GIVE_TO_CLAN = "give_respect_clan";
        public const string RESPECT_GET_FROM_PLAYER = "get_respect_player";
        public const string CLAN_SOMEONE_JOINS = "clan_someone_joins";
        public const string ENDGAME_SURVIVE = "endgame_survive";
        public const string TOP3_CLAN = "top3_clan";
        public const string TOP3_ELEGANCY = "top3_elegance";
        public const string TOP3_EFFICIENCY = "top3_efficiency";
        public const string TOP3_SOLO = "top3_solo";
        public const string TOP10_CLAN = "top10_clan";
        public const string TOP10_ELEGANCY = "top10_elegance";
        public const string TOP10_EFFICIENCY = "top10_efficiency";
        public const string TOP10_SOLO = "top10_solo";

        /// <summary>
        /// A null entity is ignored, so callers can pass a body that may be missing.
        /// </summary>
        public static void Inc(Entity bodyEntity, string counterName, int inc)
        {
            if(bodyEntity != null) {
                ChallengeCounterHelper.Inc(bodyEntity.UniqueId, counterName, inc);
            }
        }

        /// <summary>
        /// The uid and amount are not checked; zero or negative increments are broadcast as given.
        /// </summary>
        public static void Inc(long bodyEntityUid, string counterName, int inc)
        {
            EventBus.Broadcast(EventBusEvent.CHALLENGE_TRACKING_INCREMENT, bodyEntityUid, counterName, inc);
        }

        public static void IncLootItem(ItemDefinition itemDef, int amount, Entity entity)
        {
            // A definition without loot counters yields no events. Otherwise each listed name gets
            // the full amount: two counters and amount 3 give two events of +3.
            if(itemDef.ChallengeLootCounters != null) {
                itemDef.ChallengeLootCounters.ForEach(
                    (counterName) => {
                        Inc(entity, counterName, amount);
                    });
            }
        }

        public static void IncCraftItem(ItemDefinition itemDef, int amount, Entity entity)
        {
            if(itemDef.ChallengeCraftCounters != null) {
                itemDef.ChallengeCraftCounters.ForEach(
                    (counterName) => {
                        Inc(entity, counterName, amount);
                    });
            }
        }

        /// <summary>
        /// A null clans object, an unknown clan id or a null member list each end the call
        /// silently. Otherwise every member uid gets the same increment, and a uid listed twice is
        /// counted twice.
        /// </summary>
        public static void IncClan(ASClans clans, int clanId, string counterName, int inc)
        {
            if(clans != null) {
                SelleMex.Data.Clan.Clan clan = clans.FindClan(clanId);
                if(clan != null) {
                    if (clan.MemberUniqueIds != null) {
                        clan.MemberUniqueIds.ForEach(
                            (uid) => {
                                Inc(uid, counterName, inc);
                            });
                    }
                }
            }
        }
    }
}
