/*
 * Registers a batch of C# closures as Lua globals so that scripts can work with item containers,
 * items, statistics, challenge counters, visual guides and a few world queries. Each registration
 * pushes a closure through PushAndStoreNativeCall and then names it with LuaNetSetGlobal, which
 * binds the value on top of the Lua stack, so the two calls must stay paired and in that order.
 * Inside a closure, arguments are read by stack position starting at 1 and logged at debug level.
 * They are often checked for nil and then handed to gameInterface, ChallengeCounterHelper or the
 * entity world, and many closures pop every argument before pushing results. The integer a closure
 * returns is the number of values the script receives, and nil inputs usually end in a warning
 * plus either no result or a default such as false or 0.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.System;
using FarseerPhysics.Dynamics;
using KeraLua;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Scripting;
using SelleMex.Game.Helpers;

namespace SelleMex.Game.Skills
{
    public partial class ScriptingSystemCore
    {
        #region game interface system side calls

        /// <summary>
        /// Builds every global in this block in one pass. env must already be a working Lua
        /// environment because each LuaNetSetGlobal writes into it right away, whereas
        /// gameInterface, itemDefMap and itemDefIdMap are only read later, when a script actually
        /// calls one of these functions.
        /// </summary>
        private void BindMoreGameInterface()
        {
            // Guarded so the info line is written once per binding pass, not per script call.
            if (log.IsInfoEnabled)
            {
                log.Info("binding more game interface");
            }

            // is any entity
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is read as an entity. The closure reads its arguments from env, not
                // from the state pointer l it receives, so both must refer to the same running
                // script state.
                var entity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("HasItemContainer {0}", entity);
                }

                // The stack height is read here but not used, and the entity argument stays on the
                // stack. That does not affect the result, because Lua takes the returned number of
                // values from the top, where the boolean is pushed next.
                LuaRegister.Lua.LuaGetTop(l);

                // Pushes the boolean from HasContainer with Push, so the script receives true or
                // false and never nil, as long as gameInterface returns normally.
                ScriptEngineUtils.Push(env, gameInterface.HasContainer(entity));

                // Exactly one value, the boolean just pushed, goes back to the script.
                return 1;
            })
            ;

            // Names the closure pushed just above. Any push or pop placed between
            // PushAndStoreNativeCall and this call would bind the wrong stack value to the global.
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "HasItemContainer");

            // AddItemContainer(entity, containerType, containerName)
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the entity that gets the new container; it is not null-checked
                // before gameInterface is called.
                var entity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                // The script passes a plain integer that is cast to ItemContainerType. C# accepts
                // any int in an enum cast, so an unknown number becomes an unnamed enum value
                // instead of an error.
                var containerType = (ItemContainerType)ScriptEngineUtils.ToInt(env, 2);

                // The third argument is passed on as the rule set string for the new container.
                var ruleSet = ScriptEngineUtils.ToReadableString(env, 3);

                // Argument 4 is converted to InteractionType with the same unchecked
                // integer-to-enum cast as the container type.
                var interactionType = (SelleMex.Data.InteractionType)ScriptEngineUtils.ToInt(env, 4);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AddItemContainer {0} {1} {2} {3}", entity, containerType, ruleSet, interactionType);
                }

                LuaRegister.Lua.LuaGetTop(l);

                // The container returned by AddItemContainer is pushed with PushObject, so the
                // script gets it as an object handle it can pass to the other container functions.
                ScriptEngineUtils.PushObject(env, gameInterface.AddItemContainer(entity, containerType, ruleSet, interactionType));
                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "AddItemContainer");

            // remove
            PushAndStoreNativeCall(env, (l) =>
            {
                // Only argument 1 is read; any extra arguments are ignored.
                var entity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveItemContainer {0}", entity);
                }

                LuaRegister.Lua.LuaGetTop(l);

                // Unlike most bindings here, the entity goes to RemoveItemContainer without a nil
                // check.
                gameInterface.RemoveItemContainer(entity);
                // Returns no values, so a script assigning the call's result gets nil.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "RemoveItemContainer");


            // destroy item
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the item first and the container holding it second; reversing them
                // makes both conversions target the wrong type.
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 1);
                var cont = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DestroyItem {0} {1}", item, cont);
                }

                // Both objects must be present. A missing one turns the call into a logged warning
                // with nothing destroyed and no error raised in the script.
                if (item != null && cont != null)
                {
                    gameInterface.DestroyItem(item, cont);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring DestroyItem with nil data");
                    }
                }

                // Pops as many values as the stack holds, clearing all arguments. Since the
                // closure returns 0, nothing is handed back either way.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "DestroyItem");

            // challenge counters item craft
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the item definition's string id, the count and the interacting
                // entity, in that order.
                var itemDefId = ScriptEngineUtils.ToReadableString(env, 1);
                var amount = ScriptEngineUtils.ToInt(env, 2);
                var interactor = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ChallengeIncCraftItemCounters {0} {1} {2}", itemDefId, amount, interactor);
                }

                // The string id is resolved through itemDefMap. The check below then covers both a
                // null definition and a nil interactor in a single branch.
                var itemDef = itemDefMap[itemDefId];

                if (itemDef != null && interactor != null)
                {
                    // Amount goes to the craft counters unchanged; no sign or range check is made
                    // here, so a zero or negative count is forwarded as is.
                    ChallengeCounterHelper.IncCraftItem(itemDef, amount, interactor);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring ChallengeIncCraftItemCounters with nil data");
                    }
                }

                // All arguments are popped after the counters are updated; no result is returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "ChallengeIncCraftItemCounters");

            // challenge counters item craft from id 
            PushAndStoreNativeCall(env, (l) =>
            {
                // Same argument layout as ChallengeIncCraftItemCounters: string id, count, entity.
                var itemDefId = ScriptEngineUtils.ToReadableString(env, 1);
                var amount = ScriptEngineUtils.ToInt(env, 2);
                var interactor = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ChallengeIncLootItemCounters {0} {1} {2}", itemDefId, amount, interactor);
                }

                // Resolved through itemDefMap exactly as in the craft binding; only the helper
                // called below differs.
                var itemDef = itemDefMap[itemDefId];

                if (itemDef != null && interactor != null)
                {
                    // Loot counters rather than craft counters are raised, with the same
                    // definition, amount and interactor.
                    ChallengeCounterHelper.IncLootItem(itemDef, amount, interactor);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring ChallengeIncLootItemCounters with nil data");
                    }
                }

                // Clears the arguments; no values are returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "ChallengeIncLootItemCounters");

            // create item
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the definition's string id, the stack count and the target
                // container.
                var itemDefId = ScriptEngineUtils.ToReadableString(env, 1);
                var amount = ScriptEngineUtils.ToInt(env, 2);
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("CreateItem {0} {1} {2}", itemDefId, amount, container);
                }

                // Stays null unless creation runs, which decides below whether a value is
                // returned.
                Data.Item.Item item = null;

                // The check is on the id string, not on the looked-up definition; whatever
                // itemDefMap yields for that id is passed straight into CreateItem.
                if (itemDefId != null && container != null)
                {
                    item = gameInterface.CreateItem(itemDefMap[itemDefId], amount, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring CreateItem with nil data");
                    }
                }

                // Arguments are cleared before the result is pushed, so the new item is the only
                // value above them when the count is returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // With nil inputs, or if CreateItem gives back null, no value is returned and the
                // script's assignment becomes nil.
                if (item != null)
                {
                    ScriptEngineUtils.PushObject(env, item);
                    return 1;
                }

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "CreateItem");

            // int DropOMatItemsIntoContainer(string dropOMatDefinition, int dropTableLevel, Vec2 pos, ItemContainer container)
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the drop table definition name, its level, a position and the
                // container that receives the drops.
                var dropOMatDefinition = ScriptEngineUtils.ToReadableString(env, 1);
                var dropTableLevel = ScriptEngineUtils.ToInt(env, 2);
                // The position is read with ToVec2, whereas ShowVisualGuide below uses
                // ToVec2OrZero for its position.
                var pos = ScriptEngineUtils.ToVec2(env, 3);
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 4);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DropOMatItemsIntoContainer {0} {1} {2} {3}", dropOMatDefinition, dropTableLevel, pos, container);
                }

                // No nil checks are made here; all four values go to gameInterface as read, and
                // its count is the only result.
                var droppedCount = gameInterface.DropOMatItemsIntoContainer(dropOMatDefinition, dropTableLevel, pos, container);

                // Arguments are removed before the count is pushed so the returned value is the
                // count itself.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Always returns one value, the number reported by DropOMatItemsIntoContainer.
                ScriptEngineUtils.PushAny(env, droppedCount);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "DropOMatItemsIntoContainer");

            // set container animation item
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container and argument 2 the item definition id used as its
                // animation override.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                var animItemDefId = ScriptEngineUtils.ToReadableString(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetContainerAnimationMoveItem {0} {1}", container, animItemDefId);
                }

                // Popping happens first; the values already copied into locals are unaffected.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (container != null)
                {
                    // The string is stored exactly as read, and GetContainerAnimationMoveItem
                    // later hands back the same value.
                    container.AnimationMoveItemOverride = animItemDefId;
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetContainerAnimationMoveItem with nil container");
                    }
                }

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetContainerAnimationMoveItem");

            // has enough
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument order is acting entity, container, definition id whose Costs are
                // checked, and a multiplier.
                var actingEntity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 2);

                var costItemDefinition = ScriptEngineUtils.ToReadableString(env, 3);

                // The multiplier scales every cost entry below; 1 checks the definition's costs
                // unchanged.
                var costMultiplier = ScriptEngineUtils.ToFloat(env, 4);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("HasInventoryOrContainerCosts {0} {1} {2} {3}", actingEntity, container, costItemDefinition, costMultiplier);
                }

                // Arguments are cleared up front, so the stack holds only what is pushed
                // afterwards.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                ItemDefinition costDef = null;
                // TryGetValue leaves costDef null for an unknown id, which sends the call to the
                // warning branch just as a nil entity or container would.
                itemDefMap.TryGetValue(costItemDefinition, out costDef);

                // All three values must be present before any cost is computed.
                if (actingEntity != null && container != null && costDef != null)
                {
                    // A new dictionary holds the scaled values, so the definition's own Costs are
                    // never modified by the multiplication.
                    Dictionary<string, int> costs = new Dictionary<string, int>();
                    foreach (var kvp in costDef.Costs)
                    {
                        // The scaled cost is cast to int after multiplying, so only the fraction of
                        // the product is dropped: a multiplier of 2.7 on a cost of 5 gives 13.
                        costs[kvp.Key] = (int)(costMultiplier * kvp.Value);
                    }

                    // The check runs against the scaled amounts, not the definition's raw costs.
                    bool enough = gameInterface.HasInventoryOrContainerCosts(actingEntity, container, costs);
                    // One boolean result is returned on this path.
                    ScriptEngineUtils.PushAny(env, enough);
                    return 1;
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring HasInventoryOrContainerCosts with nil container or actingEntity");
                    }
                    // Returning no value gives the script nil, not false. In Lua both are falsy,
                    // so a plain if-test treats a bad call the same as a failed check.
                    return 0;
                }
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "HasInventoryOrContainerCosts");

            // remove cost
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments mirror HasInventoryOrContainerCosts, so a script can pass the same
                // four values to the check and then to the removal.
                var actingEntity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 2);
                var costItemDefinition = ScriptEngineUtils.ToReadableString(env, 3);
                var costMultiplier = ScriptEngineUtils.ToFloat(env, 4);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveCostFromInventoryOrContainer {0} {1} {2} {3}", actingEntity, container, costItemDefinition, costMultiplier);
                }
                // Arguments are cleared before lookup; nothing is pushed later.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                ItemDefinition costDef = null;

                // An unknown id leaves costDef null and lands in the warning branch, so nothing is
                // removed.
                itemDefMap.TryGetValue(costItemDefinition, out costDef);

                if (actingEntity != null && container != null && costDef != null)
                {
                    Dictionary<string, int> costs = new Dictionary<string, int>();
                    foreach (var kvp in costDef.Costs)
                    {
                        // Same scaling as the cost check above: the product is cast to int, so 1.9
                        // times a cost of 3 removes 5. Keep both bindings
                        // computing costs identically or a check could pass for a different amount
                        // than is removed.
                        costs[kvp.Key] = (int)(kvp.Value * costMultiplier);
                    }

                    // Removes the scaled amounts from the entity's inventory or the container.
                    // What the call does when the amounts are not available is decided inside
                    // gameInterface.
                    gameInterface.RemoveCostsInventoryOrContainer(actingEntity, container, costs);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring RemoveCostFromInventoryOrContainer with nil container or actingEntity");
                    }
                }

                // Returns nothing on both branches, so scripts get no success flag and should run
                // the cost check first.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "RemoveCostFromInventoryOrContainer");

            // get container animation override item
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container whose stored override is read back.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetContainerAnimationMoveItem {0}", container);
                }

                // Arguments are cleared so the override becomes the only returned value.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (container != null)
                {
                    // Returns whatever SetContainerAnimationMoveItem last stored on this
                    // container.
                    ScriptEngineUtils.PushAny(env, container.AnimationMoveItemOverride);
                    return 1;
                }

                if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring GetContainerAnimationMoveItem with nil container");
                }

                // With a nil container the script receives no value, which reads as nil.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetContainerAnimationMoveItem");

            // set container slow loot
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container whose four slow-move flags are replaced.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                // Arguments 2 to 5 are four booleans: moving out of the container by its owner
                // side, out by others, into it by its owner side, and into it by others, as the
                // flag names give them.
                var fromHereMine = ScriptEngineUtils.ToBool(env, 2);
                var fromHereOther = ScriptEngineUtils.ToBool(env, 3);
                var intoHereMine = ScriptEngineUtils.ToBool(env, 4);
                var intoHereOther = ScriptEngineUtils.ToBool(env, 5);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetContainerSlowLoot {0} {1} {2} {3} {4}", container, fromHereMine, fromHereOther, intoHereMine, intoHereOther);
                }

                // Arguments are popped after conversion; the locals already hold the values.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // All four flags are overwritten together. To change one, a script must pass the
                // other three current values, for example from GetContainerSlowLoot.
                if (container != null)
                {
                    container.IsSlowMoveFromHereMine = fromHereMine;
                    container.IsSlowMoveFromHereOther = fromHereOther;
                    container.IsSlowMoveIntoHereMine = intoHereMine;
                    container.IsSlowMoveIntoHereOther = intoHereOther;
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetContainerSlowLoot with nil container");
                    }
                }

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetContainerSlowLoot");

            // get container slow loot
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container whose flags are read.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetContainerSlowLoot {0}", container);
                }

                // Arguments are cleared so exactly the four flag values are returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (container != null)
                {
                    ScriptEngineUtils.PushAny(env, container.IsSlowMoveFromHereMine);
                    ScriptEngineUtils.PushAny(env, container.IsSlowMoveFromHereOther);
                    ScriptEngineUtils.PushAny(env, container.IsSlowMoveIntoHereMine);
                    ScriptEngineUtils.PushAny(env, container.IsSlowMoveIntoHereOther);

                    // Returns four booleans in the order SetContainerSlowLoot takes them, so
                    // SetContainerSlowLoot(c, GetContainerSlowLoot(c)) writes back the same flags,
                    // because a call as the last Lua argument expands to all its results.
                    return 4;
                }

                if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring GetContainerSlowLoot with nil container");
                }

                // A nil container yields no values, so all four targets of a multiple assignment
                // become nil.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetContainerSlowLoot");

            // close container on all entities - cause close event
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container to close for every entity that has it open.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("CloseContainerOnAllEntities {0}", container);
                }

                // The stack is cleared before acting; no result follows.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (container != null)
                {
                    // Closing is left to gameInterface; this binding only filters out a nil
                    // container.
                    gameInterface.CloseContainerOnAllEntities(container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring CloseContainerOnAllEntities with nil container");
                    }
                }

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "CloseContainerOnAllEntities");

            // set container max weight
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the container and the new maximum weight as a float.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);
                var weight = ScriptEngineUtils.ToFloat(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetContainerMaxWeight {0} {1}", container, weight);
                }

                // Arguments are cleared first; no result is returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (container != null)
                {
                    // The value is stored without any range check, so 0 or a negative number is
                    // kept as given and is what GetContainerWeight reports as the maximum.
                    container.MaxCapacityWeight = weight;
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetContainerWeight with nil container");
                    }
                }

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetContainerMaxWeight");

            // get max capacity and current capacity
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container to measure.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetContainerWeight {0}", container);
                }

                // Arguments are popped so the two weights are the only returned values.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (container != null)
                {
                    // The world is fetched on every call; the current load is computed live by the
                    // ASItems system from the container's contents.
                    var world = gameInterface.GetEntityWorld();

                    var weightLoad = world.SystemManager.GetSystem<ASItems>().
                        CalculateWeightOfContainerContent(container);
                    // The maximum is the stored field, the same one SetContainerMaxWeight writes.
                    var weightTotal = container.MaxCapacityWeight;

                    ScriptEngineUtils.PushAny(env, weightLoad);
                    ScriptEngineUtils.PushAny(env, weightTotal);

                    // Two results, load first and maximum second. A container holding 12.5 with a
                    // maximum of 50 returns 12.5, 50.
                    return 2;
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetContainerWeight with nil container");
                    }
                }

                // Nil container gives no values, so both assignment targets in the script become
                // nil.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetContainerWeight");

            // is container accessible
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container and argument 2 the entity trying to open it.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                // The opening entity is not checked for nil; it is passed to CanOpenContainer as
                // read.
                var openingEntity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("CanOpenContainer {0} {1}", container, openingEntity);
                }

                // Arguments are cleared before the single boolean is pushed.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Defaults to false so a nil container still produces a boolean, never nil.
                var can = false;
                if (container != null)
                {
                    can = gameInterface.CanOpenContainer(container, openingEntity);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetContainerContent with nil container");
                    }
                }

                // Always exactly one boolean result.
                ScriptEngineUtils.PushAny(env, can);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "CanOpenContainer");

            // get container content

            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container whose content summary is requested.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetContainerContent {0}", container);
                }

                // Arguments are cleared first so the returned table is the only value.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // The content comes back as a string-to-int dictionary; it stays null when the
                // container is nil.
                Dictionary<string, int> items = null;
                if (container != null)
                {
                    items = gameInterface.GetContainerContent(container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetContainerContent with nil container");
                    }
                }

                // If gameInterface returns null, or the container was nil, the script receives
                // nothing, which reads as nil rather than an empty table.
                if (items != null)
                {
                    // PushAny turns the dictionary into a single value for the script.
                    ScriptEngineUtils.PushAny(env, items);
                    return 1;
                }

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetContainerContent");

            // get container items

            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container whose item objects are listed.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetContainerItems {0}", container);
                }

                // Arguments are popped before the list is pushed.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                List<Item> items = null;
                if (container != null)
                {
                    // Unlike GetContainerContent this returns the Item objects themselves, which
                    // scripts can pass to the item setters and movers.
                    items = gameInterface.GetContainerItems(container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetContainerItems with nil container");
                    }
                }

                if (items != null)
                {
                    // Cast<object>() adapts the item list to PushListOfAnyToStack, which pushes it
                    // as one list value.
                    ScriptEngineUtils.PushListOfAnyToStack(env, items.Cast<object>());
                    return 1;
                }

                // Nil container, or a null list, gives no result.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetContainerItems");


            // get self context
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the entity whose script context is wanted.
                var interactor = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);

                SelleMex.Data.Scripting.Context context = null;

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetEntityContext {0}", interactor);
                }

                if (interactor != null)
                {
                    // The context comes only from an ACScript component; an entity without one
                    // leaves context null.
                    var scriptComponent = interactor.GetComponent<ACScript>();
                    if (scriptComponent != null)
                    {
                        context = scriptComponent.Context;
                    }
                }

                // The warning covers a nil entity, a missing component and a component whose
                // Context is null.
                if (context == null)
                {
                    if (log.IsWarnEnabled)
                    {
                        log.WarnFormat("cant get context from {0}", interactor);
                    }
                }

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // The context is pushed even when null, so this binding always returns one value.
                ScriptEngineUtils.PushAny(env, context);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetEntityContext");


            // interactor opens container via game code,  triggers next interaction node
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the interacting entity and argument 2 the container it opens.
                var interactor = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);

                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("OpenContainerAtEntity {0} {1}", interactor, container);
                }

                // Arguments are cleared before the boolean is pushed.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Defaults to false so nil inputs still return a boolean.
                var success = false;

                if (interactor != null && container != null)
                {
                    // The boolean reports what gameInterface.OpenContainerAtEntity returned.
                    success = gameInterface.OpenContainerAtEntity(interactor, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetContainerContent with nil container or interactor");
                    }
                }

                // Always one boolean result.
                ScriptEngineUtils.PushAny(env, success);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "OpenContainerAtEntity");

            // interactor get open container at entity by type
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the entity; argument 2 an integer cast to ItemContainerType
                // without range checking.
                var interactor = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var containerType = (Data.Item.ItemContainerType)ScriptEngineUtils.ToInt(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetOpenContainerOfType {0} {1}", interactor, containerType);
                }

                // Arguments are cleared so the container is the only pushed value.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (interactor != null)
                {
                    // The lookup result is pushed as returned, so a missing open container of that
                    // type reaches the script through PushAny, not as an absent result.
                    ScriptEngineUtils.PushAny(env, gameInterface.GetOpenContainerOfType(interactor, containerType));
                    return 1;
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetOpenContainerOfType with nil container or interactor");
                    }
                }

                // Only a nil entity leads here, and it yields no values.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetOpenContainerOfType");

            // interactor tries to learn a skill from a pattern item
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the learner, the container holding the pattern item, and the
                // pattern item's definition id.
                var interactor = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var from = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 2);
                var itemDefId = ScriptEngineUtils.ToReadableString(env, 3);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("TryToLearnSkillFromPatternItem {0} {1} {2}", interactor, from, itemDefId);
                }

                // Arguments are popped first; only the success flag follows.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (interactor != null && from != null)
                {
                    // The definition is found by a linear search over the blackboard's definitions
                    // comparing IniFileId, not through itemDefMap. An unmatched id leaves it null
                    // and it is still passed on.
                    var definition = BlackBoardExtension.GetItemDefinitions(EntitySystem.BlackBoard).Definitions.FirstOrDefault(def => def.IniFileId == itemDefId);

                    // The definition's presence is not checked here; gameInterface receives it as
                    // found.
                    var success = gameInterface.TryToLearnSkillFromPatternItem(interactor, from, definition);

                    // Success is pushed with Push as a boolean; one result.
                    ScriptEngineUtils.Push(env, success);

                    return 1;
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring TryToLearnSkillFromPatternItem with nil container or interactor");
                    }
                }

                // A nil entity or container yields no values, which reads as nil.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "TryToLearnSkillFromPatternItem");

            // move item
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the item, its current container and the destination container.
                var item = ScriptEngineUtils.ToObject<Item>(env, 1);
                var from = ScriptEngineUtils.ToObject<ItemContainer>(env, 2);
                var to = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MoveItem {0} {1} {2}", item, from, to);
                }
                // All three must be present, otherwise a warning is logged and nothing moves.
                if (item != null && from != null && to != null)
                {
                    gameInterface.MoveItem(item, from, to);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring MoveItem with nil data");
                    }
                }

                // Arguments are cleared after the move; no result is returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "MoveItem");

            // move all
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the source and destination containers.
                var from = ScriptEngineUtils.ToObject<ItemContainer>(env, 1);
                var to = ScriptEngineUtils.ToObject<ItemContainer>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MoveAllItems {0} {1}", from, to);
                }
                // Both containers are required. gameInterface decides how items are moved; this
                // binding only filters out nil.
                if (from != null && to != null)
                {
                    gameInterface.MoveAllItems(from, to);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring MoveItem with nil data");
                    }
                }

                // The stack is cleared; no value is returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "MoveAllItems");

            // move all of type
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are source, destination and the item type string that selects which
                // items move.
                var from = ScriptEngineUtils.ToObject<ItemContainer>(env, 1);
                var to = ScriptEngineUtils.ToObject<ItemContainer>(env, 2);
                var type = ScriptEngineUtils.ToReadableString(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MoveAllItemsOfType {0} {1} {2}", from, to, type);
                }

                // Only the two containers are checked; a nil type string simply never equals a
                // definition's Type, so nothing would match.
                if (from != null && to != null)
                {
                    // Items without a definition are skipped, and the comparison is C# string
                    // equality, which is case-sensitive: type "Food" moves items whose definition
                    // Type is exactly "Food" but not "food".
                    gameInterface.MoveAllItemsWhere(from, to, (item, def) => def != null && def.Type == type);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring MoveAllItemsOfType with nil data");
                    }
                }

                // Arguments are cleared after the move; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "MoveAllItemsOfType");

            // “MoveAllItemsIfPossible"
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the source and destination containers, as in MoveAllItems.
                var from = ScriptEngineUtils.ToObject<ItemContainer>(env, 1);
                var to = ScriptEngineUtils.ToObject<ItemContainer>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MoveAllItemsIfPossible {0} {1}", from, to);
                }
                // Both must be present. The difference from MoveAllItems lies in the gameInterface
                // method called, not in this binding.
                if (from != null && to != null)
                {
                    gameInterface.MoveAllItemsIfPossible(from, to);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring MoveItem with nil data");
                    }
                }

                // Arguments are cleared; nothing is returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "MoveAllItemsIfPossible");

            // get interactable container owner
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container whose owning entity is wanted.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetEntityFromContainer {0}", container);
                }

                // Stays null when the container is nil.
                Artemis.Entity ent = null;
                if (container != null)
                {
                    ent = gameInterface.GetEntityFromContainer(container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetEntityFromContainer with nil container");
                    }
                }

                // Arguments are cleared so the entity is the only value pushed.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Pushed even when null, so one value is always returned.
                ScriptEngineUtils.PushAny(env, ent);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetEntityFromContainer");


            // SetContainerTitleAndSubtitle 

            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the container, its title and its subtitle.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);
                var title = ScriptEngineUtils.ToReadableString(env, 2);
                var subTitle = ScriptEngineUtils.ToReadableString(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetContainerTitleAndSubtitle {0} {1} {2}", container, title, subTitle);
                }

                // The three values go to gameInterface without a nil check on the container.
                gameInterface.SetContainerTitleAndSubtitle(container, title, subTitle);

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                ScriptEngineUtils.PushAny(env, container);

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetContainerTitleAndSubtitle");

            // SetOrCreateSecretStashAtMulti

            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the owner entity and argument 2 the interacting entity.
                var owner = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var interactor = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetOrCreateSecretStashAtMulti {0} {1}", owner, interactor);
                }

                Data.Item.ItemContainer container = null;

                // Both entities are required; otherwise the container stays null.
                if (owner != null && interactor != null)
                {
                    // The returned container, whether found or created, is what the script
                    // receives.
                    container = gameInterface.SetOrCreateSecretStashAtMulti(owner, interactor);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetOrCreateSecretStashAtMulti with nil entity");
                    }
                }

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Pushed even when null, so the script always gets one value.
                ScriptEngineUtils.PushAny(env, container);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetOrCreateSecretStashAtMulti");

            // SetOrCreateSecretStashAt
            PushAndStoreNativeCall(env, (l) =>
            {
                // Same arguments as SetOrCreateSecretStashAtMulti; only the gameInterface method
                // differs.
                var owner = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var interactor = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetOrCreateSecretStashAt {0} {1}", owner, interactor);
                }

                Data.Item.ItemContainer container = null;

                if (owner != null && interactor != null)
                {
                    // Both entities must be present; the container comes back from gameInterface.
                    container = gameInterface.SetOrCreateSecretStashAt(owner, interactor);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetOrCreateSecretStashAt with nil entity");
                    }
                }

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Always one value, null when the inputs were nil.
                ScriptEngineUtils.PushAny(env, container);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetOrCreateSecretStashAt");


            // GetContainerFromEntity
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the entity that owns the container.
                var owner = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);

                // Argument 2 is cast to ItemContainerType with no check that the integer names a
                // defined value.
                var containerType = (Data.Item.ItemContainerType)ScriptEngineUtils.ToInt(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetContainerFromEntity {0} {1}", owner, containerType);
                }

                Data.Item.ItemContainer container = null;

                if (owner != null)
                {
                    // Looks up the entity's container of that type through gameInterface.
                    container = gameInterface.GetContainerFromEntity(owner, containerType);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetContainerFromEntity with nil entity");
                    }
                }

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Always one value, null when the entity was nil or gameInterface found none.
                ScriptEngineUtils.PushAny(env, container);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetContainerFromEntity");

            // GetAnyContainerFromEntity
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the entity; no type is given, unlike GetContainerFromEntity.
                var owner = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetAnyContainerFromEntity {0}", owner);
                }

                Data.Item.ItemContainer container = null;

                if (owner != null)
                {
                    // gameInterface picks which of the entity's containers to return.
                    container = gameInterface.GetAnyContainerFromEntity(owner);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring GetAnyContainerFromEntity with nil entity");
                    }
                }

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Always one value, possibly null.
                ScriptEngineUtils.PushAny(env, container);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetAnyContainerFromEntity");

            // set item stacks
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the item, the new stack count and the container holding the item.
                var item = ScriptEngineUtils.ToObject<Item>(env, 1);
                // The integer is the item's new stack count, not a change to it.
                var stacks = ScriptEngineUtils.ToInt(env, 2);
                var container = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemStacks {0} {1} {2}", item, stacks, container);
                }

                // The item and its container must both be present; the stack count itself is not
                // range-checked here, so 0 or a negative count is forwarded.
                if (item != null && container != null)
                {
                    gameInterface.SetItemStacks(item, stacks, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetItemStacks with nil data");
                    }
                }

                // Arguments are popped after the update; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetItemStacks");

            // set item level
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments follow the same item, value, container order as SetItemStacks.
                var item = ScriptEngineUtils.ToObject<Item>(env, 1);
                // Passed on as the item's new level together with the item's container.
                var level = ScriptEngineUtils.ToInt(env, 2);
                var container = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemLevel {0} {1} {2}", item, level, container);
                }

                // Both objects must be present; the level is passed on without a range check.
                if (item != null && container != null)
                {
                    gameInterface.SetItemLevel(item, level, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetItemLevel with nil data");
                    }
                }

                // Arguments are cleared; nothing is returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetItemLevel");

            // remove items that provide ini file id with param
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the container, the Provides id to match and the integer Param to
                // match.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);
                var providesDefinitionId = ScriptEngineUtils.ToReadableString(env, 2);
                // The integer is compared to each item's Param, not used as a count.
                var param = ScriptEngineUtils.ToInt(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveItemsThatProvidesWithParam {0} {1} {2}", container, providesDefinitionId, param);
                }

                // An item is removed only when both its definition's Provides equals the string
                // and its Param equals the number: ("key", 7) removes items providing "key" with
                // Param 7 and leaves those with Param 8.
                gameInterface.RemoveItemFromContainerWhere(container, (item, itemDef) => itemDef.Provides == providesDefinitionId && item.Param == param);

                // Arguments are popped after removal; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "RemoveItemsThatProvidesWithParam");

            // add item 
            PushAndStoreNativeCall(env, (l) =>
            {
                // Same container, Provides id and Param arguments as the removal above, plus a
                // creator name at position 4.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);
                var providesDefinitionId = ScriptEngineUtils.ToReadableString(env, 2);
                var param = ScriptEngineUtils.ToInt(env, 3);
                var name = ScriptEngineUtils.ToReadableString(env, 4);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveItemsThatProvidesWithParam {0} {1} {2} {3}", container, providesDefinitionId, param, name);
                }

                // Definitions come from the blackboard, not from itemDefMap, because the search is
                // by Provides rather than by id.
                var defs = BlackBoardExtension.GetItemDefinitions(EntitySystem.BlackBoard).Definitions;

                // Takes the first definition in list order whose Provides matches; if several
                // definitions provide the same id, list order decides which is created.
                var def = defs.FirstOrDefault(it => it.Provides == providesDefinitionId);

                if (def != null)
                {
                    // Exactly one item is created per call.
                    var item = gameInterface.CreateItem(def, 1, container);
                    // Param and creator name are set after creation, and the notification that
                    // follows runs after both, so the update it sends reflects the final values.
                    item.Param = param;
                    item.NameCreator = name;

                    // notify
                    gameInterface.NotifyItemUpdate(item, container);
                }
                else
                {
                    // If no definition provides the id, nothing is created and only a warning is
                    // logged.
                    if (log.IsWarnEnabled)
                    {
                        log.WarnFormat("no item definition found that provides {0}", providesDefinitionId);
                    }
                }

                // Arguments are cleared; the new item is not returned to the script.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;

            })
            ;
            // Pairs with RemoveItemsThatProvidesWithParam: an item added with a given Provides id
            // and Param is the one that removal call matches.
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "AddItemThatProvidesWithParam");


            // remove items that provide ini file id with param ENTITYUID
            PushAndStoreNativeCall(env, (l) =>
            {
                // Same layout as RemoveItemsThatProvidesWithParam, except argument 3 is an entity
                // uid given as a string.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);
                var providesDefinitionId = ScriptEngineUtils.ToReadableString(env, 2);
                var param = ScriptEngineUtils.ToReadableString(env, 3);
                var uid = 0L;

                // A uid that fails to parse falls back to 0. "98765" becomes 98765, while "abc" or
                // a missing value becomes 0, and then only items whose uid is 0 match.
                if (long.TryParse(param, out uid) == false)
                {
                    uid = 0;
                }

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveItemsThatProvidesWithParamEntityUid {0} {1} {2}", container, providesDefinitionId, param);
                }

                // Matches on the definition's Provides and the item's ParamEntityUniqueId
                // together, as the integer version does with Param.
                gameInterface.RemoveItemFromContainerWhere(container, (item, itemDef) => itemDef.Provides == providesDefinitionId && item.ParamEntityUniqueId == uid);

                // Arguments are cleared; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "RemoveItemsThatProvidesWithParamEntityUid");

            // add item 
            PushAndStoreNativeCall(env, (l) =>
            {
                // Same arguments as AddItemThatProvidesWithParam, except argument 3 is an entity
                // uid as a string.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);
                var providesDefinitionId = ScriptEngineUtils.ToReadableString(env, 2);
                var param = ScriptEngineUtils.ToReadableString(env, 3);
                var name = ScriptEngineUtils.ToReadableString(env, 4);
                var uid = 0L;

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AddItemThatProvidesWithParamEntityUid {0} {1} {2} {3}", container, providesDefinitionId, param, name);
                }

                // An unparsable uid is stored as 0, the same fallback the removal uses, so the two
                // stay consistent for bad input.
                if (long.TryParse(param, out uid) == false)
                {
                    uid = 0;
                }

                var defs = BlackBoardExtension.GetItemDefinitions(EntitySystem.BlackBoard).Definitions;

                // First definition in list order whose Provides matches, as in the integer
                // variant.
                var def = defs.FirstOrDefault(it => it.Provides == providesDefinitionId);

                if (def != null)
                {
                    // One item is created and then given the uid and creator name before the
                    // update notification.
                    var item = gameInterface.CreateItem(def, 1, container);
                    item.ParamEntityUniqueId = uid;
                    item.NameCreator = name;

                    // notify
                    gameInterface.NotifyItemUpdate(item, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.WarnFormat("no item definition found that provides {0}", providesDefinitionId);
                    }
                }

                // Arguments are cleared; the created item is not returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "AddItemThatProvidesWithParamEntityUid");

            // remove item 
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the container and argument 2 the item to remove.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveItemFromContainer {0} {1}", container, item);
                }

                // Matches by Id, so the container's item with the same Id is removed even if the
                // script holds a different object for it. The item argument is dereferenced inside
                // the predicate without a separate nil check.
                gameInterface.RemoveItemFromContainerWhere(container, (it, itemDef) => it.Id == item.Id);

                // Arguments are cleared; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "RemoveItemFromContainer");

            // item get details
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the item to describe.
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetItemDetails {0}", item);
                }

                // Arguments are popped so only the detail values are returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                if (item != null)
                {
                    ScriptEngineUtils.Push(env, item.Id);
                    // itemDefIdMap maps the item's DefinitionId to its definition, whose IniFileId
                    // is the string id the other bindings accept.
                    ScriptEngineUtils.Push(env, itemDefIdMap[item.DefinitionId].IniFileId);
                    ScriptEngineUtils.Push(env, item.Stacks);
                    ScriptEngineUtils.Push(env, item.Level);
                    ScriptEngineUtils.Push(env, item.Param);
                    ScriptEngineUtils.Push(env, item.ParamFloat);
                    ScriptEngineUtils.Push(env, item.ParamFloat2);
                    ScriptEngineUtils.Push(env, item.ParamString);
                    // A uid of 0 is returned as nil; anything else as a decimal string, so
                    // 123456789012 becomes "123456789012", the form the EntityUid bindings parse
                    // back with long.TryParse.
                    ScriptEngineUtils.Push(env, item.ParamEntityUniqueId == uint.MinValue ? null : "" + item.ParamEntityUniqueId);
                    // Nine values in this order: id, definition id string, stacks, level, Param,
                    // ParamFloat, ParamFloat2, ParamString and the entity uid string.
                    return 9;
                }

                // A nil item returns nothing, so all nine script targets become nil.
                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "GetItemDetails");



            // item set param
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the item, the new integer Param and the item's container.
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 1);
                var param = ScriptEngineUtils.ToInt(env, 2);
                var container = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemParam {0} {1} {2}", item, param, container);
                }
                // Both objects are required; the integer is passed on as is.
                if (item != null && container != null)
                {
                    gameInterface.SetItemParam(item, param, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetItemParam with nil data");
                    }
                }
                // Arguments are cleared after the call; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));


                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetItemParam");

            // item set param float
            PushAndStoreNativeCall(env, (l) =>
            {
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 1);
                // Argument 2 is read as a float for ParamFloat.
                var param = ScriptEngineUtils.ToFloat(env, 2);
                var container = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemParamFloat {0} {1} {2}", item, param, container);
                }
                // Item and container are required; otherwise only a warning is logged.
                if (item != null && container != null)
                {
                    gameInterface.SetItemParamFloat(item, param, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetItemParamFloat with nil data");
                    }
                }
                // Arguments are popped; nothing returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));


                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetItemParamFloat");

            // item set param float 2
            PushAndStoreNativeCall(env, (l) =>
            {
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 1);
                // Argument 2 is a float for the second float parameter.
                var param = ScriptEngineUtils.ToFloat(env, 2);
                var container = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemParamFloat2 {0} {1} {2}", item, param, container);
                }
                // Same checks as SetItemParamFloat; only the target field differs.
                if (item != null && container != null)
                {
                    gameInterface.SetItemParamFloat2(item, param, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetItemParamFloat2 with nil data");
                    }
                }
                // Arguments are popped; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));


                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetItemParamFloat2");

            // item set param name creator
            PushAndStoreNativeCall(env, (l) =>
            {
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 1);
                // Argument 2 is the creator name string.
                var param = ScriptEngineUtils.ToReadableString(env, 2);
                var container = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemNameCreator {0} {1} {2}", item, param, container);
                }
                // The name string itself is not checked; only item and container must be present.
                if (item != null && container != null)
                {
                    gameInterface.SetItemNameCreator(item, param, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetItemNameCreator with nil data");
                    }
                }
                // Arguments are cleared; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));


                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetItemNameCreator");

            // item set param string
            PushAndStoreNativeCall(env, (l) =>
            {
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 1);
                // Argument 2 is the string parameter value.
                var param = ScriptEngineUtils.ToReadableString(env, 2);
                var container = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemParamString {0} {1} {2}", item, param, container);
                }
                // Item and container are required; the string is passed through unchanged.
                if (item != null && container != null)
                {
                    gameInterface.SetItemParamString(item, param, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetItemParamString with nil data");
                    }
                }
                // Arguments are popped; nothing returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));


                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetItemParamString");

            // item set param entity uid
            PushAndStoreNativeCall(env, (l) =>
            {
                var item = ScriptEngineUtils.ToObject<Data.Item.Item>(env, 1);
                // The uid arrives as a string, the same form GetItemDetails hands out.
                var param = ScriptEngineUtils.ToReadableString(env, 2);
                var container = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemParamEntityUid {0} {1} {2}", item, param, container);
                }
                var uid = 0L;

                // Unparsable text falls back to 0, which GetItemDetails then reports as nil.
                if (long.TryParse(param, out uid) == false)
                {
                    uid = 0;
                }

                // Parsing happens before this check, so bad text is turned into 0 even when the
                // call is later ignored.
                if (item != null && container != null)
                {
                    gameInterface.SetItemParamEntityUid(item, uid, container);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring SetItemParamEntityUid with nil data");
                    }
                }
                // Arguments are popped; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetItemParamEntityUid");

            // add more statistics for interactor
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the entity, the statistic key and the amount added to it.
                var actingEntity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var keyString = ScriptEngineUtils.ToReadableString(env, 2);
                var amount = ScriptEngineUtils.ToFloat(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("StatisticsCharacterInc {0} {1} {2}", actingEntity, keyString, amount);
                }

                // No nil checks are made, and arguments are not popped; returning 0 still means
                // the script gets no values.
                gameInterface.StatisticsCharacterInc(actingEntity, keyString, amount);

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "StatisticsCharacterInc");

            // add more statistics for clan
            PushAndStoreNativeCall(env, (l) =>
            {
                // The clan is given by integer id rather than by entity.
                var clanId = ScriptEngineUtils.ToInt(env, 1);
                var keyString = ScriptEngineUtils.ToReadableString(env, 2);
                var amount = ScriptEngineUtils.ToFloat(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("StatisticsClanInc {0} {1} {2}", clanId, keyString, amount);
                }

                // Values are passed through unchecked; the clan statistic is increased by amount.
                gameInterface.StatisticsClanInc(clanId, keyString, amount);

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "StatisticsClanInc");

            // set statistics for character
            PushAndStoreNativeCall(env, (l) =>
            {
                // The character is identified by a string that must hold an integer id.
                var characterId = ScriptEngineUtils.ToReadableString(env, 1);
                var keyString = ScriptEngineUtils.ToReadableString(env, 2);
                var amount = ScriptEngineUtils.ToFloat(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("StatisticsCharacterSet {0} {1} {2}", characterId, keyString, amount);
                }

                // long.Parse throws for text that is not an integer, unlike the TryParse fallback
                // to 0 used by the entity uid bindings, so the id must be a valid number.
                gameInterface.StatisticsCharacterSet(long.Parse(characterId), keyString, amount);

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "StatisticsCharacterSet");

            // set more statistics for clan
            PushAndStoreNativeCall(env, (l) =>
            {
                // Clan id is an integer, as in StatisticsClanInc.
                var clanId = ScriptEngineUtils.ToInt(env, 1);
                var keyString = ScriptEngineUtils.ToReadableString(env, 2);
                var amount = ScriptEngineUtils.ToFloat(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("StatisticsClanSet {0} {1} {2}", clanId, keyString, amount);
                }

                // Sets the clan statistic to amount rather than adding to it.
                gameInterface.StatisticsClanSet(clanId, keyString, amount);

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "StatisticsClanSet");

            // visual marker
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the owning entity, the marker group, the marker id, an optional
                // target entity, a position, a distance and an angle.
                var owner = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var markerGroup = ScriptEngineUtils.ToReadableString(env, 2);
                var markerId = ScriptEngineUtils.ToReadableString(env, 3);
                var target = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 4);
                // The position is read with ToVec2OrZero, unlike the ToVec2 used by
                // DropOMatItemsIntoContainer.
                var position = ScriptEngineUtils.ToVec2OrZero(env, 5);
                var distance = ScriptEngineUtils.ToFloat(env, 6);
                var angle = ScriptEngineUtils.ToFloat(env, 7);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ShowVisualGuide {0} {1} {2} {3} {4} {5} {6}", owner, markerGroup, markerId, target, position, distance, angle);
                }

                // All seven values go to gameInterface unchecked, so nil owner or target handling
                // is left to it.
                gameInterface.ShowVisualGuide(owner, markerGroup, markerId, target, position, distance, angle);

                // Arguments are cleared after the call; nothing is returned.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "ShowVisualGuide");

            // remove visual marker
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument 1 is the owner entity and argument 2 the group whose markers are
                // removed, the same group string ShowVisualGuide takes.
                var owner = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var markerGroup = ScriptEngineUtils.ToReadableString(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveVisualGuides {0} {1}", owner, markerGroup);
                }

                // Removal is by group, so every marker shown under that group for the owner is
                // targeted by one call.
                gameInterface.RemoveVisualGuides(owner, markerGroup);

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "RemoveVisualGuides");

            // has any items at container - by itemdef
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the container, the definition's string id and the amount to check
                // for.
                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 1);

                var itemDefIniId = ScriptEngineUtils.ToReadableString(env, 2);

                var amount = ScriptEngineUtils.ToInt(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("HasContainerItems {0} {1} {2}", container, itemDefIniId, amount);
                }

                // Defaults to false so nil inputs still return a boolean.
                bool has = false;
                if (container != null && itemDefIniId != null)
                {
                    // The id string is checked, not the looked-up definition; the result of
                    // itemDefMap goes straight to HasContainerItemsOfType together with the
                    // amount.
                    has = gameInterface.HasContainerItemsOfType(container, itemDefMap[itemDefIniId], amount);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring HasContainerItems with nil data");
                    }
                }


                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Always one boolean result.
                ScriptEngineUtils.Push(env, has);

                return 1;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "HasContainerItems");

            // destroy items from container - by itemdef
            PushAndStoreNativeCall(env, (l) =>
            {
                // Argument order differs from HasContainerItems: definition id, amount, then
                // container.
                var itemDefIniId = ScriptEngineUtils.ToReadableString(env, 1);

                var amount = ScriptEngineUtils.ToInt(env, 2);

                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DestroyItemsOfDefinitionInContainer {0} {1} {2}", itemDefIniId, amount, container);
                }

                // Stays 0 when inputs are nil, so the script still gets a number.
                var destroyedCount = 0;

                if (container != null && itemDefIniId != null)
                {
                    // The returned count is whatever DestroyItemsOfDefinitionFromContainer
                    // reports.
                    destroyedCount = gameInterface.DestroyItemsOfDefinitionFromContainer(container, itemDefMap[itemDefIniId], amount);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring DestroyItemsOfDefinitionInContainer with nil data");
                    }
                }

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // Always one numeric result, 0 for ignored calls.
                ScriptEngineUtils.Push(env, destroyedCount);

                return 1;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "DestroyItemsOfDefinitionInContainer");

            // destroy items from container - by itemtype
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the item type string, the amount and the container, in that order.
                var itemDefType = ScriptEngineUtils.ToReadableString(env, 1);

                var amount = ScriptEngineUtils.ToInt(env, 2);

                var container = ScriptEngineUtils.ToObject<Data.Item.ItemContainer>(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DestroyItemsOfTypeInContainer {0} {1} {2}", itemDefType, amount, container);
                }

                // Stays 0 for nil inputs, keeping the result numeric.
                var destroyedCount = 0;

                if (container != null && itemDefType != null)
                {
                    // Matches by definition type string rather than by a single definition id.
                    destroyedCount = gameInterface.DestroyItemsOfTypeFromContainer(container, itemDefType, amount);
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("ignoring DestroyItemsOfTypeInContainer with nil data");
                    }
                }

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                // One numeric result, 0 when the call was ignored.
                ScriptEngineUtils.Push(env, destroyedCount);

                return 1;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "DestroyItemsOfTypeInContainer");

            // end the world
            PushAndStoreNativeCall(env, (l) =>
            {
                // Takes no arguments; any passed are popped and ignored.
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("EndTheWorld");
                }

                // Runs gameInterface.EndTheWorld with no parameters and no checks.
                gameInterface.EndTheWorld();

                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "EndTheWorld");

            // set skill cooldown 
            PushAndStoreNativeCall(env, (l) =>
            {
                // Arguments are the entity, the skill reference string, a cooldown in seconds and
                // a flag for only raising an existing cooldown.
                var entity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var skillRef = ScriptEngineUtils.ToReadableString(env, 2);
                var cooldownInSec = ScriptEngineUtils.ToFloat(env, 3);
                // Argument 4 is read as a boolean.
                var onlyIncrease = ScriptEngineUtils.ToBool(env, 4);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetSkillCooldown {0} {1} {2} {3}", entity, skillRef, cooldownInSec, onlyIncrease);
                }

                // The cooldown value and the flag for only increasing it are passed through
                // unchanged.
                gameInterface.SetSkillCooldown(entity, skillRef, cooldownInSec, onlyIncrease);

                // Arguments are cleared after the call; no result.
                ScriptEngineUtils.LuaPop(env, LuaRegister.Lua.LuaGetTop(l));

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "SetSkillCooldown");

            // track a challenge counter 
            PushAndStoreNativeCall(env, (l) =>
            {

                // Arguments are the entity, the counter key and the increment.
                var entity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var key = ScriptEngineUtils.ToReadableString(env, 2);
                var increment = ScriptEngineUtils.ToInt(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ChallengeInc {0} {1} {2}", entity, key, increment);
                }

                // Passed to the helper without nil checks; arguments are not popped, and returning
                // 0 hands back nothing.
                ChallengeCounterHelper.Inc(entity, key, increment);

                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "ChallengeInc");

            // track a challenge counter 
            PushAndStoreNativeCall(env, (l) =>
            {

                // The target is identified by a uid string instead of an entity.
                var id = ScriptEngineUtils.ToReadableString(env, 1);
                var key = ScriptEngineUtils.ToReadableString(env, 2);
                var increment = ScriptEngineUtils.ToInt(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ChallengeIncUid {0} {1} {2}", id, key, increment);
                }

                long uid = 0;
                // Only an id that parses as a long is used. "4711" raises the counter for uid
                // 4711, while "abc" does nothing, with no warning logged.
                if (long.TryParse(id, out uid))
                {
                    ChallengeCounterHelper.Inc(uid, key, increment);
                }

                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "ChallengeIncUid");

            // challenge clan counter
            PushAndStoreNativeCall(env, (l) =>
            {
                // The clan is given by integer id, the key by string and the increment by integer.
                var clanId = ScriptEngineUtils.ToInt(env, 1);
                var key = ScriptEngineUtils.ToReadableString(env, 2);
                var increment = ScriptEngineUtils.ToInt(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ChallengeIncClan {0} {1} {2}", clanId, key, increment);
                }

                // The ASClans system is fetched from the entity world on each call and passed to
                // the helper along with the clan id.
                ChallengeCounterHelper.IncClan(gameInterface.GetEntityWorld().SystemManager.GetSystem<ASClans>(), clanId, key, increment);

                return 0;

            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "ChallengeIncClan");

            // track a statistics counter 
            PushAndStoreNativeCall(env, (l) =>
            {

                // Arguments are the entity, a key and a value, both strings.
                var entity = ScriptEngineUtils.ToObject<Artemis.Entity>(env, 1);
                var key = ScriptEngineUtils.ToReadableString(env, 2);
                var value = ScriptEngineUtils.ToReadableString(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("TrackOnClient {0} {1} {2}", entity, key, value);
                }

                // Values are passed to gameInterface unchecked; nothing is returned.
                gameInterface.TrackOnClient(entity, key, value);

                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "TrackOnClient");

            // find the first player from dimension
            PushAndStoreNativeCall(env, (l) =>
            {

                // Takes no arguments; the search is bounded by this system's own dimension.
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("FindAnyHumanPlayerEntityInDimension");
                }

                // Dimension is read when the script calls the function, so the current dimension
                // of this scripting system is used.
                var dimension = this.Dimension;

                // Scans the ACCharacter entities and takes the first that is a player character in
                // the same dimension per VisibilityHelper; which one is first depends on the order
                // the entity manager returns.
                var target = gameInterface.GetEntityWorld().EntityManager.
                    GetEntities(Aspect.One(typeof(ACCharacter))).
                    FirstOrDefault(e => e.GetComponent<ACCharacter>().IsPlayerCharacter && Helpers.VisibilityHelper.GetDimension(e) == dimension);

                if (target != null)
                {
                    // The first matching entity is returned as one value.
                    ScriptEngineUtils.PushAny(env, target);

                    return 1;
                }
                // When no player is in the dimension, nothing is returned and the script gets nil.
                return 0;
            })
            ;
            LuaRegister.Lua.LuaNetSetGlobal(env.Ptr, "FindAnyHumanPlayerEntityInDimension");

        }
        #endregion
    }
}
