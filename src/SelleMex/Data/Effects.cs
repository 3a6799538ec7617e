/*
 * Keeps an entity's effect list together with cached summaries of it: the earliest expiry time,
 * one Contains_ flag per tracked effect type, a type-only ShortList, and whether any effect ends
 * on cast. Every method here that adds or removes effects then calls
 * UpdateNextUntilTimeAndContainsFlags, so the caches match List; code that edits List directly
 * must call it too. Removals broadcast EFFECTS_REMOVE on the EventBus with the entity and effect
 * before each effect leaves the list. The list and caches are protobuf members, while TmpChanges
 * and RelativeTickLastChange are not serialized.
 */
using System;
using System.Collections.Generic;
using Artemis;
using ProtoBuf;
using SelleMex.Game;
using SelleMex.Game.Skills;
using UnityEngine;

namespace SelleMex.Data
{
    [ProtoContract]
    public class Effects
    {
        /// <summary>
        /// OverwriteList makes deserializing into an existing instance replace the list instead of
        /// appending to it.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<Effect> List;
        /// <summary>
        /// Earliest ActiveUntilTime in List, or 0 when the list is empty or null.
        /// </summary>
        [ProtoMember(2)]
        public double NextUntilTime;
        [ProtoMember(3)]
        public bool Contains_REFLECT;
        [ProtoMember(4)]
        public bool Contains_NEGATE;
        [ProtoMember(5)]
        public bool Contains_INVERSE_DMG;
        /// <summary>
        /// Not a ProtoMember, so it is lost in serialization and in Data.Copy.
        /// </summary>
        public int RelativeTickLastChange;
        /// <summary>
        /// The types of List's effects in list order, rebuilt on every cache update.
        /// </summary>
        [ProtoMember(6)]
        public List<EffectType> ShortList;
        [ProtoMember(7)]
        public bool Contains_DRAIN_LIFE;
        [ProtoMember(8)]
        public bool Contains_MEZZ;
        [ProtoMember(9)]
        public bool Contains_INVISIBILITY;
        [ProtoMember(10)]
        public bool Contains_EndsOnCast;
        [ProtoMember(11)]
        public bool Contains_CC_IMMUNE;

        /// <summary>
        /// Change counter bumped on each cache update and reset to 0 once it passes 10000.
        /// </summary>
        public int TmpChanges;

        public override string ToString()
        {
            return string.Format("[Effects List.Count={0}]", List != null ? List.Count : 0);
        }

        /// <summary>
        /// Creates List on first use, stores a skill instance id of 0 when skillInstance is null,
        /// appends the effect and refreshes the caches. Several effects of the same type can
        /// coexist.
        /// </summary>
        public void AddEffect(EffectType type, double untilTime, float factor, SkillInstance skillInstance, string onTriggered, bool endsOnCast, int param)
        {
            if (List == null) List = new List<Effect>();

            var effect = new Effect
            {
                Type = type,
                ActiveUntilTime = untilTime,
                Factor = factor,
                SkillInstanceId = skillInstance != null ? skillInstance.Id : 0,
                OnTriggered = onTriggered,
                EndsOnCast = endsOnCast,
                Param = param
            };


            List.Add(effect);

            UpdateNextUntilTimeAndContainsFlags();
        }

        /// <summary>
        /// Removes every effect whose ActiveUntilTime is at or before currentTime; an effect ending
        /// at 10.0 is removed at 10.0. Each removal is broadcast and, if removedEffects is given,
        /// appended to it. Caches are refreshed only when something was removed.
        /// </summary>
        public void RemoveInactiveEffects(Entity entity, double currentTime, List<Effect> removedEffects)
        {
            if (List == null) return;
            int removedCount = 0;
            for (int index = 0; index < List.Count; index++)
            {
                var e = List[index];
                if (e.ActiveUntilTime <= currentTime)
                {
                    EventBus.Broadcast(EventBusEvent.EFFECTS_REMOVE, entity, e);
                    List.RemoveAt(index);
                    // Stepping back after RemoveAt keeps the element that shifted into this slot
                    // from being skipped.
                    index--;
                    if (removedEffects != null)
                        removedEffects.Add(e);
                    removedCount ++;
                }
            }

            if (removedCount > 0)
            {
                UpdateNextUntilTimeAndContainsFlags();
            }
        }

        /// <summary>
        /// Same removal pattern for an arbitrary predicate, returning how many effects were removed
        /// (0 when List is null).
        /// </summary>
        public int RemoveEffectsWhere(Entity entity, Predicate<Effect> predicate, List<Effect> resultRemovedEffects)
        {
            int removedCount = 0;
            if (List != null)
            {
                for (int index = 0; index < List.Count; index++)
                {
                    var e = List[index];
                    if (predicate(e))
                    {
                        EventBus.Broadcast(EventBusEvent.EFFECTS_REMOVE, entity, e);
                        if (resultRemovedEffects != null)
                            resultRemovedEffects.Add(e);
                        List.RemoveAt(index);
                        index--;
                        removedCount++;
                    }
                }
            }

            if (removedCount > 0)
            {
                UpdateNextUntilTimeAndContainsFlags();
            }

            return removedCount;
        }
        
