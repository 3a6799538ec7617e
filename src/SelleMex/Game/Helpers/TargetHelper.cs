/*
 * Turns a string of one-letter group codes into an ordered list of target groups, scores a
 * candidate entity by how early its group appears in that list, and builds a cone filter for shape
 * queries. Parsed orders are cached per string, so repeated lookups reuse one array.
 */
using UnityEngine;
using SelleMex.Data;
using System.Collections.Generic;
using UnityEngine.Assertions;
using Artemis;
using SelleMex.Data.Core;
using Artemis.System;
using SelleMex.Game.Skills;
using log4net;

namespace SelleMex.Game.Helpers
{
    public static class TargetHelper
    {
        private static ILog log = LogManager.GetLogger(typeof(TargetHelper));

        public enum TargetGroup : int
        {
            CLAN,
            PARTY,
            MOB,
            OTHER,
            SELF,
            NON_CHARACTER
        }

        /// <summary>
        /// Keyed by the exact string, so "cp" and "CP" get separate entries although they parse
        /// alike; each cached array is shared by every caller.
        /// </summary>
        static Dictionary<string, TargetGroup[]> groupOrderCache = new Dictionary<string, TargetGroup[]>();

        public static TargetGroup[] ParseTargetGroupOrderStringCached(string groupOrder)
        {
            if (groupOrderCache.ContainsKey(groupOrder))
                return groupOrderCache[groupOrder];
            TargetGroup[] res = ParseTargetGroupOrderString(groupOrder);
            groupOrderCache[groupOrder] = res;
            return res;
        }

        public static TargetGroup[] ParseTargetGroupOrderString(string groupOrder)
        {
            TargetGroup[] targetGroupOrder = new TargetGroup[groupOrder.Length];
            for (int i = 0; i < targetGroupOrder.Length; ++i)
            {
                // Each character yields one group, so the result has the string's length, and an
                // empty string gives an empty array.
                targetGroupOrder[i] = ParseTargetGroupOrderStringHelper(groupOrder[i]);
            }
            return targetGroupOrder;
        }

        private static TargetGroup ParseTargetGroupOrderStringHelper(char c)
        {
            if (c == 'c' || c == 'C')
            {
                return TargetGroup.CLAN;
            }
            else if (c == 'p' || c == 'P')
            {
                return TargetGroup.PARTY;
            }
            else if (c == 'm' || c == 'M')
            {
                return TargetGroup.MOB;
            }
            else if (c == 's' || c == 'S')
            {
                return TargetGroup.SELF;
            }
            else if (c == 'n' || c == 'N')
            {
                return TargetGroup.NON_CHARACTER;
            }
            else
            {
                // Any character other than c, p, m, s or n in either case maps to OTHER.
                return TargetGroup.OTHER;
            }
        }

        public static float SmartCalculateGroupPrio(Entity caster, Entity entity, TargetGroup[] groupOrder)
        {
            // Each position is worth 100 divided by the number of groups; an empty order gives 0
            // per step and can never match.
            float per = groupOrder.Length != 0 ? 100.0f / (float)(groupOrder.Length) : 0.0f;

            ACCharacter cha = entity.GetComponent<ACCharacter>();

            if (caster == null)
                return 0.0f;

            bool isSameClan = caster.IsSameClan(entity);
            bool isSameParty = caster.IsSameParty(entity);
            bool isNoPlayerCharacter = cha != null && !cha.IsPlayerCharacter;
            bool isSelf = caster.Id == entity.Id;
            // OTHER covers characters that are neither self, clan, party nor non-player. A target
            // can set several flags, and the earliest matching group in the order decides its
            // score.
            bool isOther = cha != null && !isSelf && !isSameClan && !isSameParty && !isNoPlayerCharacter;
            bool isNotCharacter = cha == null;

            for (int i = 0; i < groupOrder.Length; ++i)
            {
                TargetGroup tg = groupOrder[i];
                if ((tg == TargetGroup.CLAN && isSameClan) ||
                    (tg == TargetGroup.MOB && isNoPlayerCharacter) ||
                   (tg == TargetGroup.OTHER && isOther) ||
                   (tg == TargetGroup.SELF && isSelf) ||
                   (tg == TargetGroup.PARTY && isSameParty) ||
                   (tg == TargetGroup.NON_CHARACTER && isNotCharacter)) 
                {
                    // Example: the order "spm" gives per = 33.3, so self scores 100, party 66.7,
                    // mob 33.3, and an entity matching none of them scores 0.
                    return per * (groupOrder.Length - i);
                }
            }

            return 0.0f;
        }

        public static QuerySmartShapeFilter CreateShapeFilterCone(Vec2 pos, Vec2 direction, float radius, float angleInDeg)
        {
            float halfAngle = angleInDeg / 2.0f;

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("CreateShapeFilterCone {0} {1} {2} {3}", pos, direction, radius, angleInDeg);
            }
            return new QuerySmartShapeFilter((Entity e, Vec2 p) =>
            {
                // Keeps points whose direction from pos lies within half the cone angle of the
                // given direction, so a 90-degree cone accepts 45 degrees to either side.
                return Vec2.AngleInDegBetween(pos.To(p), direction) <= halfAngle;
            });
        }
    }
}
