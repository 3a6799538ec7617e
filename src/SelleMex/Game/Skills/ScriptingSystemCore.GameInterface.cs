/*
 * Registers the game's native functions as Lua globals for the scripting environment `env`, all
 * inside BindGameInterface. Each block hands a callback to PushAndStoreNativeCall and then names
 * it with Lua.LuaNetSetGlobal, which assigns the value on top of the Lua stack to that global, so
 * the two calls must stay in this order. Each callback reads its arguments by 1-based stack index
 * and mostly forwards them to gameInterface. It then pushes its results and returns how many it
 * pushed. The query callbacks share the queryResult list, and many calls act in this instance's
 * current Dimension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis;
using KeraLua;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Map;
using SelleMex.Data.Scripting;
using SelleMex.Game.Helpers;
using UnityEngine;

namespace SelleMex.Game.Skills
{
    public partial class ScriptingSystemCore
    {
        //
        // vtable exports
        //
        
        private void BindGameInterface()
        {
            // The level check skips the log call when info output is off. Every callback below
            // guards its DebugFormat, Warn and Error calls the same way, so no argument formatting
            // happens unless that level is enabled.
            if (log.IsInfoEnabled)
            {
                log.Info("binding game interface");
            }

            // unixtime
            PushAndStoreNativeCall(env, l =>
            {
                // Takes no arguments and pushes one value, the clock's Unix timestamp. Returning 1
                // tells Lua to take the single top stack value as the result, so any arguments a
                // script passes are ignored.
                var result = gameInterface.GetClock().UnixTimestamp();
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            // LuaNetSetGlobal consumes the callback that PushAndStoreNativeCall left on the stack
            // top and binds it to this name. Scripts call the function by exactly this string, so
            // changing it changes the script API.
            Lua.LuaNetSetGlobal(env.Ptr, "UnixTime");
            
            // time
            PushAndStoreNativeCall(env, l =>
            {
                // Same shape as UnixTime but reads gameInterface.Time() rather than the clock's
                // Unix timestamp. Nothing is popped first; arguments stay below the pushed value,
                // and only the top value is returned.
                var result = gameInterface.Time();
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Time");
            
            // set context values
            PushAndStoreNativeCall(env, l =>
            {
                // Lua arguments are (entity, key, value) at indices 1 to 3. The value goes through
                // ScriptEngineContext.ToValue so it can be stored in the entity's ACScript
                // context, where GetContextValue reads it back under the same key.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var key = ScriptEngineUtils.ToReadableString(env, 2);
                var val = ScriptEngineContext.ToValue(env, 3);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetContextValue {0} {1} {2}", entity, key, val);
                }

                // The null-conditional sends a nil entity and an entity without ACScript down the
                // same branch: nothing is stored and a warning names the entity. Nothing is
                // returned to Lua in either case.
                var script = entity?.GetComponent<ACScript>();
                if (script != null)
                {
                    script.Context.Set(key, val);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("SetContextValue failed -> entity {0} has no ACScript attached", entity);
                }

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetContextValue");

            // get context values
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (entity, key). This callback never clears the stack. PushValue puts the
                // result above the two arguments, and returning 1 makes Lua take only that top
                // value.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var key = ScriptEngineUtils.ToReadableString(env, 2);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetContextValue {0} {1}", entity, key);
                }

                var script = entity?.GetComponent<ACScript>();
                if (script != null)
                {
                    // A missing key returns 0 results, which a Lua caller receives as nil, and
                    // nothing is logged. Only a missing ACScript component, or a nil entity,
                    // produces the warning below.
                    if (script.Context.Has(key))
                    {
                        var val = script.Context.Get(key);
                        ScriptEngineContext.PushValue(env, val, gameInterface.GetEntityWorld());
                        return 1;
                    }
                    return 0;
                }

                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("GetContextValue failed -> entity {0} has no ACScript attached", entity);
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetContextValue");
            
            // spawn projectile low level
            PushAndStoreNativeCall(env, l =>
            {
                // Takes eleven positional arguments: relay flag, start radius, prefab name, start
                // and target positions, speed, maximum travel distance, source entity, skill name,
                // skill instance and skill level. All are read before the stack is cleared,
                // because LuaPop would discard them.
                var fromRelay = ScriptEngineUtils.ToBool(env, 1);
                var fromRadius = ScriptEngineUtils.ToFloat(env, 2);
                var prefab = ScriptEngineUtils.ToReadableString(env, 3);
                var fromPos = ScriptEngineUtils.ToVec2(env, 4);
                var toPos = ScriptEngineUtils.ToVec2(env, 5);
                var speed = ScriptEngineUtils.ToFloat(env, 6);
                var maxTravelDistance = ScriptEngineUtils.ToFloat(env, 7);
                var entitySource = ScriptEngineUtils.ToObject<Entity>(env, 8);
                var skillName = ScriptEngineUtils.ToReadableString(env, 9);
                var skillInstance = ScriptEngineUtils.ToObject<SkillInstance>(env, 10);
                var skillLevel = ScriptEngineUtils.ToInt(env, 11);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat(
                        "SpawnProjectileLowLevel {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10}",
                        fromRelay, fromRadius, prefab, fromPos, toPos, speed, maxTravelDistance, entitySource, skillName, skillInstance, skillLevel
                    );
                }

                // The projectile is spawned in this instance's current Dimension, not in a
                // dimension taken from the source entity.
                var resultProjectile = gameInterface.SpawnProjectile(
                    Dimension, fromRelay, fromRadius, prefab, fromPos, toPos, speed, maxTravelDistance, entitySource, skillName, skillInstance, skillLevel
                );
                    
                // Clearing every argument leaves an empty stack. The two values pushed next are
                // then exactly the two results that `return 2` hands back to Lua, and most
                // callbacks below use the same pop-then-push order.
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushEntityPosTupleToStack(env, resultProjectile);
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SpawnProjectileLowLevel");

            // apply raw damage
            PushAndStoreNativeCall(env, l =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var rawDamage = ScriptEngineUtils.ToFloat(env, 2);
                // Argument 3 is optional; without it the damage is TRUE_DMG. When it is given, the
                // integer is cast directly to DamageType, so scripts pass the enum's underlying
                // number.
                var dmgType = DamageType.TRUE_DMG;
                if (ScriptEngineUtils.IsParameterSet(env, 3))
                {
                    dmgType = (DamageType) ScriptEngineUtils.ToInt(env, 3);
                }
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DamageRaw {0} {1} {2}", entity, rawDamage, dmgType);
                }
                
                // A nil entity only logs a warning. Otherwise Damage receives the chosen type,
                // null and 0 for its two remaining arguments, and nothing is returned to Lua.
                if (entity != null)
                {
                    gameInterface.Damage(entity, rawDamage, null, dmgType, 0);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring Damage with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DamageRaw");
            
            // heal raw
            PushAndStoreNativeCall(env, l =>
            {
                // Same shape as DamageRaw without a damage type: (entity, amount). The call is
                // skipped with a warning for a nil entity, and Heal receives null as its third
                // argument.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var amount = ScriptEngineUtils.ToFloat(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("HealRaw {0} {1}", entity, amount);
                }
                
                if (entity != null)
                {
                    gameInterface.Heal(entity, amount, null);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring Heal with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "HealRaw");
            
            // energy raw
            PushAndStoreNativeCall(env, l =>
            {
                // Same guard pattern as HealRaw, forwarding the amount unchanged to
                // gameInterface.Energy. How a negative amount is treated is decided there, not
                // here.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var amount = ScriptEngineUtils.ToFloat(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("EnergyRaw {0} {1}", entity, amount);
                }
                
                if (entity != null)
                {
                    gameInterface.Energy(entity, amount, null);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring Energy with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "EnergyRaw");
            
            // trigger phase event
            PushAndStoreNativeCall(env, l =>
            {
                // Only the phase name is read, and it is forwarded even when nil. Nothing is
                // returned to Lua, so a script cannot tell from this call whether a phase was
                // spawned.
                var name = ScriptEngineUtils.ToReadableString(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("TryToSpawnPhase {0}", name);
                }
                
                gameInterface.TryToSpawnPhase(name);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "TryToSpawnPhase");
            
            
            // chat
            PushAndStoreNativeCall(env, l =>
            {
                // Sends the message into this instance's current Dimension as a whole. Say, below,
                // also takes a source entity.
                var message = ScriptEngineUtils.ToReadableString(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Chat {0}", message);
                }
                
                gameInterface.Chat(Dimension, message);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Chat");
            
            // say            
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (source, message) and passes both, with the current Dimension, to Say. The
                // source is forwarded as is, without the nil guard that DamageRaw and similar
                // calls apply.
                var source = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var message = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Chat {0} {1}", source, message);
                }
                
                gameInterface.Say(Dimension, source, message);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Say");
            
            // can start cast
            PushAndStoreNativeCall(env, l =>
            {
                // Returns one boolean. The skill is identified by its integer id here, whereas
                // InterruptSkill looks skills up by name in skillDefMap.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var skillId = ScriptEngineUtils.ToInt(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsPossibleToCast {0} {1}", entity, skillId);
                }
                
                var result = gameInterface.IsPossibleToCast(entity, skillId);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsPossibleToCast");

            // lifelink
            PushAndStoreNativeCall(env, l =>
            {
                // Reads two entities and forwards them in order to Lifelink. Neither is checked
                // for nil here, so any rule about missing entities lives in gameInterface.
                var a = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var b = ScriptEngineUtils.ToObject<Entity>(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Lifelink {0} {1}", a, b);
                }
                
                gameInterface.Lifelink(a, b);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Lifelink");

            // is character
            PushAndStoreNativeCall(env, l =>
            {
                // Decided locally rather than through gameInterface. The result is true only for a
                // non-nil entity that carries ACCharacter, so a nil argument yields false instead
                // of an error.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsCharacter {0}", target);
                }
                
                var result = target != null && target.HasComponent<ACCharacter>();                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsCharacter");
            
            // ischaracter dead
            PushAndStoreNativeCall(env, l =>
            {
                // The dead check is delegated to gameInterface with the entity exactly as read,
                // including nil. IsDead, further down, reads ACCharacter.IsDead directly instead.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsCharacterDead {0}", target);
                }
                
                var result = gameInterface.IsCharacterDead(target);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsCharacterDead");
            
            // ischaracter invisible
            PushAndStoreNativeCall(env, l =>
            {
                // Like IsCharacterDead, the entity is passed unchecked and the answer is pushed as
                // the single boolean result.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsCharacterInvisible {0}", target);
                }
                
                var result = gameInterface.IsCharacterInvisible(target);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsCharacterInvisible");
            
            // is invisible for ai
            PushAndStoreNativeCall(env, l =>
            {
                // The observing source comes first and the target second;
                // IsCharacterHiddenOrInvisible receives them in that order, so swapping the
                // arguments asks a different question.
                var source = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var target = ScriptEngineUtils.ToObject<Entity>(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsCharacterHiddenOrInvisible {0} {1}", source, target);
                }
                
                var result = gameInterface.IsCharacterHiddenOrInvisible(source, target);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsCharacterHiddenOrInvisible");
            
            // base move speed
            PushAndStoreNativeCall(env, l =>
            {
                // (entity, speed) are passed straight through with no nil check. The speed is read
                // as a float.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var baseMove = ScriptEngineUtils.ToFloat(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetBaseMoveSpeed {0} {1}", entity, baseMove);
                }
                
                gameInterface.SetBaseMoveSpeed(entity, baseMove);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetBaseMoveSpeed");
            
            // base skill ids to current weapon and armor            
            PushAndStoreNativeCall(env, l =>
            {
                // This callback does not clear the stack before returning 0. Because Lua takes no
                // results from it, the leftover argument is discarded with the call frame.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetBaseSkillsByWeaponAndArmor {0}", entity);
                }
                
                gameInterface.SetBaseSkillsByWeaponAndArmor(entity);                
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetBaseSkillsByWeaponAndArmor");
            
            // base skill ids to given ids       
            PushAndStoreNativeCall(env, l =>
            {
                // Argument 2 is converted to a list of ints by ToListInt. The debug line logs only
                // the list's Count, so the ids themselves never reach the log.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var skillIds = ScriptEngineUtils.ToListInt(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetSkillsTo {0} {1}", entity, skillIds.Count);
                }
                
                gameInterface.SetSkillsTo(entity, skillIds);                
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetSkillsTo");                                               
            
            // characterweapon armor
            PushAndStoreNativeCall(env, l =>
            {
                // Returns two values: the weapon first, then the armor.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetCharacterWeaponArmor {0}", entity);
                }
                
                var result = gameInterface.GetCharacterWeaponArmor(entity);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                // weapon
                if (result.a.HasValue) {
                    // Each part is nullable. A present value is pushed as its integer enum value
                    // and an absent one as nil, so Lua always receives exactly two results; for
                    // example, a weapon but no armor gives (number, nil).
                    ScriptEngineUtils.PushAny(env, (int)result.a.Value);
                } else {
                    ScriptEngineUtils.PushNil(env);
                }

                // armor
                if (result.b.HasValue) {
                    ScriptEngineUtils.PushAny(env, (int)result.b.Value);
                } else {
                    ScriptEngineUtils.PushNil(env);
                }
                
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetCharacterWeaponArmor");
            
            // switch characterweapon
            PushAndStoreNativeCall(env, l =>
            {
                // The integer argument is cast to WeaponType before it is forwarded, so scripts
                // pass the enum's numeric value.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var weapon = (WeaponType)ScriptEngineUtils.ToInt(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SwitchCharacterWeapon {0} {1}", entity, weapon);
                }
                
                gameInterface.SwitchCharacterWeapon(entity, weapon);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SwitchCharacterWeapon");
            
            // switch armor          
            PushAndStoreNativeCall(env, l =>
            {
                // As in SwitchCharacterWeapon, the integer argument is cast to ArmorType, and the
                // entity is forwarded without a nil check.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var armor = (ArmorType)ScriptEngineUtils.ToInt(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SwitchCharacterArmor {0} {1}", entity, armor);
                }
                
                gameInterface.SwitchCharacterArmor(entity, armor);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SwitchCharacterArmor");
            
            // unixtime to minutes of day  
            PushAndStoreNativeCall(env, l =>
            {
                // Argument 1 is read as an int, so fractional seconds are dropped and the
                // timestamp must fit the int range. The conversion itself is done by
                // TimeUtils.MinutesOfDay.
                var time = ScriptEngineUtils.ToInt(env, 1);
                var minutes = TimeUtils.MinutesOfDay(time, 0);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("UnixTimeToMinutesOfDay {0} -> {1}", time, minutes);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, minutes);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "UnixTimeToMinutesOfDay");
            
            // unixtime to unixtime at 00:00 of the same day  
            PushAndStoreNativeCall(env, l =>
            {
                // Converts the timestamp to a DateTime, rebuilds it from year, month and day only,
                // and converts it back.
                var time = ScriptEngineUtils.ToInt(env, 1);
                var date = TimeUtils.UnixTimeStampToDateTime(time);
                // Rebuilding from the date parts drops hours, minutes and seconds. For example, if
                // the conversion gives 01:00 on some day, the rebuilt value is 00:00 of that same
                // day, one hour earlier.
                date = new DateTime(date.Year, date.Month, date.Day);
                var todUnixTime = TimeUtils.UnixTimestamp(date);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("UnixTimeOfDayStart {0} -> {1}", time, todUnixTime);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, todUnixTime);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "UnixTimeOfDayStart");
            
            // minutes of the day of the current time
            PushAndStoreNativeCall(env, l =>
            {
                // Uses the clock's current Unix timestamp instead of an argument. Minutes are
                // hours times 60 plus minutes, so 13:45 gives 13*60 + 45 = 825.
                var dt = TimeUtils.UnixTimeStampToDateTime(gameInterface.GetClock().UnixTimestamp());
                var minutesOfDay = dt.Hour*60 + dt.Minute;
                var dayAdvanceOfDay = 0;
                // dayAdvanceOfDay is fixed at 0, so the modulo by 1440 minutes leaves the 0 to
                // 1439 values above unchanged. The modulo wraps sums past midnight; for example,
                // 1430 + 20 = 1450 would become 10.
                minutesOfDay = (minutesOfDay + dayAdvanceOfDay)%(24*60);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MinutesOfDay {0}", minutesOfDay);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, minutesOfDay);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "MinutesOfDay");
            
            // broadcast lua event
            PushAndStoreNativeCall(env, l =>
            {
                // Only the entity is read unconditionally. eventName stays null and arg stays 0
                // when IsParameterSet reports argument 2 or 3 as not set.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                string eventName = null;
                if (ScriptEngineUtils.IsParameterSet(env, 2))
                {
                    eventName = ScriptEngineUtils.ToReadableString(env, 2);   
                }
                var arg = 0f;
                if (ScriptEngineUtils.IsParameterSet(env, 3))
                {
                    arg = ScriptEngineUtils.ToFloat(env, 3);
                }
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("BroadcastScriptEvent {0} {1} {2}", entity, eventName, arg);
                }

                // just broadcast an event. so it will be processed within the next update call of user scripts.
                EventBus.Broadcast(EventBusEvent.SCRIPT_EVENT, entity, eventName, arg);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "BroadcastScriptEvent");
            
            // sound2d (adds a gameevent that holds the sound that will be played ON THE CLIENT)
            PushAndStoreNativeCall(env, l =>
            {
                // The Lua order is (soundId, target), but Sound2DToOne takes them the other way
                // round, target first.
                var soundId = ScriptEngineUtils.ToReadableString(env, 1);
                var eTarget = ScriptEngineUtils.ToObject<Entity>(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Sound2DToOne {0} {1}", soundId, eTarget);
                }
                
                gameInterface.Sound2DToOne(eTarget, soundId);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Sound2DToOne");
            
            // sound2d to faction
            PushAndStoreNativeCall(env, l =>
            {
                // The clan is given by its integer id. As with Sound2DToOne, the interface call
                // takes the receiver first and the sound second.
                var soundId = ScriptEngineUtils.ToReadableString(env, 1);
                var clanId = ScriptEngineUtils.ToInt(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Sound2DToClanId {0} {1}", soundId, clanId);
                }
                
                gameInterface.Sound2DToClanId(clanId, soundId);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Sound2DToClanId");
            
            // sound2d to all
            PushAndStoreNativeCall(env, l =>
            {
                // Plays the sound for everyone in the current Dimension; only the sound id is
                // read.
                var soundId = ScriptEngineUtils.ToReadableString(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Sound2DToAll {0}", soundId);
                }
                
                gameInterface.Sound2DToAll(Dimension, soundId);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Sound2DToAll");
            
            // sound2d to sphere
            PushAndStoreNativeCall(env, l =>
            {
                // Targets a circle given by position and radius in the current Dimension. The
                // radius is read as a float and passed on unchanged.
                var soundId = ScriptEngineUtils.ToReadableString(env, 1);
                var pos = ScriptEngineUtils.ToVec2(env, 2);
                var radius = ScriptEngineUtils.ToFloat(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Sound2DToSphere {0} {1} {2}", soundId, pos, radius);
                }
                
                gameInterface.Sound2DToSphere(Dimension, soundId, pos, radius);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Sound2DToSphere");
            
            // sound at target position
            PushAndStoreNativeCall(env, l =>
            {
                // Argument 3, the fade-out distance, is optional and defaults to 0. The literal 0
                // before it in the SoundPlayAt call is a fixed value, not a script argument.
                var soundId = ScriptEngineUtils.ToReadableString(env, 1);
                var pos = ScriptEngineUtils.ToVec2(env, 2);
                float fadeOutDistance = 0;
                if (ScriptEngineUtils.IsParameterSet(env, 3))
                {
                    fadeOutDistance = ScriptEngineUtils.ToFloat(env, 3);
                }
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SoundAt {0} {1} {2}", soundId, pos, fadeOutDistance);
                }
                
                gameInterface.SoundPlayAt(Dimension, soundId, pos, 0, fadeOutDistance);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SoundAt");
            
            // stop a sound at target position
            PushAndStoreNativeCall(env, l =>
            {
                // Mirrors SoundAt with the same arguments, defaults and fixed 0, so the stop call
                // takes exactly the arguments the play call did.
                var soundId = ScriptEngineUtils.ToReadableString(env, 1);
                var pos = ScriptEngineUtils.ToVec2(env, 2);
                float fadeOutDistance = 0;
                if (ScriptEngineUtils.IsParameterSet(env, 3))
                {
                    fadeOutDistance = ScriptEngineUtils.ToFloat(env, 3);
                }
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SoundStopAt {0} {1} {2}", soundId, pos, fadeOutDistance);
                }
                
                gameInterface.SoundStopAt(Dimension, soundId, pos, 0, fadeOutDistance);                
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SoundStopAt");
            
            // determination inc
            PushAndStoreNativeCall(env, l =>
            {
                // Determination increment, immunity increment and immunity set share one shape:
                // (entity, amount), skipped with a warning for a nil entity, with nothing returned
                // to Lua.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var amount = ScriptEngineUtils.ToFloat(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DeterminationInc {0} {1}", entity, amount);
                }

                if (entity != null)
                {
                    gameInterface.DeterminationInc(entity, amount);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring DeterminationInc with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DeterminationInc");
            
            // determination immunity inc
            PushAndStoreNativeCall(env, l =>
            {
                // Same guard and argument order as DeterminationInc, forwarding to
                // DeterminationImmunityInc.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var amount = ScriptEngineUtils.ToFloat(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DeterminationImmunityInc {0} {1}", entity, amount);
                }

                if (entity != null)
                {
                    gameInterface.DeterminationImmunityInc(entity, amount);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring DeterminationImmunityInc with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DeterminationImmunityInc");
            
            // determination immunity set
            PushAndStoreNativeCall(env, l =>
            {
                // Same guard and argument order again; the amount is forwarded to
                // DeterminationImmunitySet as read.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var amount = ScriptEngineUtils.ToFloat(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DeterminationImmunitySet {0} {1}", entity, amount);
                }

                if (entity != null)
                {
                    gameInterface.DeterminationImmunitySet(entity, amount);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring DeterminationImmunitySet with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DeterminationImmunitySet");
            
            // gank
            PushAndStoreNativeCall(env, l =>
            {
                // The result starts as false and stays false for a nil entity, so Lua always gets
                // one boolean. Otherwise Gank's own answer is returned.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Gank {0}", entity);
                }

                var success = false;
                if (entity != null)
                {
                    success = gameInterface.Gank(entity);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring Gank with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, success);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Gank");
            
            // recall
            PushAndStoreNativeCall(env, l =>
            {
                // Same pattern as Gank: one boolean result, false for a nil entity, otherwise
                // Recall's answer.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Recall {0}", entity);
                }

                var success = false;
                if (entity != null)
                {
                    success = gameInterface.Recall(entity);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring Recall with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, success);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Recall");
            
            // resurrect
            PushAndStoreNativeCall(env, l =>
            {
                // Same pattern as Gank and Recall: false for nil, otherwise the result of
                // Resurrect.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Resurrect {0}", entity);
                }

                var success = false;
                if (entity != null)
                {
                    success = gameInterface.Resurrect(entity);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring Resurrect with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, success);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Resurrect");
            
            // give xp for all acitivties in a certain range to self and all friends in that range            
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (entity, xp amount, radius). Every qualifying entity found gets the full
                // amount; the amount is not divided among them.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var gainedXp = ScriptEngineUtils.ToFloat(env, 2);
                var radius = ScriptEngineUtils.ToFloat(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GainXpForAcitivitiesSelfAndFriends {0} {1} {2}", entity, gainedXp, radius);
                }

                if (entity != null)
                {
                    // queryResult is one list shared by every query callback here. It is cleared
                    // first so that entities left from an earlier query cannot receive XP.
                    queryResult.Clear();

                    // The sphere is centred on the entity's own position and limited to characters
                    // by QUERY_COMB_CHARACTER, with no component filter because queryInComps is
                    // null.
                    var pos = PositionHelper.GetPosition(entity);
                    const string queryInComps = null;
                    var queryFlags = QueryFlags.QUERY_COMB_CHARACTER;
                    gameInterface.QueryEntitySphere(Dimension, pos, radius, queryResult, queryInComps, queryFlags);

                    foreach (var e in queryResult)
                    {
                        // An entity gains ACTIVITIES XP if it is the caller itself or shares the
                        // caller's clan or party. For example, with radius 10, a party member 8
                        // units away gains the full amount and an unrelated character at the same
                        // spot gains nothing. The caller is credited only if the query returns it.
                        if (e == entity || OwnerHelper.IsSameClan(entity, e) || OwnerHelper.IsSameParty(entity, e))
                        {
                            gameInterface.GainXp(e, ASProgression.XpType.ACTIVITIES, gainedXp);
                        }
                    }
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring GainXpForAcitivitiesSelfAndFriends with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GainXpForAcitivitiesSelfAndFriends");
            
            // give xp for acitivities            
            PushAndStoreNativeCall(env, l =>
            {
                // Single-entity form of the call above: no query is made, and only the given
                // entity gains ACTIVITIES XP.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var gainedXp = ScriptEngineUtils.ToFloat(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GainXpForAcitivities {0} {1}", entity, gainedXp);
                }

                if (entity != null)
                {
                    gameInterface.GainXp(entity, ASProgression.XpType.ACTIVITIES, gainedXp);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring GainXpForAcitivities with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GainXpForAcitivities");
            
            // give xp for consume            
            PushAndStoreNativeCall(env, l =>
            {
                // Same as GainXpForAcitivities, but the XP is booked under the CONSUMED type
                // instead of ACTIVITIES.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var gainedXp = ScriptEngineUtils.ToFloat(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GainXpForConsume {0} {1}", entity, gainedXp);
                }

                if (entity != null)
                {
                    gameInterface.GainXp(entity, ASProgression.XpType.CONSUMED, gainedXp);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring GainXpForConsume with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GainXpForConsume");
            
            // is special non player clan            
            PushAndStoreNativeCall(env, l =>
            {
                // Answers for a clan id, not for an entity, and pushes one boolean.
                var clanId = ScriptEngineUtils.ToInt(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsSpecialNonPlayerClan {0}", clanId);
                }
                
                var amSpecialClan = gameInterface.IsSpecialNonPlayerClan(clanId);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, amSpecialClan);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsSpecialNonPlayerClan");
            
            // get clan name         
            PushAndStoreNativeCall(env, l =>
            {
                // Clan lookups go both ways here: GetClanName maps an id to a name, and FindClanId
                // below maps a name back to an id. Each pushes exactly one result.
                var clanId = ScriptEngineUtils.ToInt(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetClanName {0}", clanId);
                }
                
                var name = gameInterface.GetClanName(clanId);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, name);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetClanName");
            
            // get clan id            
            PushAndStoreNativeCall(env, l =>
            {
                var name = ScriptEngineUtils.ToReadableString(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("FindClanId {0}", name);
                }
                
                var clanId = gameInterface.FindClanId(name);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, clanId);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "FindClanId");
            
            // is leader of clan
            PushAndStoreNativeCall(env, l =>
            {
                // (entity, clanId) are forwarded unchecked to IsLeaderOfClan, and the boolean
                // answer is the single result.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var clanId = ScriptEngineUtils.ToInt(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsLeaderOfClan {0} {1}", entity, clanId);
                }
                
                var leader = gameInterface.IsLeaderOfClan(entity, clanId);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, leader);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsLeaderOfClan");
            
            // HasClanPermission
            PushAndStoreNativeCall(env, l =>
            {
                // Argument 3 is cast to ClanRight, so scripts pass the right's numeric value.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var clanId = ScriptEngineUtils.ToInt(env, 2);
                var right = (Data.Clan.Clan.ClanRight) ScriptEngineUtils.ToInt(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("HasClanPermission {0} {1} {2}", entity, clanId, right);
                }
                
                // Short-circuits for a nil entity: the result is false and HasClanPermission is
                // never called. The permission check receives the entity's UniqueId rather than
                // the entity.
                var result = entity != null && gameInterface.HasClanPermission(entity.UniqueId, clanId, right);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "HasClanPermission");

            // get clan member count
            PushAndStoreNativeCall(env, l =>
            {
                // Counts members for a clan id and pushes the count as the single result.
                var clanId = ScriptEngineUtils.ToInt(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetClanMemberCount {0}", clanId);
                }
                
                var result = gameInterface.GetClanMemberCount(clanId);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetClanMemberCount");

            // find the corresponding entity id to a character name (players only)
            PushAndStoreNativeCall(env, l =>
            {
                // The name is forwarded as read. A null result is pushed as nil, and any other
                // result is turned into its decimal string, as explained below.
                var entityName = ScriptEngineUtils.ToReadableString(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("FindEntityUidByCharacterName {0}", entityName);
                }
                
                var result = gameInterface.FindEntityUniqueIdByCharacterName(entityName);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                // important: unity3d lua supports only doubles which might cause wrongly mapped ids
                //            therefor we deliver the long id back as a string
                ScriptEngineUtils.Push(env, result != null ? result.ToString() : null);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "FindEntityUidByCharacterName");
            
            // statistics character inc by entityuid
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (uid string, context, count). The uid arrives as a decimal string, such as
                // those returned by FindEntityUidByCharacterName and GetEntityUidByEntity. Above
                // 2^53, adjacent longs share one double, so the text keeps every digit.
                var uidStr = ScriptEngineUtils.ToReadableString(env, 1);
                var context = ScriptEngineUtils.ToReadableString(env, 2);
                var count = ScriptEngineUtils.ToFloat(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("StatisticsCharacterIncByEntityUid {0} {1} {2}", uidStr, context, count);
                }
                
                // long.TryParse fills uid only on success. A non-numeric or out-of-range string,
                // for example "12a", leaves the statistics untouched and only logs a warning. The
                // stack is not cleared, and nothing is returned.
                long uid = 0;
                // important: unity3d lua supports only doubles which might cause wrongly mapped ids
                //            therefor we need to receive the uid as a string and parse it...
                if (long.TryParse(uidStr, out uid))
                {
                    ASStatistics.NotifyCharacterInc(uid, context, count);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("StatisticsCharacterIncByEntityUid: failed to parse entityuid: {0} ({1}/{2})", uidStr, context, count);
                }
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "StatisticsCharacterIncByEntityUid");
            
            // get entity by entityuid
            PushAndStoreNativeCall(env, l =>
            {
                // The uid is passed to GetEntityByEntityUid as text, with no parsing here. Its
                // result goes through PushAny, which accepts any object type.
                var uidStr = ScriptEngineUtils.ToReadableString(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetEntityByEntityUid {0}", uidStr);
                }
                
                var result = gameInterface.GetEntityByEntityUid(uidStr);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.PushAny(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetEntityByEntityUid");
            
            // get entityuid by entity
            PushAndStoreNativeCall(env, l =>
            {
                // The entity is forwarded unchecked. The uid that comes back leaves as a string or
                // nil for the same reason as in FindEntityUidByCharacterName.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetEntityUidByEntity {0}", entity);
                }
                
                var result = gameInterface.GetEntityUidByEntity(entity);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                // important: unity3d lua supports only doubles which might cause wrongly mapped ids
                //            therefor we deliver the long id back as a string
                ScriptEngineUtils.Push(env, result != null ? result.ToString() : null);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetEntityUidByEntity");
            
            // get name of an entity like interactions are required for.
            PushAndStoreNativeCall(env, l =>
            {
                // The entity is forwarded unchecked to GetName, and the name is pushed as the
                // single result.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetName {0}", entity);
                }
                
                var name = gameInterface.GetName(entity);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, name);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetName");
            
            // add a global map ping
            PushAndStoreNativeCall(env, l =>
            {
                // Global ping in the current Dimension for the given duration. PingMapLocal,
                // below, adds a radius as a third argument.
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var duration = ScriptEngineUtils.ToFloat(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("PingMap {0} {1}", pos, duration);
                }
                
                gameInterface.PingMapGlobal(Dimension,pos, duration);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "PingMap");
            
            // add a local map ping for self
            PushAndStoreNativeCall(env, l =>
            {
                // The argument order is (position, duration, radius). SystemMsgLocal, below,
                // instead puts the radius second.
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var duration = ScriptEngineUtils.ToFloat(env, 2);
                var radius = ScriptEngineUtils.ToFloat(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("PingMapLocal {0} {1} {2}", pos, duration, radius);
                }
                
                gameInterface.PingMapLocal(Dimension, pos, duration, radius);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "PingMapLocal");
            
            // show a sysmsg at a special map location            
            PushAndStoreNativeCall(env, l =>
            {
                // Shows the text to the area given by position and radius in the current
                // Dimension. The order here is (position, radius, text).
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var radius = ScriptEngineUtils.ToFloat(env, 2);
                var text = ScriptEngineUtils.ToReadableString(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SystemMsgLocal {0} {1} {2}", pos, radius, text);
                }
                
                gameInterface.SystemMsgLocal(Dimension, pos, radius, text);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SystemMsgLocal");
            
            // show system sysmsg
            PushAndStoreNativeCall(env, l =>
            {
                // A nil entity logs the text it could not deliver. Otherwise the message goes to
                // that single entity.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var text = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SystemMsgToEntity {0} {1}", entity, text);
                }
                
                if (entity != null)
                {
                    gameInterface.SystemMsgToEntity(entity, text);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not send sysmsg text on null: {0}", text);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SystemMsgToEntity");
            
            // show system sysmsg to clan
            PushAndStoreNativeCall(env, l =>
            {
                // Registered under the exact global name SystemMsgToClandId, which scripts must
                // use. The clan is addressed by integer id, and the text is sent unchecked.
                var clanId = ScriptEngineUtils.ToInt(env, 1);
                var text = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SystemMsgToEntity {0} {1}", clanId, text);
                }
                
                gameInterface.SystemMsgToClanId(clanId, text);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SystemMsgToClandId");

            // show script popup
            PushAndStoreNativeCall(env, l =>
            {
                // Reads the target entity, the answering entity, a title, onAnswer, an option list
                // and an optional text. onAnswer is read as a string, not as a Lua function, and
                // the options come from ToListString.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var answeringEntity = ScriptEngineUtils.ToObject<Entity>(env, 2);
                var title = ScriptEngineUtils.ToReadableString(env, 3);
                var onAnswer = ScriptEngineUtils.ToReadableString(env, 4);
                var options = ScriptEngineUtils.ToListString(env, 5);
                string text = null;
                // When no text is given it stays null, and the popup is shown without one.
                if (ScriptEngineUtils.IsParameterSet(env, 6))
                {
                    text = ScriptEngineUtils.ToReadableString(env, 6);
                }
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ShowScriptPopup {0} {1} {2} {3} {4} {5}", entity, answeringEntity, title, onAnswer, options, text);
                }
                
                // A nil entity skips the popup silently; unlike ShowPopupToEntity, no warning is
                // logged.
                if (entity != null)
                {
                    gameInterface.ScriptShowPopup(entity, answeringEntity, title, onAnswer, options, text);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "ShowScriptPopup");
            
            // show popup message
            PushAndStoreNativeCall(env, l =>
            {
                // A nil entity logs the undelivered text as a warning; otherwise the popup goes to
                // that one entity.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var text = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ShowPopupToEntity {0} {1}", entity, text);
                }
                
                if (entity != null)
                {
                    gameInterface.ShowPopupToEntity(entity, text);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not show popup text on null: {0}", text);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "ShowPopupToEntity");
            
            // show popup message to all
            PushAndStoreNativeCall(env, l =>
            {
                // Shows the text to everyone in the current Dimension; only argument 1 is read.
                var text = ScriptEngineUtils.ToReadableString(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ShowPopupToAll {0}", text);
                }
                
                gameInterface.ShowPopupToAll(Dimension, text);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "ShowPopupToAll");
            
            // add an informational sysmsg to an entity. it will be shown until it is deleted or another logic updates the same area.
            PushAndStoreNativeCall(env, l =>
            {
                // Arguments are the entity, the text and an optional UI template, followed by any
                // number of key/value pairs from index 4 on.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var text = ScriptEngineUtils.ToReadableString(env, 2);
                // An omitted or nil UI template is passed on as null.
                var uiTemplate = ScriptEngineUtils.IsParameterSet(env, 3) ? ScriptEngineUtils.ToReadableString(env, 3) : null;
                
                Dictionary<string, Value> dict = null;
                // The number of pairs comes from the stack height, so the trailing arguments are
                // positional. With 7 arguments, the loop reads keys at 4 and 6 and values at 5 and
                // 7. Each value is read as a string and parsed by Value.FromAnyString, and a
                // repeated key keeps the later value. With 3 or fewer arguments, dict stays null
                // rather than empty.
                int paramCount = Lua.LuaGetTop(l);
                if (paramCount > 3)
                {
                    dict = new Dictionary<string, Value>();
                    for (int i = 4; i <= paramCount; i += 2)
                    {
                        var subKey = ScriptEngineUtils.ToReadableString(env, i);
                        var subValue = Value.FromAnyString(ScriptEngineUtils.ToReadableString(env, i+1));
                        dict[subKey] = subValue;
                    }
                }
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetInfoText {0} {1} {2} {3}", entity, text, uiTemplate, dict);
                }
                
                if (entity != null)
                {
                    gameInterface.SetInfoText(entity, text, uiTemplate, dict);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not set info text on null: {0}", text);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetInfoText");
            
            // set a scheduled event that expires after a given time
            PushAndStoreNativeCall(env, l =>
            {
                // Takes eight positional arguments. The timestamp is read as a float and handed
                // over together with the isUnixTimestamp flag from argument 7.
                var receivingEntity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 2);
                var eventName = ScriptEngineUtils.ToReadableString(env, 3);
                var type = ScriptEngineUtils.ToReadableString(env, 4);
                var hasPosition = ScriptEngineUtils.ToBool(env, 5);
                var status = ScriptEngineUtils.ToReadableString(env, 6);
                var isUnixTimestamp = ScriptEngineUtils.ToBool(env, 7);
                var timestamp = ScriptEngineUtils.ToFloat(env, 8);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetOneshotScheduledEvent {0} {1} {2} {3} {4} {5} {6} {7}", receivingEntity, entity, eventName, type, hasPosition, status, isUnixTimestamp, timestamp);
                }
                
                if (entity != null)
                {
                    // The receiving entity may be nil. Only the entity is required before the event is
                    // scheduled.
                    gameInterface.SetOneshotScheduledEvent(receivingEntity, entity, eventName, type, hasPosition, status, isUnixTimestamp, timestamp);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not set oneshot scheduled event {0} / {1} / {2} without entity", eventName, status, type);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetOneshotScheduledEvent");
            
            // set an repeating scheduled event that should stay forever until removed
            PushAndStoreNativeCall(env, l =>
            {
                // Takes the same arguments as SetOneshotScheduledEvent minus the receiving entity,
                // so every index shifts down by one; for example, eventName is at 2 here instead
                // of 3.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var eventName = ScriptEngineUtils.ToReadableString(env, 2);
                var type = ScriptEngineUtils.ToReadableString(env, 3);
                var hasPosition = ScriptEngineUtils.ToBool(env, 4);
                var status = ScriptEngineUtils.ToReadableString(env, 5);
                var isUnixTimestamp = ScriptEngineUtils.ToBool(env, 6);
                var timestamp = ScriptEngineUtils.ToFloat(env, 7);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetGlobalScheduledEvent {0} {1} {2} {3} {4} {5} {6}", entity, eventName, type, hasPosition, status, isUnixTimestamp, timestamp);
                }
                
                if (entity != null)
                {
                    gameInterface.SetGlobalScheduledEvent(entity, eventName, type, hasPosition, status, isUnixTimestamp, timestamp);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not set global scheduled event {0} / {1} / {2} without entity", eventName, status, type);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetGlobalScheduledEvent");
            
            // remove global scheduled event
            PushAndStoreNativeCall(env, l =>
            {
                // Only the entity is read. A nil entity logs a warning instead of calling
                // RemoveGlobalScheduledEvent.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveGlobalScheduledEvent {0}", entity);
                }
                
                if (entity != null)
                {
                    gameInterface.RemoveGlobalScheduledEvent(entity);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not remove global scheduled event without entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveGlobalScheduledEvent");
            
            // remove oneshot scheduled event
            PushAndStoreNativeCall(env, l =>
            {
                // Takes (receivingEntity, entity) in the same order as SetOneshotScheduledEvent.
                // Only the second argument must be non-nil; the first is forwarded as read.
                var receivingEntity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveOneshotScheduledEvent {0} {1}", receivingEntity, entity);
                }
                
                if (entity != null)
                {
                    gameInterface.RemoveOneshotScheduledEvent(receivingEntity, entity);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not remove oneshot scheduled event without entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveOneshotScheduledEvent");
            
            // set a static asset
            PushAndStoreNativeCall(env, l =>
            {
                // Forwards the asset info string for a non-nil entity. A nil entity logs the info
                // it could not apply.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var info = ScriptEngineUtils.ToReadableString(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetStaticAsset {0} {1}", entity, info);
                }

                if (entity != null)
                {
                    gameInterface.SetStaticAsset(entity, info);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not set static asset on null: {0}", info);
                }
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetStaticAsset");
            
            // set map marker
            PushAndStoreNativeCall(env, l =>
            {
                // paramCount is taken before any reads, so arguments 5 to 9 are read only when the
                // stack is that high. Absent ones become null, and isForcedInRange becomes false.
                // A script that needs argument 9 must therefore fill positions 5 to 8 first.
                int paramCount = Lua.LuaGetTop(l);
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var text = ScriptEngineUtils.ToReadableString(env, 2);
                var image = ScriptEngineUtils.ToReadableString(env, 3);
                var isBlinking = ScriptEngineUtils.ToBool(env, 4);
                var textOwnerEntity = paramCount >= 5 ?  ScriptEngineUtils.ToReadableString(env, 5) : null;
                var textOwnerClan = paramCount >= 6 ?  ScriptEngineUtils.ToReadableString(env, 6) : null;
                var imageSuffixOwnerEntity = paramCount >= 7 ?  ScriptEngineUtils.ToReadableString(env, 7) : null;
                var imageSuffixOwnerClan = paramCount >= 8 ?  ScriptEngineUtils.ToReadableString(env, 8) : null;
                var isForcedInRange = paramCount >= 9 ? ScriptEngineUtils.ToBool(env, 9) : false;
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetMapMarker {0} {1} {2} {3} {4} {5} {6} {7} {8}", entity, text, image, isBlinking, textOwnerEntity, textOwnerClan, imageSuffixOwnerEntity, imageSuffixOwnerClan, isForcedInRange);
                }
                
                if (entity != null)
                {
                    gameInterface.SetMapMarker(entity, text, image, isBlinking, textOwnerEntity, textOwnerClan, imageSuffixOwnerEntity, imageSuffixOwnerClan, isForcedInRange);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not set map marker on null: {0}", entity);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetMapMarker");
            
            // remove map marker
            PushAndStoreNativeCall(env, l =>
            {
                // A nil entity only warns; otherwise the entity's map marker is removed through
                // gameInterface.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveMapMarker {0}", entity);
                }
                
                if (entity != null)
                {
                    gameInterface.RemoveMapMarker(entity);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not remove map marker on null: {0}", entity);
                }
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveMapMarker");
            
            // set map marker locally only
            PushAndStoreNativeCall(env, l =>
            {
                // Same scheme as SetMapMarker, with two more optional arguments. The range defaults
                // to 100, and isForcedInRange and isHiddenWithinRange both default to false.
                int paramCount = Lua.LuaGetTop(l);
                // With 9 or more arguments, position 9 is the range here, and isForcedInRange
                // moves to position 10. In SetMapMarker, position 9 is isForcedInRange itself.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var text = ScriptEngineUtils.ToReadableString(env, 2);
                var image = ScriptEngineUtils.ToReadableString(env, 3);
                var isBlinking = ScriptEngineUtils.ToBool(env, 4);
                var textOwnerEntity = paramCount >= 5 ?  ScriptEngineUtils.ToReadableString(env, 5) : null;
                var textOwnerClan = paramCount >= 6 ?  ScriptEngineUtils.ToReadableString(env, 6) : null;
                var imageSuffixOwnerEntity = paramCount >= 7 ?  ScriptEngineUtils.ToReadableString(env, 7) : null;
                var imageSuffixOwnerClan = paramCount >= 8 ?  ScriptEngineUtils.ToReadableString(env, 8) : null;
                var range = paramCount >= 9 ? ScriptEngineUtils.ToFloat(env, 9) : 100.0f;
                var isForcedInRange = paramCount >= 10 ? ScriptEngineUtils.ToBool(env, 10) : false;
                var isHiddenWithinRange = paramCount >= 11 ? ScriptEngineUtils.ToBool(env, 11) : false;
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetMapMarkerLocal {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10}", entity, text, image, isBlinking, textOwnerEntity, textOwnerClan, imageSuffixOwnerEntity, imageSuffixOwnerClan, range, isForcedInRange, isHiddenWithinRange);
                }
                
                if (entity != null)
                {
                    gameInterface.SetMapMarkerLocal(entity, text, image, isBlinking, textOwnerEntity, textOwnerClan, imageSuffixOwnerEntity, imageSuffixOwnerClan, range, isForcedInRange, isHiddenWithinRange);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not set local map marker on null: {0}", entity);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetMapMarkerLocal");
            
            // remove map marker localy only
            PushAndStoreNativeCall(env, l =>
            {
                // Local counterpart of RemoveMapMarker, with the same nil guard.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveMapMarkerLocal {0}", entity);
                }
                
                if (entity != null)
                {
                    gameInterface.RemoveMapMarkerLocal(entity);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("can not remove local map marker on null: {0}", entity);
                }
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveMapMarkerLocal");
            
            // interrupt the cast bar of an entity
            PushAndStoreNativeCall(env, l =>
            {
                // Interrupts without conditions. InterruptCastEasy, below, forwards to a separate
                // interface method under the same nil guard.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("InterruptCast {0}", entity);
                }
                
                if (entity != null) 
                {
                    gameInterface.InterruptCast(entity);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring InterruptCast with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "InterruptCast");
            
            // interrupt skill
            PushAndStoreNativeCall(env, l =>
            {
                // The skill is found by name in skillDefMap. The interrupt happens only when the
                // name is known and the entity is non-nil, and either failure logs the same
                // warning.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var skillName = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("InterruptSkill {0} {1}", entity, skillName);
                }
                
                SkillDefinition skillDef = null;
                if (skillDefMap.TryGetValue(skillName, out skillDef) && entity != null) 
                {
                    gameInterface.InterruptSkill(entity, skillDef);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring InterruptSkill with nil data");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "InterruptSkill");
            
            // interrupt the cast bar of an entity if it is bindable
            PushAndStoreNativeCall(env, l =>
            {
                // Same guard and shape as InterruptCast, but it calls InterruptCastEasy.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("InterruptCastEasy {0}", entity);
                }
                
                if (entity != null) 
                {
                    gameInterface.InterruptCastEasy(entity);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring InterruptCastEasy with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "InterruptCastEasy");
            
            // set dimension
            PushAndStoreNativeCall(env, l =>
            {
                // The dimension is read as an int and applied to the given entity; a nil entity
                // only logs a warning.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var dimension = ScriptEngineUtils.ToInt(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetDimension {0} {1}", entity, dimension);
                }
                
                if (entity != null)
                {
                    gameInterface.SetDimension(entity, dimension);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring SetDimension with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetDimension");
            
            // get dimension of entity
            PushAndStoreNativeCall(env, l =>
            {
                // The entity is passed unchecked to GetDimension, and the dimension number is
                // pushed as the single result.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetDimension {0}", entity);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, gameInterface.GetDimension(entity));
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetDimension");
            
            // push dimension
            PushAndStoreNativeCall(env, l =>
            {
                // The number is read before the stack is cleared and is then handed to this
                // class's PushDimension. PopDimension, below, is the matching call with no
                // arguments.
                var dimension = ScriptEngineUtils.ToInt(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("PushDimension {0}", dimension);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                PushDimension(dimension);
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "PushDimension");

            // pop dimension
            PushAndStoreNativeCall(env, l =>
            {
                // Takes no arguments; anything passed is cleared and ignored before PopDimension
                // runs.
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("PopDimension");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                PopDimension();
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "PopDimension");
            // wipe dimension
            PushAndStoreNativeCall(env, l =>
            {
                // The dimension number is copied into a local first, so clearing the stack before
                // WipeDimension runs changes nothing.
                var dimension = ScriptEngineUtils.ToInt(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("WipeDimension {0}", dimension);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                gameInterface.WipeDimension(dimension);
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "WipeDimension");
            
            // find free dimension
            PushAndStoreNativeCall(env, l =>
            {                
                // Takes no arguments and pushes the number returned by FindFreeDimension.
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("FindFreeDimension");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, gameInterface.FindFreeDimension());
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "FindFreeDimension");
            
            // get itemcontainer value
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (item container, key). The result stays null for a nil container and is
                // still pushed, so this callback returns one value in every case.
                var itemContainer = ScriptEngineUtils.ToObject<ItemContainer>(env, 1);
                var key = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetItemContainerValue {0} {1}", itemContainer, key);
                }
                
                object result = null;
                // The nil check applies to the container only; the key string is passed to
                // GetItemContainerValue as read.
                if (itemContainer != null)
                {
                    result = gameInterface.GetItemContainerValue(itemContainer, key);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring GetItemContainerValue with nil itemContainer");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.PushAny(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetItemContainerValue");
            
            // set itemcontainer value
            PushAndStoreNativeCall(env, l =>
            {
                // There is no nil check. The container, the key and the value are forwarded as
                // read, with the value taken as any Lua value through ToAny.
                var itemContainer = ScriptEngineUtils.ToObject<ItemContainer>(env, 1);
                var key = ScriptEngineUtils.ToReadableString(env, 2);
                var val = ScriptEngineUtils.ToAny(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemContainerValue {0} {1} {2}", itemContainer, key, val);
                }
                
                gameInterface.SetItemContainerValue(itemContainer, key, val);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetItemContainerValue");
            
            // get entity value
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (entity, component name, key); the component is named by a string. As with
                // the item container getter, a nil entity still yields one pushed result.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var component = ScriptEngineUtils.ToReadableString(env, 2);
                var key = ScriptEngineUtils.ToReadableString(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetEntityValue {0} {1} {2}", entity, component, key);
                }
                
                object result = null;
                if (entity != null)
                {
                    result = gameInterface.GetEntityValue(entity, component, key);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring GetEntityValue with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.PushAny(env, result);
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetEntityValue");
            
            // set entity value
            PushAndStoreNativeCall(env, l =>
            {
                // Setter counterpart of GetEntityValue. Like SetItemContainerValue, it has no nil
                // check and reads the value through ToAny.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var component = ScriptEngineUtils.ToReadableString(env, 2);
                var key = ScriptEngineUtils.ToReadableString(env, 3);
                var val = ScriptEngineUtils.ToAny(env, 4);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetEntityValue {0} {1} {2} {3}", entity, component, key, val);
                }
                
                gameInterface.SetEntityValue(entity, component, key, val);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetEntityValue");
            
            // push character
            PushAndStoreNativeCall(env, l =>
            {
                // full defaults to false when argument 3 is not set.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var target = ScriptEngineUtils.ToVec2(env, 2);
                var full = ScriptEngineUtils.IsParameterSet(env, 3) ? ScriptEngineUtils.ToBool(env, 3) : false;
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Push {0} {1} {2}", entity, target, full);
                }
                
                if (entity != null)
                {
                    // The dimension comes from the entity itself through VisibilityHelper, not
                    // from this instance's Dimension.
                    gameInterface.Push(entity, target, full, VisibilityHelper.GetDimension(entity));
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring Push with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Push");
            
            // set item container rulset
            PushAndStoreNativeCall(env, l =>
            {
                // Sets a rule set, named by string, on the entity. Neither argument is checked
                // here.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var ruleSet = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetItemContainerRuleSet {0} {1}", entity, ruleSet);
                }
                
                gameInterface.SetItemContainerRuleSet(entity, ruleSet);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetItemContainerRuleSet");
            
            // get itemcontainer rulset
            PushAndStoreNativeCall(env, l =>
            {
                // The entity is passed unchecked, and the rule set that comes back is pushed as
                // the single result.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetItemContainerRuleSet {0}", entity);
                }
                
                var result = gameInterface.GetItemContainerRuleSet(entity);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result); 
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetItemContainerRuleSet");
            
            // trigger item movement on client
            PushAndStoreNativeCall(env, l =>
            {
                // The target item in argument 5 is optional and stays null otherwise. All other
                // arguments are forwarded unchecked.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var item = ScriptEngineUtils.ToObject<Item>(env, 2);
                var from = ScriptEngineUtils.ToObject<ItemContainer>(env, 3);
                var to = ScriptEngineUtils.ToObject<ItemContainer>(env, 4);
                Item target = null;
                if (ScriptEngineUtils.IsParameterSet(env, 5))
                {
                    target = ScriptEngineUtils.ToObject<Item>(env, 5);    
                }
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("TriggerMoveItemOnClient {0} {1} {2} {3} {4}", entity, item, from, to, target);
                }
                
                gameInterface.TriggerMoveItemOnClient(entity, item, from, to, target);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "TriggerMoveItemOnClient");
            
            // teleport target or target relays to target position
            PushAndStoreNativeCall(env, l =>
            {
                // directWarp defaults to false. SetPosition, below, always passes true.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var target = ScriptEngineUtils.ToVec2(env, 2);
                var directWarp = ScriptEngineUtils.IsParameterSet(env, 3) ? ScriptEngineUtils.ToBool(env, 3) : false;

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Teleport {0} {1} {2}", entity, target, directWarp);
                }

                if (entity != null)
                {
                    var curPos = PositionHelper.GetPosition(entity);
                    // The squared distance avoids a square root. float.Epsilon is the smallest
                    // positive float, so only a squared distance of exactly 0, such as a target
                    // equal to the current position, is skipped and logged.
                    var sqDist = target.SqDistTo(curPos);
                    if (sqDist > float.Epsilon)
                    {
                        gameInterface.Teleport(entity, target, directWarp);
                    }
                    else if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("ignoring Teleport cause new pos = old pos for entity {0}", entity);
                    }
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring Teleport with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Teleport");
            
            // query entities
            PushAndStoreNativeCall(env, l =>
            {
                // Argument 3 filters by component name. Argument 4, when set, replaces the
                // QUERY_COMB_ANIMATE default with the integer value of a QueryFlags combination.
                var target = ScriptEngineUtils.ToVec2(env, 1);
                var radius = ScriptEngineUtils.ToFloat(env, 2);
                string inCompName = ScriptEngineUtils.ToReadableString(env, 3);
                var queryFlags = QueryFlags.QUERY_COMB_ANIMATE; 
                if (ScriptEngineUtils.IsParameterSet(env, 4))
                {
                    queryFlags = (QueryFlags) ScriptEngineUtils.ToInt(env, 4);
                }

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("QueryEntitySphere {0} {1} {2} {3}", target, radius, inCompName, queryFlags);
                }
                
                // The shared list is cleared before it is filled, and it is pushed to Lua
                // immediately afterwards as one value. Its contents are only meaningful until the
                // next query callback runs.
                queryResult.Clear();
                gameInterface.QueryEntitySphere(Dimension, target, radius, queryResult, inCompName, queryFlags);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushListEnityToStack(env, queryResult);
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntitySphere");
            
            // get character scale
            PushAndStoreNativeCall(env, l =>
            {
                // Returns MeshScale only for entities with ACCharacter. Anything else, including
                // nil, returns no value and logs a warning.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetScale {0}",character);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var c = character?.GetComponent<ACCharacter>();
                if(c!=null)
                {
                    ScriptEngineUtils.Push(env, c.MeshScale);
                    return 1;
                }
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("cant get scale because {0} is not a character", character);
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetScale");
            
            // set character scale
            PushAndStoreNativeCall(env, l =>
            {
                // The entity and the scale are forwarded unchecked to SetScale, and nothing is
                // returned.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var scale = ScriptEngineUtils.ToFloat(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetScale {0} {1}",character, scale);
                }

                gameInterface.SetScale(character, scale);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetScale");
            
            // get health
            PushAndStoreNativeCall(env, l =>
            {
                // Returns (current, max) health, for example 40 and 100, or no value for an entity
                // without either component.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetHealth {0}",character);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                // ACCharacter is checked first. For an entity that has both ACCharacter and
                // ACHealth, the character's values are returned, and ACHealth is only the
                // fallback.
                var health = character?.GetComponent<ACHealth>();
                var cha = character?.GetComponent<ACCharacter>();
                if(cha!=null)
                {
                    ScriptEngineUtils.Push(env, cha.HealthCurrent);
                    ScriptEngineUtils.Push(env, cha.HealthMax);
                    return 2;
                }
                if(health!=null)
                {
                    ScriptEngineUtils.Push(env, health.HealthCurrent);
                    ScriptEngineUtils.Push(env, health.HealthMax);
                    return 2;
                }
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("cant get health because {0} is not a character or something with a ACHealth component", character);
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetHealth");
            
            // set welcome message
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (entity, message, newMember flag). The stack is cleared before the nil
                // check, and a nil entity only logs a warning.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var message = ScriptEngineUtils.ToReadableString(env, 2);
                var newMember = ScriptEngineUtils.ToBool(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetWelcomeMessage {0} {1} {2}", character, message, newMember);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                if (character != null)
                {
                    gameInterface.SetWelcomeMessage(character, message, newMember);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("cant set welcome message on enitty {0}", character);
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetWelcomeMessage");
            
            // copy component (creates a copy)
            PushAndStoreNativeCall(env, l =>
            {
                // Copies the component named by inComp from src to dst. Both entities must be
                // non-nil; otherwise the warning names all three arguments.
                var src = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var dst = ScriptEngineUtils.ToObject<Entity>(env, 2);
                var inComp = ScriptEngineUtils.ToReadableString(env, 3);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("CopyComponent {0} {1} {2}", src, dst, inComp);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                if (src != null && dst != null)
                {
                    gameInterface.CopyComponent(src, dst, inComp);
                } else if (log.IsWarnEnabled)
                {
                    log.WarnFormat("cant copy component {0} src {1} dst {2}", inComp, src, dst);
                }
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "CopyComponent");
            
            // get energy
            PushAndStoreNativeCall(env, l =>
            {
                // Same as GetHealth, but only for characters: (EnergyCurrent, EnergyMax), or no
                // value and a warning otherwise.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetEnergy {0}",character);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var c = character?.GetComponent<ACCharacter>();
                if(c!=null)
                {
                    ScriptEngineUtils.Push(env, c.EnergyCurrent);
                    ScriptEngineUtils.Push(env, c.EnergyMax);
                    return 2;
                }
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("cant get energy because {0} is not a character", character);
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetEnergy");
            
            // is dead
            PushAndStoreNativeCall(env, l =>
            {
                // Reads ACCharacter.IsDead directly rather than through gameInterface, as
                // IsCharacterDead does. A non-character returns no value instead of false.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsDead {0}",character);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var c = character?.GetComponent<ACCharacter>();
                if(c!=null)
                {
                    ScriptEngineUtils.Push(env, c.IsDead);
                    return 1;
                }
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("cant get isDead because {0} is not a character", character);
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsDead");
            
            // is entity existing
            PushAndStoreNativeCall(env, l =>
            {
                // Always returns one boolean.
                var e = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsEntityExisting {0}",e);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var existing = false;
                // An entity counts as existing only if it is non-nil, is not in DeletingState, and
                // its UniqueId still resolves in the world's EntityManager. Any failing step gives
                // false.
                if (e != null && !e.DeletingState)
                {
                    existing = gameInterface.GetEntityWorld().EntityManager.GetEntityByUniqueId(e.UniqueId) != null;
                }
                ScriptEngineUtils.Push(env, existing);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsEntityExisting");
            
            // get position
            PushAndStoreNativeCall(env, l =>
            {
                // The entity is passed unchecked. The position from gameInterface is pushed by
                // PushVec2ToStack and counted as one result.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetPosition {0}", character);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngineUtils.PushVec2ToStack(env, gameInterface.GetPosition(character));
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetPosition");
            
            // getradius
            PushAndStoreNativeCall(env, l =>
            {
                // The entity is passed unchecked to GetRadius, and one number is returned.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetRadius {0}", character);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngineUtils.Push(env, gameInterface.GetRadius(character));
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetRadius");
            
            // set character position
            PushAndStoreNativeCall(env, l =>
            {
                // Implemented as a Teleport with directWarp forced to true, and without the
                // same-position check that the Teleport global applies.
                var character = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var pos = ScriptEngineUtils.ToVec2OrZero(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetPosition {0} {1}", character, pos);
                }

                if (character != null)
                {
                    gameInterface.Teleport(character, pos, true);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring SetPosition with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetPosition");
            
            // send custom client message
            PushAndStoreNativeCall(env, l =>
            {
                // Builds a CLIENT_CUSTOM game event through the world's ASGameEvent system,
                // delivered only to this entity, and stores the script's string as its Text. A nil
                // entity sends nothing and logs nothing.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var data = ScriptEngineUtils.ToReadableString(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SendCustomClientToOne {0} {1}", entity, data);
                }

                if (entity != null)
                {
                    var sGameEvent = gameInterface.GetEntityWorld().SystemManager.GetSystem<ASGameEvent>();
                    var gameEvent = sGameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.CLIENT_CUSTOM, entity);
                    gameEvent.Text = data;
                }
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SendCustomClientToOne");
            
            // send custom client message to all
            PushAndStoreNativeCall(env, l =>
            {
                // Same event type as SendCustomClientToOne, but added with AddType and no receiver
                // restriction.
                var data = ScriptEngineUtils.ToReadableString(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SendCustomClientToAll {0}", data);
                }
                
                var sGameEvent = gameInterface.GetEntityWorld().SystemManager.GetSystem<ASGameEvent>();
                var gameEvent = sGameEvent.AddType(GameEvent.GameEventType.CLIENT_CUSTOM);
                gameEvent.Text = data;
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SendCustomClientToAll");
            
            // query entities within trapezoid from pos to lookat built on a circle
            PushAndStoreNativeCall(env, l =>
            {
                // Arguments are the start point, the end point, the widths at each end, a
                // component filter, and optional flags that default to QUERY_COMB_ANIMATE.
                var from = ScriptEngineUtils.ToVec2(env, 1);
                var to = ScriptEngineUtils.ToVec2(env, 2);
                var fromWidth = ScriptEngineUtils.ToFloat(env, 3);
                var toWidth = ScriptEngineUtils.ToFloat(env, 4);
                string inCompName = ScriptEngineUtils.ToReadableString(env, 5);
                var queryFlags = QueryFlags.QUERY_COMB_ANIMATE; 
                if (ScriptEngineUtils.IsParameterSet(env, 6))
                {
                    queryFlags = (QueryFlags) ScriptEngineUtils.ToInt(env, 6);
                }

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("QueryEntitySymetricTrapezoid {0} {1} {2} {3} {4} {5}", from, to, fromWidth, toWidth, inCompName, queryFlags);
                }
                
                // note: cut array positions outside trapezoid
                var result = GameMathHelper.GetSymetricTrapezoidEnclosingSphere(from, to, fromWidth, toWidth);
                // This is a two-pass query. The enclosing sphere, with centre result.a and radius
                // result.b, gathers the candidates first.
                queryResult.Clear();
                gameInterface.QueryEntitySphere(Dimension, result.a, result.b, queryResult, inCompName, queryFlags);
                
                // RemoveAll then keeps only entities whose position lies inside the trapezoid
                // running from `from` with width fromWidth to `to` with width toWidth.
                queryResult.RemoveAll(it => !GameMathHelper.IsInsideSymetricTrapezoid(PositionHelper.GetPosition(it), from, to, fromWidth, toWidth));
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushListEnityToStack(env, queryResult);
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntitySymetricTrapezoid");
            
            // query entities within cone from pos to direction
            // note: we use a circle query and check the angle of the positions afterwards.
            PushAndStoreNativeCall(env, l =>
            {
                // Arguments are the apex position, the direction, the radius, the full opening
                // angle in degrees, a component filter, and optional flags.
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var direction = ScriptEngineUtils.ToVec2(env, 2);
                var radius = ScriptEngineUtils.ToFloat(env, 3);
                var angleInDeg = ScriptEngineUtils.ToFloat(env, 4);
                string queryInCompName = ScriptEngineUtils.ToReadableString(env, 5);
                var queryFlags = QueryFlags.QUERY_COMB_ANIMATE; 
                if (ScriptEngineUtils.IsParameterSet(env, 6))
                {
                    queryFlags = (QueryFlags) ScriptEngineUtils.ToInt(env, 6);
                }
                // The cone is symmetric around the direction, so each side gets half the angle. A
                // 90-degree cone gives 45: an entity 60 degrees off the direction is removed, and
                // one at 30 degrees stays.
                var halfAngleInDeg = angleInDeg/2f;

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("QueryEntityCone {0} {1} {2} {3} {4} {5}", pos, direction, radius, angleInDeg, queryInCompName, queryFlags);
                }
             
                queryResult.Clear();
                gameInterface.QueryEntitySphere(Dimension, pos, radius, queryResult, queryInCompName, queryFlags);
                
                queryResult.RemoveAll(it =>
                {
                    var cp = PositionHelper.GetPosition(it);
                    var angle = Vec2.AngleInDegBetween(pos.To(cp), direction);
                    return angle > halfAngleInDeg;
                });
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushListEnityToStack(env, queryResult);
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntityCone");
            
            // remove all effects
            PushAndStoreNativeCall(env, l =>
            {
                // All effects on the target are removed. A nil target only logs a warning.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveAllEffects {0}", target);
                }

                if (target != null) 
                {
                    gameInterface.RemoveAllEffects(target);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring RemoveEffectsCausedBySkill with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveAllEffects");
            
            // debug draw a sphere
            PushAndStoreNativeCall(env, l =>
            {
                // r, g, b and a are colour components read as floats. Only the position and the
                // radius are logged.
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var radius = ScriptEngineUtils.ToFloat(env, 2);
                var r = ScriptEngineUtils.ToFloat(env, 3);
                var g = ScriptEngineUtils.ToFloat(env, 4);
                var b = ScriptEngineUtils.ToFloat(env, 5);
                var a = ScriptEngineUtils.ToFloat(env, 6);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DebugSphere {0} {1}", pos, radius);
                }
                
                gameInterface.DebugSphere(pos, radius, r, g, b, a);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DebugSphere");
            
            // debug draw a line
            PushAndStoreNativeCall(env, l =>
            {
                // Draws from `from` to `to` with the same four colour floats as DebugSphere.
                var from = ScriptEngineUtils.ToVec2(env, 1);
                var to = ScriptEngineUtils.ToVec2(env, 2);
                var r = ScriptEngineUtils.ToFloat(env, 3);
                var g = ScriptEngineUtils.ToFloat(env, 4);
                var b = ScriptEngineUtils.ToFloat(env, 5);
                var a = ScriptEngineUtils.ToFloat(env, 6);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DebugLine {0} {1}", from, to);
                }
                
                gameInterface.DebugLine(from, to, r, g, b, a);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DebugLine");
            
            // debug draw a cube
            PushAndStoreNativeCall(env, l =>
            {
                // The cube is given by its min and max corners, followed by the same four colour
                // floats.
                var min = ScriptEngineUtils.ToVec2(env, 1);
                var max = ScriptEngineUtils.ToVec2(env, 2);
                var r = ScriptEngineUtils.ToFloat(env, 3);
                var g = ScriptEngineUtils.ToFloat(env, 4);
                var b = ScriptEngineUtils.ToFloat(env, 5);
                var a = ScriptEngineUtils.ToFloat(env, 6);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DebugCube {0} {1}", min, max);
                }
                
                gameInterface.DebugCube(min, max, r, g, b, a);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DebugCube");
            
            // show visual effect at position and lifetime
            PushAndStoreNativeCall(env, l =>
            {
                // Reads eight arguments; lookat is read with ToVec2, whereas SpawnVfx reads it
                // with ToVec2OrZero. Nothing is returned, so the effect cannot be referenced
                // later.
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var rot = ScriptEngineUtils.ToFloat(env, 2);
                var lookat = ScriptEngineUtils.ToVec2(env, 3);
                var lifetime = ScriptEngineUtils.ToFloat(env, 4);
                var resource = ScriptEngineUtils.ToReadableString(env, 5);
                var updateRotationToTarget = ScriptEngineUtils.ToFloat(env, 6);
                var alwaysOnTop = ScriptEngineUtils.ToBool(env, 7);
                var cheatReceiver = ScriptEngineUtils.ToObject<Entity>(env, 8);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ShowVfx {0} {1} {2} {3} {4} {5} {6} {7}", pos, rot, lookat, lifetime, resource, updateRotationToTarget, alwaysOnTop, cheatReceiver);
                }
                
                gameInterface.ShowVfx(Dimension, resource, pos, rot, lookat, lifetime, updateRotationToTarget, alwaysOnTop, cheatReceiver);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "ShowVfx");
            
            // spawn visual effect at position and lifetime
            PushAndStoreNativeCall(env, l =>
            {
                // Takes the same arguments as ShowVfx but returns the spawned effect entity as two
                // values through PushEntityPosTupleToStack.
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var rot = ScriptEngineUtils.ToFloat(env, 2);
                var lookat = ScriptEngineUtils.ToVec2OrZero(env, 3);
                var lifetime = ScriptEngineUtils.ToFloat(env, 4);
                var resource = ScriptEngineUtils.ToReadableString(env, 5);
                var updateRotationToTarget = ScriptEngineUtils.ToFloat(env, 6);
                var alwaysOnTop = ScriptEngineUtils.ToBool(env, 7);
                var cheatReceiver = ScriptEngineUtils.ToObject<Entity>(env, 8);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SpawnVfx {0} {1} {2} {3} {4} {5} {6} {7}", pos, rot, lookat, lifetime, resource, updateRotationToTarget, alwaysOnTop, cheatReceiver);
                }
                
                var tmpVfx = gameInterface.SpawnVfx(Dimension, resource, pos, rot, lookat, lifetime, updateRotationToTarget, alwaysOnTop, cheatReceiver);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushEntityPosTupleToStack(env, tmpVfx);
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SpawnVfx");
            
            // show visual effect at position
            PushAndStoreNativeCall(env, l =>
            {
                // Six-argument form of ShowVfx that fixes alwaysOnTop to false and the cheat
                // receiver to null.
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var rot = ScriptEngineUtils.ToFloat(env, 2);
                var lookat = ScriptEngineUtils.ToVec2(env, 3);
                var lifetime = ScriptEngineUtils.ToFloat(env, 4);
                var resource = ScriptEngineUtils.ToReadableString(env, 5);
                var updateRotationToTarget = ScriptEngineUtils.ToFloat(env, 6);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ShowEffect {0} {1} {2} {3} {4} {5}", pos, rot, lookat, lifetime, resource, updateRotationToTarget);
                }
                
                gameInterface.ShowVfx(Dimension, resource, pos, rot, lookat, lifetime, updateRotationToTarget, false, null);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "ShowEffect");
                        
            // remove effects
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (target, effect type as int, count) and returns the number actually
                // removed, which is 0 for a nil target.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var effectType = (EffectType)ScriptEngineUtils.ToInt(env, 2);
                var count = ScriptEngineUtils.ToInt(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveEffects {0} {1} {2}", target, effectType, count);
                }

                var removeCount = 0;
                if (target != null)
                {
                    removeCount = gameInterface.RemoveEffects(target, effectType, count);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring RemoveEffects with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, removeCount);
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveEffects");
            
            // attach life time
            PushAndStoreNativeCall(env, l =>
            {
                // The target and the lifetime are forwarded unchecked to AttachLifetime.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var lifetime = ScriptEngineUtils.ToFloat(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AttachLifetime {0} {1}", target, lifetime);
                }
                
                gameInterface.AttachLifetime(target, lifetime);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AttachLifetime");
            
            // attach rendering resource
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (entity, resource name, entity to attach to) and forwards all three
                // unchecked.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var resource = ScriptEngineUtils.ToReadableString(env, 2);
                var to = ScriptEngineUtils.ToObject<Entity>(env, 3);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AttachStaticAsset {0} {1} {2}", entity, resource, to);
                }
                
                gameInterface.AttachStaticAsset(entity, resource, to);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AttachStaticAsset");
            
            // raycast till the very first physic collision
            PushAndStoreNativeCall(env, l =>
            {
                // Argument 3 is an entity excluded from the hit test. Argument 4 is a collision
                // category name, which defaults to "CharacterCollidesWithHard" and is converted by
                // CollisionCategories.Parse.
                var wcfrom = ScriptEngineUtils.ToVec2OrZero(env, 1);
                var wcto = ScriptEngineUtils.ToVec2OrZero(env, 2);
                var ignoreTarget = ScriptEngineUtils.IsParameterSet(env, 3) ? ScriptEngineUtils.ToObject<Entity>(env, 3) : null;
                var collisionCat = ScriptEngineUtils.IsParameterSet(env, 4) ? ScriptEngineUtils.ToReadableString(env, 4) : "CharacterCollidesWithHard";
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RayCastTillCollision {0} {1} {2} {3}", wcfrom, wcto, ignoreTarget, collisionCat);
                }
                var collisionCategory = CollisionCategories.Parse(collisionCat);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                // The ray runs in the current Dimension with clamping-reference retention and
                // debug drawing both switched off.
                const bool keepClampingReference = false;
                const bool debugDraw = false;
                var sFs = gameInterface.GetEntityWorld().SystemManager.GetSystem<ASFarseer>();
                var hitInfo = default(FarseerHelper.RayCastHitInfo);
                // On a hit, the hit position is the single result. No hit returns 0 results, which
                // Lua receives as nil.
                if (sFs.RayCast(Dimension, wcfrom, wcto,ignoreTarget,collisionCategory, ref hitInfo, keepClampingReference, debugDraw))
                {
                    ScriptEngineUtils.PushVec2ToStack(env,hitInfo.Position);
                    return 1;    
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RayCastTillCollision");
            
            // sphere cast
            PushAndStoreNativeCall(env, l =>
            {
                // Takes a direction and a sphere radius instead of an end point. The ignore target
                // and the category default as in RayCastTillCollision, each shifted one index
                // later.
                var wcfrom = ScriptEngineUtils.ToVec2OrZero(env, 1);
                var wcdirection = ScriptEngineUtils.ToVec2OrZero(env, 2);
                var radius = ScriptEngineUtils.ToFloat(env, 3);
                var ignoreTarget = ScriptEngineUtils.IsParameterSet(env, 4) ? ScriptEngineUtils.ToObject<Entity>(env, 4) : null;
                var collisionCat = ScriptEngineUtils.IsParameterSet(env, 5) ? ScriptEngineUtils.ToReadableString(env, 5) : "CharacterCollidesWithHard";
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SphereCastTillCollision {0} {1} {2} {3} {4}", wcfrom, wcdirection, radius, ignoreTarget, collisionCat);
                }
                var collisionCategory = CollisionCategories.Parse(collisionCat);
                    
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                var sFs = gameInterface.GetEntityWorld().SystemManager.GetSystem<ASFarseer>();
                var hitInfo = default(FarseerHelper.RayCastHitInfo);
                if (sFs.SphereCast(Dimension, wcfrom, wcdirection, radius,ignoreTarget,collisionCategory, ref hitInfo))
                {
                    ScriptEngineUtils.PushVec2ToStack(env,hitInfo.Position);
                    return 1;    
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SphereCastTillCollision");
            
            // check if position is possible through a sphere collision test:
            PushAndStoreNativeCall(env, l =>
            {
                // The radius defaults to 0.01 when argument 4 is unset, which makes this nearly a
                // point test. The result is whether that sphere is empty for the category in the
                // current Dimension.
                var pos = ScriptEngineUtils.ToVec2OrZero(env, 1);
                var ignoreTarget = ScriptEngineUtils.IsParameterSet(env, 2) ? ScriptEngineUtils.ToObject<Entity>(env, 2) : null;
                var collisionCat = ScriptEngineUtils.IsParameterSet(env, 3) ? ScriptEngineUtils.ToReadableString(env, 3) : "CharacterCollidesWithHard";
                var radius = ScriptEngineUtils.IsParameterSet(env, 4) ? ScriptEngineUtils.ToFloat(env, 4) : 0.01f;
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsPositionPossible {0} {1} {2}", pos, ignoreTarget, collisionCat);
                }
                var collisionCategory = CollisionCategories.Parse(collisionCat);
                    
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                var sFs = gameInterface.GetEntityWorld().SystemManager.GetSystem<ASFarseer>();
                ScriptEngineUtils.Push(env,sFs.IsPositionSphereEmpty(pos, radius, ignoreTarget, collisionCategory, Dimension));
                return 1;    
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsPositionPossible");
            
            // try to find a random empty position (flat) around the given position
            PushAndStoreNativeCall(env, l =>
            {
                // maxSearchTries defaults to 10. newPos is nullable, and only a found position is
                // pushed, after a cast to Vec2; otherwise no value is returned.
                var basePos = ScriptEngineUtils.ToVec2OrZero(env, 1);
                var minRadius = ScriptEngineUtils.ToFloat(env, 2);
                var maxRadius = ScriptEngineUtils.ToFloat(env, 3);
                var maxSearchTries = ScriptEngineUtils.IsParameterSet(env, 4) ? ScriptEngineUtils.ToInt(env, 4) : 10;
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("FindEmptyPosition {0} {1} {2} {3}", basePos, minRadius, maxRadius, maxSearchTries);
                }
                    
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var newPos = gameInterface.TryToFindEmptyPosition(basePos, minRadius, maxRadius, maxSearchTries, Dimension);
                if (newPos != null)
                {
                    ScriptEngineUtils.PushVec2ToStack(env, (Vec2)newPos);
                    return 1;
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "TryToFindEmptyPosition");
            
            // get rank of entity
            PushAndStoreNativeCall(env, l =>
            {
                // A nil entity returns RANK_UNKNOWN as an int. An entity without ACRank returns 0,
                // and any other entity returns its rank as an int.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetRank {0}", entity);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var rank = ACRank.RankType.RANK_UNKNOWN;
                if (entity != null)
                {
                    var c = entity.GetComponent<ACRank>();
                    rank = c != null ? c.Rank : 0;
                }
                ScriptEngineUtils.Push(env, (int)rank);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetRank");
            
            // get relative rank of entity
            PushAndStoreNativeCall(env, l =>
            {
                // Returns the float RelativeRank, with 0 for a nil entity or a missing ACRank.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetRelativeRank {0}", entity);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                float relativeRank = 0;
                if (entity != null)
                {
                    var c = entity.GetComponent<ACRank>();
                    relativeRank = c != null ? c.RelativeRank : 0;
                }
                ScriptEngineUtils.Push(env, relativeRank);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetRelativeRank");
            
            // try to convert a value to string and return that. else return the tostring() method of the object is there is any
            PushAndStoreNativeCall(env, l =>
            {
                // ToAny can throw for a value it cannot convert. The exception's message then
                // becomes the dump, so this global returns a string in every case.
                object obj = null;
                try
                {
                    obj = ScriptEngineUtils.ToAny(env, 1);   
                }
                catch (Exception ex)
                {
                    obj = ex.Message;
                }

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Dump {0}", obj);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var dump = obj == null ? "null" : obj.ToString();
                // An entity with ACTemplate is shown as its own text followed by a space and the
                // template name in square brackets.
                if (obj != null && obj is Entity)
                {
                    var e = obj as Entity;
                    var t = e.GetComponent<ACTemplate>();
                    if (t != null)
                    {
                        dump = string.Format("{0} [{1}]", e, t.Template);
                    }
                }
                ScriptEngineUtils.Push(env, dump);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "ToString");
            
            // release character
            PushAndStoreNativeCall(env, l =>
            {
                // The entity is forwarded unchecked to ReleaseOnlineCharacter, and nothing is
                // returned.
                var ent = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ReleaseCharacter {0}", ent);
                }

                gameInterface.ReleaseOnlineCharacter(ent);
     
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "ReleaseCharacter");
            
            // delete entity
            PushAndStoreNativeCall(env, l =>
            {
                // The entity is forwarded unchecked to DeleteEntity. IsEntityExisting, above, is
                // how a script can test a handle afterwards.
                var ent = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("DeleteEntity {0}", ent);
                }

                gameInterface.DeleteEntity(ent);
     
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DeleteEntity");
            
            // create entity (look into defintions folder for template names)
            PushAndStoreNativeCall(env, l =>
            {
                // Creates an entity from a template name at the position in the current Dimension.
                // It returns two values through PushEntityPosTupleToStack, like SpawnVfx.
                var template = ScriptEngineUtils.ToReadableString(env, 1);
                var pos = ScriptEngineUtils.ToVec2OrZero(env, 2);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("CreateEntity {0} {1}", template, pos);
                }

                var entity = gameInterface.CreateEntity(Dimension, template, pos);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                ScriptEngine.PushEntityPosTupleToStack(env, entity);
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "CreateEntity");
            
            // animation set full body override state
            PushAndStoreNativeCall(env, l =>
            {
                // The state is passed as a string to AnimationSetFullBodyOverrideState, and the
                // entity is not checked.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                string state = ScriptEngineUtils.ToReadableString(env, 2);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AnimationSetFullBodyOverrideState {0} {1}", entity, state);
                }

                gameInterface.AnimationSetFullBodyOverrideState(entity, state);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AnimationSetFullBodyOverrideState");
            
            // animation play once
            PushAndStoreNativeCall(env, l =>
            {
                // Plays the named animation once on the entity; both arguments are forwarded as
                // read.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                string animationName = ScriptEngineUtils.ToReadableString(env, 2);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AnimationPlayOnce {0} {1}", entity, animationName);
                }

                gameInterface.AnimationPlayOnce(entity, animationName);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AnimationPlayOnce");
            
            // set owner            
            PushAndStoreNativeCall(env, l =>
            {
                // Reads (entity, clan id, owning entity) and forwards all three unchecked.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var clanId = ScriptEngineUtils.ToInt(env, 2);
                var owningEntity = ScriptEngineUtils.ToObject<Entity>(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetOwner {0} {1} {2}", entity, clanId, owningEntity);
                }
                
                gameInterface.SetOwner(entity, clanId, owningEntity);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetOwner");
         
            // getowner            
            PushAndStoreNativeCall(env, l =>
            {
                // Returns the two parts of GetOwner's result, a then b, each through PushAny, so
                // Lua always receives two values.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetOwner {0}", entity);
                }
                
                var result = gameInterface.GetOwner(entity);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.PushAny(env, result.a);
                ScriptEngineUtils.PushAny(env, result.b);
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetOwner");
            
            // is owner            
            PushAndStoreNativeCall(env, l =>
            {
                // The owned entity comes first and the candidate owner second, and one boolean is
                // returned.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var owner = ScriptEngineUtils.ToObject<Entity>(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsOwner {0} {1}", entity, owner);
                }
                
                var result = gameInterface.IsOwner(entity, owner);
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, result);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsOwner");
            
            // set group            
            PushAndStoreNativeCall(env, l =>
            {
                // The group is written directly on the entity, without gameInterface, and a nil
                // entity is ignored silently. QueryEntityGroup, below, finds entities by this
                // string.
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var group = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetGroup {0} {1}", entity, group);
                }
                
                if (entity != null) 
                {
                    entity.Group = group;
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetGroup");
            
            // getgroup            
            PushAndStoreNativeCall(env, l =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetGroup {0}", entity);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                // A nil entity yields a null string, which is still pushed as the single result.
                string result = entity?.Group;
                ScriptEngineUtils.Push(env, result);
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetGroup");        
            
            // query entity group            
            PushAndStoreNativeCall(env, l =>
            {
                // The flags default to QUERY_COMB_ALL, which is broader than the ANIMATE default
                // of the spatial queries. Argument 2 overrides them with an integer.
                var group = ScriptEngineUtils.ToReadableString(env, 1);
                var flags = QueryFlags.QUERY_COMB_ALL;
                if (ScriptEngineUtils.IsParameterSet(env, 2))
                {
                    flags = (QueryFlags)ScriptEngineUtils.ToInt(env, 2);
                }
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("QueryEntityGroup {0} {1}", group, flags);
                }
                
                queryResult.Clear();
                gameInterface.QueryEntityGroup(Dimension, group, queryResult, flags);
                                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                // parse entities
                ScriptEngine.PushListEnityToStack(env, queryResult);
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntityGroup");   
            
            // has label            
            PushAndStoreNativeCall(env, l =>
            {
                // The label comes first and the entity second, the reverse of most entity calls
                // here. AddLabel and RemoveLabel use the same order.
                var label = ScriptEngineUtils.ToReadableString(env, 1);
                var e = ScriptEngineUtils.ToObject<Entity>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("HasLabel {0} {1}", label, e);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngineUtils.Push(env, gameInterface.HasLabel(label, e));
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "HasLabel");   
            
            // get labels
            PushAndStoreNativeCall(env, l =>
            {
                // The labels from GetLabels are pushed as one list value through
                // PushListStringToStack.
                var e = ScriptEngineUtils.ToObject<Entity>(env, 1);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetLabels {0}", e);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngineUtils.PushListStringToStack(env, gameInterface.GetLabels(e));
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetLabels");
            
            // add label            
            PushAndStoreNativeCall(env, l =>
            {
                var label = ScriptEngineUtils.ToReadableString(env, 1);
                var e = ScriptEngineUtils.ToObject<Entity>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AddLabel {0} {1}", label, e);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                gameInterface.AddLabel(label, e);
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AddLabel");   
            
            // remove label            
            PushAndStoreNativeCall(env, l =>
            {
                var label = ScriptEngineUtils.ToReadableString(env, 1);
                var e = ScriptEngineUtils.ToObject<Entity>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveLabel {0} {1}", label, e);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                gameInterface.RemoveLabel(label, e);
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveLabel");
            
            // is a possible bindpoint
            PushAndStoreNativeCall(env, l =>
            {
                // The ASCharacterRegs system checks the pair and receives a's ACCharacter
                // component alongside a itself.
                var a = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var b = ScriptEngineUtils.ToObject<Entity>(env, 2);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsValidBindPoint {0} {1}", a, b);
                }
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                var s = gameInterface.GetEntityWorld().SystemManager.GetSystem<ASCharacterRegs>();
                ScriptEngineUtils.Push(env,s.IsValidBindPoint(a,a.GetComponent<ACCharacter>(),b));
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsValidBindPoint");
            
            // query label entities
            PushAndStoreNativeCall(env, l =>
            {
                // Label counterpart of QueryEntityGroup, with the same QUERY_COMB_ALL default and
                // the same use of the shared queryResult list.
                var label = ScriptEngineUtils.ToReadableString(env, 1);
                var flags = QueryFlags.QUERY_COMB_ALL;
                if (ScriptEngineUtils.IsParameterSet(env, 2))
                {
                    flags = (QueryFlags)ScriptEngineUtils.ToInt(env, 2);
                }
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("QueryEntityLabel {0} {1}", label, flags);
                }
                
                queryResult.Clear();
                gameInterface.QueryEntityLabel(Dimension, label, queryResult, flags);
                                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                // parse entities
                ScriptEngine.PushListEnityToStack(env, queryResult);
                
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntityLabel");           
            
            // set bind point
            PushAndStoreNativeCall(env, l =>
            {
                // (source, target) are forwarded unchecked. The stack is cleared only after
                // SetBindPoint returns.
                var source = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var target = ScriptEngineUtils.ToObject<Entity>(env, 2);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetBindPoint {0} {1}", source, target);
                }
                gameInterface.SetBindPoint(source, target);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetBindPoint");     
            
            // get bind point
            PushAndStoreNativeCall(env, l =>
            {
                // The bind point entity is returned as two values through
                // PushEntityPosTupleToStack.
                var source = ScriptEngineUtils.ToObject<Entity>(env, 1);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetBindPoint {0}", source);
                }
                var entity = gameInterface.GetBindPoint(source);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                ScriptEngine.PushEntityPosTupleToStack(env, entity);
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetBindPoint");   
            
            // set can create character         
            PushAndStoreNativeCall(env, l =>
            {
                // Reads a single boolean and forwards it to SetCanCreateCharacters.
                var createCharacters = ScriptEngineUtils.ToBool(env, 1);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("SetCanCreateCharacter {0}", createCharacters);
                }

                gameInterface.SetCanCreateCharacters(createCharacters);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SetCanCreateCharacter");
            
            // get can create character
            PushAndStoreNativeCall(env, l =>
            {
                // Takes no arguments and pushes the current setting through PushAny.
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetCanCreateCharacter");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.PushAny(env, gameInterface.GetCanCreateCharacter());
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetCanCreateCharacter");

            // random position in an area
            PushAndStoreNativeCall(env, l =>
            {
                // ignoreCharacters defaults to false, so positions are tested for collisions
                // unless argument 2 is set to true.
                var areaName = ScriptEngineUtils.ToReadableString(env, 1);
                var ignoreCharacters = ScriptEngineUtils.IsParameterSet(env, 2) ?  ScriptEngineUtils.ToBool(env, 2) : false;
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("GetRandomPositionInArea {0} {1}", areaName, ignoreCharacters);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                var area = gameInterface.GetMap().FindAreaByName(areaName);
                // checkFun stays null when characters are ignored, so the helper accepts any
                // position it picks. Otherwise a candidate needs a radius-1 sphere free of
                // CharacterCollidesWithHard bodies in the current Dimension.
                Func<Vec2, bool> checkFun = null;
                if (!ignoreCharacters)
                {
                    var collisionCategoryFlags = CollisionCategories.CharacterCollidesWithHard;
                    var fs = gameInterface.GetEntityWorld().SystemManager.GetSystem<ASFarseer>();
                    checkFun = (pos) => fs.IsPositionSphereEmpty(pos, 1, null, collisionCategoryFlags, Dimension);
                }

                if (area != null)
                {
                    Vec2 pos;
                    // Makes at most 100 attempts. Both failure cases, no position found and an
                    // unknown area name, log an error and return no value.
                    if (MapHelper.TryToGetRandomPositionInArea(area, checkFun, out pos, 100))
                    {
                        ScriptEngineUtils.PushVec2ToStack(env, pos);
                        return 1;
                    }

                    if (log.IsErrorEnabled)
                    {
                        log.ErrorFormat("could not find position in area {0}", areaName);
                    }
                    return 0;
                }
                
                if (log.IsErrorEnabled)
                {
                    log.ErrorFormat("area {0} not found in map", areaName);
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "GetRandomPositionInArea");
            
            // find a path by type that is closest to a given position (2d distance)
            // ignore paths with altitude diff greather than maxAltitudeDiff
            PushAndStoreNativeCall(env, l =>
            {
                // Returns the name of the path found, or no value if there is none. The altitude
                // limit is passed as read.
                var pathType = ScriptEngineUtils.ToReadableString(env, 1);
                var pos = ScriptEngineUtils.ToVec2OrZero(env, 2);
                var maxAltitudeDiff = ScriptEngineUtils.ToFloat(env, 3);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("FindPathOfTypeBelowPosition {0} {1} {2}", pathType, pos, maxAltitudeDiff);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var path = gameInterface.GetMap().FindPathOfTypeBelowPosition(pathType, pos, maxAltitudeDiff);
                if (path != null)
                {
                    ScriptEngineUtils.Push(env, path.Name);
                    return 1;
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "FindPathOfTypeBelowPosition");

            // find an area by type that is below a given position (2d distance)
            PushAndStoreNativeCall(env, l =>
            {
                // Returns the name of the first area of that type containing the point as found by
                // the map, or no value.
                var areaType = ScriptEngineUtils.ToReadableString(env, 1);
                var pos = ScriptEngineUtils.ToVec2OrZero(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("FindAreaOfTypeBelowPosition {0} {1}", areaType, pos);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var area = gameInterface.GetMap().FindAreaByTypeThatContainsPoint(areaType, pos);
                if (area != null)
                {
                    ScriptEngineUtils.Push(env, area.Name);
                    return 1;
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "FindAreaOfTypeBelowPosition");


            // position in area
            PushAndStoreNativeCall(env, l =>
            {
                // An unknown area name is logged as an error and returns no value rather than
                // false.
                var pos = ScriptEngineUtils.ToVec2OrZero(env, 1);
                var areaName = ScriptEngineUtils.ToReadableString(env, 2);
                
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("IsPositionInArea {0} {1}", pos, areaName);
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                
                var area = gameInterface.GetMap().FindAreaByName(areaName);
                if (area != null)
                {
                    ScriptEngineUtils.Push(env, MapHelper.IsPositionInArea(pos,area));
                    return 1;
                }
                
                if (log.IsErrorEnabled)
                {
                    log.ErrorFormat("area {0} not found in map", areaName);
                }
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "IsPositionInArea");
            
            // set ai cast
            PushAndStoreNativeCall(env, l =>
            {
                // Writes the cast command straight into the ACAiControlled component. The target
                // entity is stored by UniqueId, and a nil target is stored as 0.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var castType = (ACAiControlled.AiCastType) ScriptEngineUtils.ToInt(env, 2);
                var castTargetEntity = ScriptEngineUtils.ToObject<Entity>(env, 3);
                var castTargetPosition = ScriptEngineUtils.ToVec2OrZero(env, 4);
                var castRange = ScriptEngineUtils.ToFloat(env, 5);
                var castPrioSkillIds = ScriptEngineUtils.ToListInt(env, 6);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AiSetCast {0} {1} {2} {3} {4}", target, castType, castTargetEntity, castTargetPosition, castRange);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var c = target != null ? target.GetComponent<ACAiControlled>() : null;
                if (c != null)
                {
                    c.CastType = castType;
                    c.CastTargetEntityUniqueId = castTargetEntity != null ? castTargetEntity.UniqueId : 0;
                    c.CastTargetPosition = castTargetPosition;
                    c.CastRange = castRange;
                    c.CastPrioSkillIds = castPrioSkillIds;
                } else if (log.IsErrorEnabled)
                {
                    log.ErrorFormat("could not set ai command on {0} -> no ACAiControlled component", target);
                }
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AiSetCast");
            
            // set ai movement
            PushAndStoreNativeCall(env, l =>
            {
                // Reads the movement type, target area, target path, target entity, target
                // position, in-range distance and area type, in that order.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var moveType = (ACAiControlled.AiMovementType) ScriptEngineUtils.ToInt(env, 2);
                string moveTargetArea = ScriptEngineUtils.ToReadableString(env, 3);
                string moveTargetPath = ScriptEngineUtils.ToReadableString(env, 4);
                var moveTargetEntity = ScriptEngineUtils.ToObject<Entity>(env, 5);
                var moveTargetPosition = ScriptEngineUtils.ToVec2OrZero(env, 6);
                var moveInRange = ScriptEngineUtils.ToFloat(env, 7);
                var targetAreaType = ScriptEngineUtils.ToReadableString(env, 8);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AiSetMovement {0} {1} {2} {3} {4} {5} {6} {7}", target, moveType, moveTargetArea, moveTargetPath, moveTargetEntity, moveTargetPosition, moveInRange, targetAreaType);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                var c = target != null ? target.GetComponent<ACAiControlled>() : null;
                if (c != null)
                {
                    c.MovementType = moveType;
                    c.MovementArea = moveTargetArea;
                    c.MovementAreaType = targetAreaType;
                    c.MovementPath = moveTargetPath;
                    c.MovementTargetEntityUniqueId = moveTargetEntity != null ? moveTargetEntity.UniqueId : 0;
                    c.MovementTargetPosition = moveTargetPosition;
                    c.MovementInRange = moveInRange;
                    // -1 clears any path progress left over from an earlier movement command.
                    c.MovementPathCurrentIndex = -1;
                    // The next movement action is due at the current clock time plus a random 0 to
                    // 1 (float Range includes both ends). For example, at time 200 it falls
                    // between 200 and 201.
                    c.TimeNextActionMovement = gameInterface.GetClock().Time + UnityEngine.Random.Range(0f, 1f);
                } else if (log.IsErrorEnabled)
                {
                    log.ErrorFormat("could not set ai command on {0} -> no ACAiControlled component", target);
                }
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AiSetMovement");
            
            // solve an event of an opportunity that was given to an character
            PushAndStoreNativeCall(env, l =>
            {
                // The target and the NPC template name are forwarded unchecked, and nothing is
                // returned.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var npcTemplateName = ScriptEngineUtils.ToReadableString(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("OpportunitySolve {0} {1}", target, npcTemplateName);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                gameInterface.OpportunitySolve(target, npcTemplateName);
                
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "OpportunitySolve");

            // count effects by parameter        
            PushAndStoreNativeCall(env, l =>
            {
                // Returns how many effects carry the given integer parameter, with 0 for a nil
                // target.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var parameter = ScriptEngineUtils.ToInt(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("CountEffectsWithParam {0} {1}", target, parameter);
                }
                
                var effectCount = 0;
                if (target != null)
                {
                    effectCount = gameInterface.CountEffectsWithParam(target, parameter);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring CountEffectsWithParam with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, effectCount);

                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "CountEffectsWithParam");

            // remove effects by parameter        
            PushAndStoreNativeCall(env, l =>
            {
                // Returns how many effects with that parameter were removed, with 0 for a nil
                // target.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var parameter = ScriptEngineUtils.ToInt(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RemoveEffectsWithParam {0} {1}", target, parameter);
                }
                
                var removeCount = 0;
                if (target != null)
                {
                    removeCount = gameInterface.RemoveEffectsWithParam(target, parameter);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring RemoveEffectsWithParam with nil entity");
                }
                
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngineUtils.Push(env, removeCount);

                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveEffectsWithParam");

            // add an effect        
            PushAndStoreNativeCall(env, l =>
            {
                // fadeIn defaults to false and parameter defaults to 0. The two nulls fill the
                // interface arguments between rankFactor and fadeIn.
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var effectType = (EffectType) ScriptEngineUtils.ToInt(env, 2);
                var durationModifier = ScriptEngineUtils.ToFloat(env, 3);
                var rankFactor = ScriptEngineUtils.ToFloat(env, 4);
                var fadeIn = ScriptEngineUtils.IsParameterSet(env, 5) ? ScriptEngineUtils.ToBool(env, 5) : false;
                var parameter = ScriptEngineUtils.IsParameterSet(env, 6) ? ScriptEngineUtils.ToInt(env, 6) : 0;
                

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("AddEffectWithoutSkill {0} {1} {2} {3} {4} {5}", target, effectType, durationModifier, rankFactor, fadeIn, parameter);
                }
                
                if (target != null)
                {
                    gameInterface.AddEffect(target, effectType, durationModifier, rankFactor, null, null, fadeIn, parameter);
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring AddEffectWithoutSkill with nil entity");
                }
    
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AddEffectWithoutSkill");

            // relay skill targets to another entity
            PushAndStoreNativeCall(env, l =>
            {
                // A nil entityB removes an existing relay component from entityA. A non-nil
                // entityB creates the component if needed and points it at entityB. A nil entityB
                // with no component changes nothing.
                var entityA = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var entityB = ScriptEngineUtils.ToObject<Entity>(env, 2);

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("RelaySkillTargetsTo {0} {1}", entityA, entityB);
                }
                
                if (entityA != null)
                {
                    var compTargetRelay = entityA.GetComponent<ACSkillEntityTargetRelay>();
                    // The removal branch runs only when a component exists, so clearing a relay
                    // that was never set is a no-op.
                    if (entityB == null && compTargetRelay != null)
                    {
                        entityA.RemoveComponent<ACSkillEntityTargetRelay>();
                    } else if (entityB != null)
                    {
                        if (compTargetRelay == null)
                        {
                            compTargetRelay = new ACSkillEntityTargetRelay();
                            entityA.AddComponent(compTargetRelay);
                        }
                        // The stored uid and the resolved reference are written together so that
                        // both name the same entityB.
                        compTargetRelay.EntityUid = entityB.UniqueId;
                        compTargetRelay.TmpEntityUidResolved = entityB;   
                    }
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("ignoring RelaySkillTargetsTo with nil entity");
                }
    
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RelaySkillTargetsTo");
        }
    }
}