        /// <summary>
        /// Recomputes every cached summary from List, first resetting all flags and the expiry
        /// time.
        /// </summary>
        public void UpdateNextUntilTimeAndContainsFlags()
        {
            TmpChanges++;
            // Keeps the counter bounded: it cycles back to 0 after 10000.
            if (TmpChanges > 10000) TmpChanges = 0;

            NextUntilTime = 0;
            Contains_REFLECT = false;
            Contains_NEGATE = false;
            Contains_INVERSE_DMG = false;
            Contains_DRAIN_LIFE = false;
            Contains_MEZZ = false;
            Contains_INVISIBILITY = false;
            Contains_EndsOnCast = false;
            Contains_CC_IMMUNE = false;

            // Created lazily and cleared each time so it mirrors only the current list.
            if (ShortList == null) ShortList = new List<EffectType>();
            ShortList.Clear();

            if (List == null || List.Count == 0)
            {

                NextUntilTime = 0;
                return;
            }
            // Seeds the minimum with the first effect. For example, expiries 5, 3 and 8 give 3.
            NextUntilTime = List[0].ActiveUntilTime;

            for (int index = 0; index < List.Count; index++)
            {
                NextUntilTime = Math.Min(List[index].ActiveUntilTime, NextUntilTime);
                if (List[index].EndsOnCast)
                {
                    Contains_EndsOnCast = true;
                }

                var type = List[index].Type;
                // Only these seven types set a flag; any other type is still added to ShortList.
                switch (type)
                {
                    case EffectType.REFLECT:
                        Contains_REFLECT = true;
                        break;
                    case EffectType.NEGATE:
                        Contains_NEGATE = true;
                        break;
                    case EffectType.INVERSE_DMG:
                        Contains_INVERSE_DMG = true;
                        break;
                    case EffectType.DRAIN_LIFE:
                        Contains_DRAIN_LIFE = true;
                        break;
                    case EffectType.MEZZ:
                        Contains_MEZZ = true;
                        break;
                    case EffectType.INVISIBILITY:
                        Contains_INVISIBILITY = true;
                        break;
                    case EffectType.CC_IMMUNE:
                        Contains_CC_IMMUNE = true;
                        break;
                }
                
                ShortList.Add(type);
            }
        }


        /// <summary>
        /// Broadcasts a removal for each effect, then empties the list and refreshes the caches.
        /// With a null or empty list it does nothing, leaving the caches untouched.
        /// </summary>
        public void Clear(Entity entity)
        {
            if (List != null && List.Count > 0)
            {
                for (int index = 0; index < List.Count; index++)
                {
                    var e = List[index];
                    EventBus.Broadcast(EventBusEvent.EFFECTS_REMOVE, entity, e);
                }

                List.Clear();
                UpdateNextUntilTimeAndContainsFlags();
            }
        }
        
        /// <summary>
        /// Removes at most count matching effects in list order; count 2 with three matches removes
        /// the first two. The condition still runs on every element, and a count of 0 or less
        /// removes nothing.
        /// </summary>
        public int RemoveEffects(Entity entity, Func<Effect, bool> removeTrueCondition, int count, List<Effect> resultRemovedEffects = null)
        {
            int removedCount = 0;
            if (List != null)
            {
                for (int index = 0; index < List.Count; index++)
                {
                    var e = List[index];
                    if (removeTrueCondition(e) && count > 0)
                    {
                        EventBus.Broadcast(EventBusEvent.EFFECTS_REMOVE, entity, e);
                        if(resultRemovedEffects != null)
                            resultRemovedEffects.Add(e);
                        List.RemoveAt(index);
                        index--;
                        removedCount++;
                        count--;
                    }
                }

                
            }
            if (removedCount > 0)
            {
                UpdateNextUntilTimeAndContainsFlags();
            }
            return removedCount;
        }

        /// <summary>
        /// Type-based overload that delegates to the condition-based RemoveEffects.
        /// </summary>
        public int RemoveEffects(Entity entity, EffectType type, int count, List<Effect> resultRemovedEffects = null)
        {
            return RemoveEffects(entity, e => e.Type == type, count, resultRemovedEffects);
        }
        
        /// <summary>
        /// Largest Factor among effects of the given type, starting from 0. It returns 0 when none
        /// match or when all matching factors are negative.
        /// </summary>
        public float GetMaxFactor(EffectType effectType)
        {
            float max = 0;
            if (List != null && List.Count > 0)
            {
                for (int index = 0; index < List.Count; index++)
                {
                    if (List[index].Type == effectType)
                    {
                        max = Mathf.Max(max, List[index].Factor);
                    }
                }
            }
            return max;
        }
    }
}
