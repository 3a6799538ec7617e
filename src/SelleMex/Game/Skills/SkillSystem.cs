/*
 * Exposes game actions to Lua skill scripts and runs skill script functions with a per-call
 * context. The constructor registers native callbacks as Lua globals (instance storage, sound,
 * damage, healing, status effects, area queries, tickers, triggers, projectiles and links) and
 * defines Lua PushContext/PopContext helpers that save and restore the skill globals.
 * ExecuteSkillFunction sets executeContextSkillInstance, saves the Lua globals, switches
 * dimension, publishes the skill and caster as globals and calls the named Lua function. The
 * native callbacks read that field to learn which instance and caster they act for. The previous
 * instance is restored afterwards, so a nested skill call leaves the outer context intact.
 */
using System;
using System.Collections.Generic;
using Artemis;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Scripting;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Services;
using KeraLua;
using Lua = KeraLua.Lua;
using log4net;

namespace SelleMex.Game.Skills
{
    /// <summary>
    /// Most callbacks read executeContextSkillInstance directly, so they expect to be invoked from
    /// a Lua function that ExecuteSkillFunction started.
    /// </summary>
    public class SkillSystem : ScriptingSystemCore
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SkillSystem));

        /// <summary>
        /// The skill instance whose Lua function is currently running. It is null before any call
        /// and again after the outermost call returns, because ExecuteSkillFunction saves the
        /// previous value and puts it back when it finishes.
        /// </summary>
        private SkillInstance executeContextSkillInstance;
        /// <summary>
        /// Dimension of the running instance, or 0 when none is set. Sound, projectile and
        /// PushDimension calls use it, so they get the dimension that CreateSkillInstance recorded
        /// from the caster.
        /// </summary>
        private int DimensionExecuteContextSkillInstance
        {
            get
            {
                if (executeContextSkillInstance == null)
                {
                    return 0;
                }
                return executeContextSkillInstance.Dimension;
            }
        }

        /// <summary>
        /// Skill definitions keyed by id, built in the constructor and passed to
        /// SkillInstance.GetDefinition during calls. If two definitions share an id, the later one
        /// in skillDefs wins. A null skillDefs leaves the map empty.
        /// </summary>
        private Dictionary<int, SkillDefinition> skillIdDefinitionMap = new Dictionary<int, SkillDefinition>();

        /// <summary>
        /// Hands the definitions to the base, registers the Lua bindings and the context stack
        /// helpers, then indexes skill definitions by id. The bindings run after the base
        /// constructor, into whose env they register.
        /// </summary>
        public SkillSystem(ISkillGameInterface gameInterface, IBalancingFileService balancingFileService, IEnumerable<SkillDefinition> skillDefs, IEnumerable<ItemDefinition> itemDefs)
            : base(gameInterface, balancingFileService, skillDefs, itemDefs)
        {
            if (log.IsInfoEnabled) log.Info("setting up skill system");
            BindSkillInstanceInterface();
            BindSkillGameInterface();
            LoadContextStackFunctions();

            skillIdDefinitionMap.Clear();
            if (skillDefs != null)
            {
                foreach (var def in skillDefs)
                {
                    skillIdDefinitionMap[def.Id] = def;
                }
            }
        }

        #region Lua bindings
        /// <summary>
        /// Gives Lua scripts a key/value store per skill instance. Two native functions read and
        /// write the running instance's Context, and a Lua table named instance forwards field
        /// access to them. That table never holds raw keys, so every read goes to __index and every
        /// write to __newindex. For example, instance.hits = 3 stores 3 in Context under "hits",
        /// and a later instance.hits returns it.
        /// </summary>
        void BindSkillInstanceInterface()
        {
            if (log.IsInfoEnabled) log.Info("binding skill instance interface");

            // _instance_set(name, value) writes into the running instance's Context. The values
            // live on the SkillInstance, so a later ExecuteSkillFunction call with the same
            // instance sees what an earlier call stored.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var name = ScriptEngineUtils.ToReadableString(env, 1);
                var value = ScriptEngineContext.ToValue(env, 2);
                if (log.IsDebugEnabled) log.DebugFormat("_instance_set {0} {1}", name, value);

                // The stack is cleared only after name and value have been read into locals.
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                executeContextSkillInstance.Context.Set(name, value);

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "_instance_set");

            // _instance_get(name) pushes the stored value and returns 1 when the key exists.
            // Otherwise it returns 0 results, which Lua sees as nil, so unset keys read as nil
            // rather than raising an error.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var name = ScriptEngineUtils.ToReadableString(env, 1);
                if (log.IsDebugEnabled) log.DebugFormat("_instance_get {0}", name);
                
                var context = executeContextSkillInstance.Context;

                if (context.Has(name))
                {
                    ScriptEngineContext.PushValue(env, context.Get(name), gameInterface.GetEntityWorld());
                    return 1;
                }

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "_instance_get");

            // setup global skill instance value system
            ScriptEngine.RunAnyCode(env, "\ninstance = {}\nsetmetatable(instance, {\n\t__index = function(table, key)\n\t\treturn _instance_get(key)\n\tend,\n\t\n\t__newindex = function(table, key, value)\n       \t_instance_set(key, value)\n\tend,\n})\n", false);
        }

        /// <summary>
        /// Registers each game action as a Lua global. Every callback follows one pattern: read
        /// arguments by stack position starting at 1, clear the whole stack with LuaPop(LuaGetTop),
        /// push any results and return how many values were pushed. Optional trailing arguments are
        /// tested with IsParameterSet and fall back to defaults.
        /// </summary>
        void BindSkillGameInterface()
        {
            if (log.IsInfoEnabled) log.Info("binding skill game interface");

            // SoundAt(id, pos[, radius]) plays in the running instance's dimension. It tags the
            // sound with the instance's hash code, or with 0 when no instance is running.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var soundId = ScriptEngineUtils.ToReadableString(env, 1);
                var pos = ScriptEngineUtils.ToVec2(env, 2);
                // The radius is 0 when argument 3 is omitted. The value is passed on as given.
                float radius = 0.0f;
                if (ScriptEngineUtils.IsParameterSet(env, 3))
                {
                    radius = ScriptEngineUtils.ToFloat(env, 3);
                }
                if (log.IsDebugEnabled) log.DebugFormat("SoundAt {0} {1} {2}", soundId, pos, radius);

                // With no running instance, both the dimension and the tag are 0.
                gameInterface.SoundPlayAt(DimensionExecuteContextSkillInstance, soundId, pos, executeContextSkillInstance != null ? executeContextSkillInstance.GetHashCode() : 0, radius);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SoundAt");

            // SoundStopAt mirrors SoundAt argument for argument, including the default radius of 0
            // and the tag taken from the instance. A stop call from the same instance therefore
            // passes the same dimension and tag as the matching SoundAt.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var soundId = ScriptEngineUtils.ToReadableString(env, 1);
                var pos = ScriptEngineUtils.ToVec2(env, 2);
                float radius = 0.0f;
                if (ScriptEngineUtils.IsParameterSet(env, 3))
                {
                    radius = ScriptEngineUtils.ToFloat(env, 3);
                }
                if (log.IsDebugEnabled) log.DebugFormat("SoundStopAt {0} {1} {2}", soundId, pos, radius);

                gameInterface.SoundStopAt(DimensionExecuteContextSkillInstance, soundId, pos, executeContextSkillInstance != null ? executeContextSkillInstance.GetHashCode() : 0, radius);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SoundStopAt");

            // ShowPopup(entity, title, onAnswer, options[, text]) leaves text null when argument 5
            // is omitted. onAnswer is passed on as a string and options as a list of strings.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var title = ScriptEngineUtils.ToReadableString(env, 2);
                var onAnswer = ScriptEngineUtils.ToReadableString(env, 3);
                var options = ScriptEngineUtils.ToListString(env, 4);
                string text = null;
                if (ScriptEngineUtils.IsParameterSet(env, 5))
                {
                    text = ScriptEngineUtils.ToReadableString(env, 5);
                }
                if (log.IsDebugEnabled) log.DebugFormat("ShowPopup {0} {1} {2} {3} {4}", entity, title, onAnswer, options, text);

                // The popup is requested only when an instance is running and its caster uid is
                // positive; otherwise the arguments are dropped with no warning.
                if (executeContextSkillInstance != null && executeContextSkillInstance.CasterUniqueId > 0)
                {
                    gameInterface.SkillShowPopup(executeContextSkillInstance, entity, title, onAnswer, options, text);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "ShowPopup");

            // EffectiveDamage(dmg[, type]) returns the damage adjusted for the caster by
            // gameInterface.EffectiveDamage. Argument 2 is cast straight to DamageType and
            // defaults to TRUE_DMG. With no running instance, or a caster uid of 0, the value
            // comes back unchanged: EffectiveDamage(10) then yields 10.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var dmg = ScriptEngineUtils.ToFloat(env, 1);
                var dmgType = DamageType.TRUE_DMG;
                if (ScriptEngineUtils.IsParameterSet(env, 2))
                {
                    dmgType = (DamageType)ScriptEngineUtils.ToInt(env, 2);
                }
                if (log.IsDebugEnabled) log.DebugFormat("EffectiveDamage {0} {1}", dmg, dmgType);

                if (executeContextSkillInstance != null && executeContextSkillInstance.CasterUniqueId > 0)
                {
                    var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                    dmg = gameInterface.EffectiveDamage(caster, dmg, dmgType);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                // The result is pushed after the stack is cleared, so it is the only value Lua
                // receives.
                ScriptEngineUtils.Push(env, dmg);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "EffectiveDamage");

            // EffectiveHeal(amount) has the same shape as EffectiveDamage without a type. The
            // amount goes through gameInterface.EffectiveHeal only when a positive caster uid is
            // known; otherwise it is returned as given.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var heal = ScriptEngineUtils.ToFloat(env, 1);
                if (log.IsDebugEnabled) log.DebugFormat("EffectiveHeal {0}", heal);

                if (executeContextSkillInstance != null && executeContextSkillInstance.CasterUniqueId > 0)
                {
                    var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                    heal = gameInterface.EffectiveHeal(caster, heal);
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngineUtils.Push(env, heal);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "EffectiveHeal");

            // SpawnProjectile(isRay, radius, asset, src, dst, velocity, range, onHit, hitCount)
            // looks up the caster from the running instance and passes the instance, its dimension
            // and the onHit function name to the game.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                bool isRay = ScriptEngineUtils.ToBool(env, 1);
                var radius = ScriptEngineUtils.ToFloat(env, 2);
                var asset = ScriptEngineUtils.ToReadableString(env, 3);
                var src = ScriptEngineUtils.ToVec2(env, 4);
                var dst = ScriptEngineUtils.ToVec2(env, 5);
                var velocity = ScriptEngineUtils.ToFloat(env, 6);
                var range = ScriptEngineUtils.ToFloat(env, 7);

                var casterEntity = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                var onHit = ScriptEngineUtils.ToReadableString(env, 8);
                var entityHitCount = ScriptEngineUtils.ToInt(env, 9);

                if (log.IsDebugEnabled) log.DebugFormat("SpawnProjectile {0} {1} {2} {3} {4} {5} {6} {7} {8}", isRay, radius, asset, src, dst, velocity, range, onHit, entityHitCount);

                var result = gameInterface.SpawnProjectile(DimensionExecuteContextSkillInstance, isRay, radius, asset, src, dst, velocity, range, casterEntity, onHit, executeContextSkillInstance, entityHitCount);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                // PushEntityPosTupleToStack pushes two values, which matches the return count of
                // 2.
                ScriptEngine.PushEntityPosTupleToStack(env, result);
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SpawnProjectile");
            
            // Damage(entity, dmg[, type]) applies damage from the running instance's caster and
            // passes the skill definition id along with it. The caster lookup reads the running
            // instance before the nil check, and a nil entity only logs a warning. Nothing is
            // returned to Lua.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var dmg = ScriptEngineUtils.ToFloat(env, 2);
                var dmgType = DamageType.TRUE_DMG;
                if (ScriptEngineUtils.IsParameterSet(env, 3))
                {
                    dmgType = (DamageType)ScriptEngineUtils.ToInt(env, 3);
                }
                if (log.IsDebugEnabled) log.DebugFormat("Damage {0} {1} {2}", entity, dmg, dmgType);

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                if (entity != null)
                {
                    gameInterface.Damage(entity, dmg, caster, dmgType, executeContextSkillInstance.SkillDefinitionId);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring Damage with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
    
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Damage");

            // Heal(entity, amount) follows Damage: the caster comes from the running instance, a
            // nil target is logged and skipped, and no values are returned. It takes no damage
            // type or skill id.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var heal = ScriptEngineUtils.ToFloat(env, 2);
                if (log.IsDebugEnabled) log.DebugFormat("Heal {0} {1}", entity, heal);

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                if (entity != null)
                {
                    gameInterface.Heal(entity, heal, caster);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring Heal with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
    
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Heal");

            // Energy(entity, amount) has the same shape as Heal and forwards the amount and the
            // caster to gameInterface.Energy.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var energy = ScriptEngineUtils.ToFloat(env, 2);
                if (log.IsDebugEnabled) log.DebugFormat("Energy {0} {1}", entity, energy);

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                if (entity != null)
                {
                    gameInterface.Energy(entity, energy, caster);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring Energy with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
    
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Energy");

            // Slow, Invulnerable and Stun pass the running instance instead of a caster entity.
            // They skip a nil target with a warning, forward their strength and duration arguments
            // unchanged and return nothing.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var strength = ScriptEngineUtils.ToFloat(env, 2);
                var secondsDuration = ScriptEngineUtils.ToFloat(env, 3);
                if (log.IsDebugEnabled) log.DebugFormat("Slow {0} {1} {2}", entity, strength, secondsDuration);

                if (entity != null)
                {
                    gameInterface.Slow(entity, strength, secondsDuration, executeContextSkillInstance);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring Slow with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Slow");

            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var secondsDuration = ScriptEngineUtils.ToFloat(env, 2);
                if (log.IsDebugEnabled) log.DebugFormat("Invulnerable {0} {1}", entity, secondsDuration);

                if (entity != null)
                {
                    gameInterface.Invulnerable(entity, secondsDuration, executeContextSkillInstance);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring Invulnerable with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Invulnerable");

            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var entity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var secondsDuration = ScriptEngineUtils.ToFloat(env, 2);
                if (log.IsDebugEnabled) log.DebugFormat("Stun {0} {1}", entity, secondsDuration);

                if (entity != null)
                {
                    gameInterface.Stun(entity, secondsDuration, executeContextSkillInstance);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring Stun with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "Stun");

            // QueryEntitySphereSorted(pos, radius, maxTargets, canTargetCaster, group[, flags])
            // fills queryResult and pushes it to Lua as one value. Flags default to
            // QUERY_COMB_ANIMATE, and an int in argument 6 is cast directly to QueryFlags.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var radius = ScriptEngineUtils.ToFloat(env, 2);
                var maxTargets = ScriptEngineUtils.ToInt(env, 3);
                var canTargetCaster = ScriptEngineUtils.ToBool(env, 4);
                var whereEntityGroup = ScriptEngineUtils.ToReadableString(env, 5);
                var flags = QueryFlags.QUERY_COMB_ANIMATE;
                if (ScriptEngineUtils.IsParameterSet(env, 6))
                {
                    flags = (QueryFlags)ScriptEngineUtils.ToInt(env, 6);
                }
                if (log.IsDebugEnabled) log.DebugFormat("QueryEntitySphereSorted {0} {1} {2} {3} {4} {5}", pos, radius, maxTargets, canTargetCaster, whereEntityGroup, flags);

                // All four query callbacks reuse queryResult, so it is cleared first to keep an
                // earlier query's entities out of this result.
                queryResult.Clear();

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                gameInterface.QueryEntitySphereSorted(caster, pos, radius, queryResult, maxTargets, canTargetCaster, whereEntityGroup, flags);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushListEnityToStack(env, queryResult);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntitySphereSorted");

            // QueryEntitySphereSmart adds a target order string as argument 5, which
            // ParseTargetGroupOrderStringCached turns into an order. It passes null as the shape
            // filter, so only the sphere, group and flags narrow the result.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var radius = ScriptEngineUtils.ToFloat(env, 2);
                var maxTargets = ScriptEngineUtils.ToInt(env, 3);
                var canTargetCaster = ScriptEngineUtils.ToBool(env, 4);
                var targetOrder = ScriptEngineUtils.ToReadableString(env, 5);
                var whereEntityGroup = ScriptEngineUtils.ToReadableString(env, 6);
                var flags = QueryFlags.QUERY_COMB_ANIMATE;
                if (ScriptEngineUtils.IsParameterSet(env, 7))
                {
                    flags = (QueryFlags)ScriptEngineUtils.ToInt(env, 7);
                }
                if (log.IsDebugEnabled) log.DebugFormat("QueryEntitySphereSmart {0} {1} {2} {3} {4} {5}", pos, radius, maxTargets, canTargetCaster, targetOrder, whereEntityGroup);

                queryResult.Clear();

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                gameInterface.QueryEntitySphereSmart(caster, pos, radius, queryResult, maxTargets, TargetHelper.ParseTargetGroupOrderStringCached(targetOrder), canTargetCaster, null, whereEntityGroup, flags);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushListEnityToStack(env, queryResult);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntitySphereSmart");

            // QueryEntityConeSmart runs the same smart sphere query around pos with the cone's
            // radius as the coarse search. It then passes a cone predicate built from pos,
            // direction, radius and angle as the shape filter.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                // Argument 2 is a direction vector and argument 3 the cone angle in degrees.
                var direction = ScriptEngineUtils.ToVec2(env, 2);
                var angleInDeg = ScriptEngineUtils.ToFloat(env, 3);
                var radius = ScriptEngineUtils.ToFloat(env, 4);
                var maxTargets = ScriptEngineUtils.ToInt(env, 5);
                var canTargetCaster = ScriptEngineUtils.ToBool(env, 6);
                var targetOrder = ScriptEngineUtils.ToReadableString(env, 7);
                var whereEntityGroup = ScriptEngineUtils.ToReadableString(env, 8);
                var flags = QueryFlags.QUERY_COMB_ANIMATE;
                if (ScriptEngineUtils.IsParameterSet(env, 9))
                {
                    flags = (QueryFlags)ScriptEngineUtils.ToInt(env, 9);
                }
                if (log.IsDebugEnabled) log.DebugFormat("QueryEntityConeSmart {0} {1} {2} {3} {4} {5} {6} {7} {8}", pos, direction, angleInDeg, radius, maxTargets, canTargetCaster, targetOrder, whereEntityGroup, flags);

                var conePred = TargetHelper.CreateShapeFilterCone(pos, direction, radius, angleInDeg);
                queryResult.Clear();

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                gameInterface.QueryEntitySphereSmart(caster, pos, radius, queryResult, maxTargets, TargetHelper.ParseTargetGroupOrderStringCached(targetOrder), canTargetCaster, conePred, whereEntityGroup, flags);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushListEnityToStack(env, queryResult);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntityConeSmart");

            // QueryEntitySymetricTrapezoidSmart covers a trapezoid from "from" to "to" with widths
            // fromWidth and toWidth. The search sphere comes from
            // GetSymetricTrapezoidEnclosingSphere, used with sphere.a as centre and sphere.b as
            // radius. The lambda filter keeps positions inside the trapezoid, and it captures the
            // four shape arguments, which were read before the stack is cleared.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var from = ScriptEngineUtils.ToVec2(env, 1);
                var to = ScriptEngineUtils.ToVec2(env, 2);
                var fromWidth = ScriptEngineUtils.ToFloat(env, 3);
                var toWidth = ScriptEngineUtils.ToFloat(env, 4);
                var maxTargets = ScriptEngineUtils.ToInt(env, 5);
                var canTargetCaster = ScriptEngineUtils.ToBool(env, 6);
                var targetOrder = ScriptEngineUtils.ToReadableString(env, 7);
                var whereEntityGroup = ScriptEngineUtils.ToReadableString(env, 8);
                var flags = QueryFlags.QUERY_COMB_ANIMATE;
                if (ScriptEngineUtils.IsParameterSet(env, 9))
                {
                    flags = (QueryFlags)ScriptEngineUtils.ToInt(env, 9);
                }
                if (log.IsDebugEnabled) log.DebugFormat("QueryEntitySymetricTrapezoidSmart {0} {1} {2} {3} {4} {5} {6} {7} {8}", from, to, fromWidth, toWidth, maxTargets, canTargetCaster, targetOrder, whereEntityGroup, flags);

                var sphere = GameMathHelper.GetSymetricTrapezoidEnclosingSphere(from, to, fromWidth, toWidth);
                var shapeFilter = new QuerySmartShapeFilter((entity, pos) => { return GameMathHelper.IsInsideSymetricTrapezoid(pos, from, to, fromWidth, toWidth); });
                queryResult.Clear();

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                gameInterface.QueryEntitySphereSmart(caster, sphere.a, sphere.b, queryResult, maxTargets, TargetHelper.ParseTargetGroupOrderStringCached(targetOrder), canTargetCaster, shapeFilter, whereEntityGroup, flags);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                ScriptEngine.PushListEnityToStack(env, queryResult);
                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "QueryEntitySymetricTrapezoidSmart");

            // AddEffect(target, type, factor, duration[, endsOnCast[, param]]) casts the type from
            // an int to EffectType. It passes the running instance and a null callback name to
            // gameInterface.AddEffect.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var effectType = (EffectType)ScriptEngineUtils.ToInt(env, 2);
                var factor = ScriptEngineUtils.ToFloat(env, 3);
                var duration = ScriptEngineUtils.ToFloat(env, 4);
                // endsOnCast defaults to false and param to 0 when omitted.
                var endsOnCast = ScriptEngineUtils.IsParameterSet(env, 5) ? ScriptEngineUtils.ToBool(env, 5) : false;
                var param = ScriptEngineUtils.IsParameterSet(env, 6) ? ScriptEngineUtils.ToInt(env, 6) : 0;
                if (log.IsDebugEnabled) log.DebugFormat("AddEffect {0} {1} {2} {3} {4} {5}", target, effectType, factor, duration, endsOnCast, param);

                if (target != null)
                {
                    gameInterface.AddEffect(target, effectType, factor, duration, executeContextSkillInstance, null, endsOnCast, param);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring AddEffect with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AddEffect");

            // AddEffectWithCallback matches AddEffect except that argument 5 is a string passed on
            // as the callback name. That shifts the optional endsOnCast and param to arguments 6
            // and 7.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var effectType = (EffectType)ScriptEngineUtils.ToInt(env, 2);
                var factor = ScriptEngineUtils.ToFloat(env, 3);
                var duration = ScriptEngineUtils.ToFloat(env, 4);
                var effectCausedCallbackFunctionName = ScriptEngineUtils.ToReadableString(env, 5);
                var endsOnCast = ScriptEngineUtils.IsParameterSet(env, 6) ? ScriptEngineUtils.ToBool(env, 6) : false;
                var param = ScriptEngineUtils.IsParameterSet(env, 7) ? ScriptEngineUtils.ToInt(env, 7) : 0;
                if (log.IsDebugEnabled) log.DebugFormat("AddEffectWithCallback {0} {1} {2} {3} {4} {5} {6}", target, effectType, factor, duration, effectCausedCallbackFunctionName, endsOnCast, param);

                if (target != null)
                {
                    gameInterface.AddEffect(target, effectType, factor, duration, executeContextSkillInstance, effectCausedCallbackFunctionName, endsOnCast, param);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring AddEffectWithCallback with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "AddEffectWithCallback");

            // CountEffectsCausedBySkill(target, type) pushes the count that gameInterface reports
            // for the running instance and that effect type. A nil target pushes 0.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var effectType = (EffectType)ScriptEngineUtils.ToInt(env, 2);
                if (log.IsDebugEnabled) log.DebugFormat("CountEffectsCausedBySkill {0} {1}", target, effectType);

                var result = 0;
                if (target != null)
                {
                    result = gameInterface.CountEffectsCausedBySkillInstance(target, executeContextSkillInstance, effectType);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring CountEffectsCausedBySkill with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngineUtils.Push(env, result);

                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "CountEffectsCausedBySkill");

            // CountEffects(target, type) counts effects of the type without passing the instance,
            // and pushes 0 for a nil target.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var effectType = (EffectType)ScriptEngineUtils.ToInt(env, 2);
                if (log.IsDebugEnabled) log.DebugFormat("CountEffects {0} {1}", target, effectType);

                var result = 0;
                if (target != null)
                {
                    result = gameInterface.CountEffects(target, effectType);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring CountEffectsCausedBySkill with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngineUtils.Push(env, result);

                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "CountEffects");

            // RemoveEffectsCausedBySkill(target) takes no effect type. It pushes the number
            // returned by gameInterface, or 0 for a nil target.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var target = ScriptEngineUtils.ToObject<Entity>(env, 1);
                if (log.IsDebugEnabled) log.DebugFormat("RemoveEffectsCausedBySkill {0}", target);

                var result = 0;
                if (target != null)
                {
                    result = gameInterface.RemoveEffectsCausedBySkill(target, executeContextSkillInstance);
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("ignoring RemoveEffectsCausedBySkill with nil entity");
                }

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngineUtils.Push(env, result);

                return 1;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "RemoveEffectsCausedBySkill");

            // SpawnTicker(pos, attachTo, charges, timeout, functionName) turns a nil attachTo into
            // uid 0. The ticker is returned to Lua as the two values pushed by
            // PushEntityPosTupleToStack.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var attachTo = ScriptEngineUtils.ToObject<Entity>(env, 2);
                var numCharges = ScriptEngineUtils.ToInt(env, 3);
                var timeoutSeconds = ScriptEngineUtils.ToFloat(env, 4);
                string functionName = ScriptEngineUtils.ToReadableString(env, 5);
                if (log.IsDebugEnabled) log.DebugFormat("SpawnTicker {0} {1} {2} {3} {4}", pos, attachTo, numCharges, timeoutSeconds, functionName);

                var ticker = gameInterface.SpawnTicker(executeContextSkillInstance, pos, attachTo != null ? attachTo.UniqueId : 0, numCharges, timeoutSeconds, functionName);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngine.PushEntityPosTupleToStack(env, ticker);
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SpawnTicker");

            // InvokeLater(pos, attachTo, timeout, functionName) takes the same arguments as
            // SpawnTicker minus the charge count, converts attachTo to its UniqueId or 0, and
            // returns nothing.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var attachTo = ScriptEngineUtils.ToObject<Entity>(env, 2);
                var timeoutSeconds = ScriptEngineUtils.ToFloat(env, 3);
                var functionName = ScriptEngineUtils.ToReadableString(env, 4);
                if (log.IsDebugEnabled) log.DebugFormat("InvokeLater {0} {1} {2} {3}", pos, attachTo, timeoutSeconds, functionName);

                gameInterface.InvokeLater(executeContextSkillInstance, pos, attachTo != null ? attachTo.UniqueId : 0, timeoutSeconds, functionName);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "InvokeLater");

            // SpawnTrigger creates the trigger for the running instance and returns it as two
            // values, like SpawnTicker.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var pos = ScriptEngineUtils.ToVec2(env, 1);
                var radius = ScriptEngineUtils.ToFloat(env, 2);
                var timeout = ScriptEngineUtils.ToFloat(env, 3);
                // Two Lua function names are passed: one for an entity entering the radius and one
                // for an entity leaving it.
                var enterCallback = ScriptEngineUtils.ToReadableString(env, 4);
                var leaveCallback = ScriptEngineUtils.ToReadableString(env, 5);
                if (log.IsDebugEnabled) log.DebugFormat("SpawnTrigger {0} {1} {2} {3} {4}", pos, radius, timeout, enterCallback, leaveCallback);

                var trigger = gameInterface.SpawnTrigger(executeContextSkillInstance, pos, radius, timeout, enterCallback, leaveCallback);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                ScriptEngine.PushEntityPosTupleToStack(env, trigger);
                return 2;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "SpawnTrigger");

            // StopChanneling and StopAllOtherChannelings take no arguments. They pass both the
            // running instance's caster and the instance itself to the game.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                if (log.IsDebugEnabled) log.DebugFormat("StopChanneling");

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                gameInterface.StopChanneling(caster, executeContextSkillInstance);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "StopChanneling");

            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                if (log.IsDebugEnabled) log.DebugFormat("StopAllOtherChannelings");

                var caster = FindEntityByUniqueId(executeContextSkillInstance.CasterUniqueId);
                gameInterface.StopAllOtherChannelings(caster, executeContextSkillInstance);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "StopAllOtherChannelings");

            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
    
                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "DestroySkillInstance");

            // CreateLink(from, to, maxCount, type, onBreak, maxDistance, asset) creates a link for
            // the running instance. The link entity is not returned to Lua; it is registered on
            // the instance through AddEntityPreventingCleanup.
            PushAndStoreNativeCall(env, (LuaState l) =>
            {
                var fromEntity = ScriptEngineUtils.ToObject<Entity>(env, 1);
                var toEntity = ScriptEngineUtils.ToObject<Entity>(env, 2);
                var maxCount = ScriptEngineUtils.ToInt(env, 3);
                var linkType = ScriptEngineUtils.ToReadableString(env, 4);
                var onBreakCallback = ScriptEngineUtils.ToReadableString(env, 5);
                var maxDistance = ScriptEngineUtils.ToFloat(env, 6);
                var asset = ScriptEngineUtils.ToReadableString(env, 7);
                if (log.IsDebugEnabled) log.DebugFormat("CreateLink {0} {1} {2} {3} {4} {5} {6}", fromEntity, toEntity, maxCount, linkType, onBreakCallback, maxDistance, asset);

                var linkEntity = gameInterface.CreateLink(executeContextSkillInstance, fromEntity, toEntity, maxCount, linkType, onBreakCallback, maxDistance, asset);
                executeContextSkillInstance.AddEntityPreventingCleanup(linkEntity);

                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                return 0;
            });
            Lua.LuaNetSetGlobal(env.Ptr, "CreateLink");
        }

        #endregion

        /// <summary>
        /// Builds a SkillInstance for skillDef's id and the caster and lets the game's instance
        /// collection assign its id through AssignAndSetId. It then stamps the creation time from
        /// the game clock and the dimension from the caster's visibility, which
        /// DimensionExecuteContextSkillInstance later returns while the instance runs.
        /// </summary>
        public SkillInstance CreateSkillInstance(SkillDefinition skillDef, Entity caster, int skillPoints)
        {
            var result = gameInterface.GetSkillInstances().AssignAndSetId(new SkillInstance(skillDef.Id, caster, skillPoints));
            result.TimeCreated = gameInterface.GetClock().Time;
            result.Dimension = VisibilityHelper.GetDimension(caster);
            return result;
        }
    
        /// <summary>
        /// Defines the Lua helpers PushContext and PopContext over a local stack. PushContext
        /// copies the nine globals named in stackContextGlobals into a new entry, and PopContext
        /// writes the top entry back into _G and removes it, so an outer call gets back the skill
        /// and caster values that a nested call overwrote. A global that was nil at push time is
        /// reset to nil. Popping an empty stack raises a Lua error. The list has to name every
        /// global ExecuteSkillFunction sets, or that global would keep the inner call's value after
        /// it returns.
        /// </summary>
        public void LoadContextStackFunctions()
        {
            // create a lua call context stack
            ScriptEngine.RunAnyCode(env, @"
local currentStackIndex = 0
local stack = {}
local stackContextGlobals = {""skill"", ""skill_def"", ""skill_instance"", ""skill_points"", ""caster"", ""caster_uid"", ""caster_pos"", ""caster_lookat"", ""skill_instance_id""}

function PushContext()
    local entry = {}
    
    for k,v in pairs(stackContextGlobals) do
        entry[v] = _G[v] 
    end
    
    currentStackIndex = currentStackIndex + 1
    stack[currentStackIndex] = entry
end

function PopContext()
    if currentStackIndex > 0 then
        local entry = stack[currentStackIndex]
        stack[currentStackIndex] = nil
        
        currentStackIndex = currentStackIndex - 1
        
        for k,v in pairs(stackContextGlobals) do
            _G[v]  = entry[v] 
        end
    else
        error(""pop skill call context without an previous push"")
        for k,v in pairs(stackContextGlobals) do
            _G[v]  = nil
        end
    end
end
", 
            false);
            
        }
        
        /// <summary>
        /// Skips a null or empty function name with no warning; any other name goes to
        /// ExecuteSkillFunction.
        /// </summary>
        public void TryToExecuteSkillFunction(SkillInstance skillInstance, string functionName, Vec2 targetPos, Entity targetEntity = null, object parameter = null)
        {
            if (!String.IsNullOrEmpty(functionName))
            {
                ExecuteSkillFunction(skillInstance, functionName, targetPos, targetEntity, parameter);
            }
        }
    
        /// <summary>
        /// Runs the named Lua function for skillInstance with targetPos, targetEntity and parameter
        /// as its arguments. Setup order: the C# field is switched, PushContext saves the Lua
        /// globals, the dimension is pushed, the globals are set and the function is called.
        /// Teardown runs in reverse: dimension, then PopContext, then the field. A null instance or
        /// a missing caster returns before any Lua state changes and records no timing.
        /// </summary>
        public void ExecuteSkillFunction(SkillInstance skillInstance, string functionName, Vec2 targetPos, Entity targetEntity, object parameter = null)
        {
            if (skillInstance == null)
            {
                log.WarnFormat("could not execute skill function {0} -> null skill instance", functionName);
                return;
            }
            
            // store old environment in case this call is nested
            var oldContext = executeContextSkillInstance;
            // setup environment for call
            executeContextSkillInstance = skillInstance;

            var casterUid = executeContextSkillInstance.CasterUniqueId;
            var caster = FindEntityByUniqueId(casterUid);
            if (caster == null)
            {
                log.WarnFormat("could not execute skill function {0} -> null caster", functionName);
                executeContextSkillInstance = oldContext;
                return;
            }

            // Timing starts after the early exits, so only calls that reach Lua are reported.
            var runtimeStart = this.runningStopwatch.ElapsedMilliseconds;

            // These flags tell the catch block how far setup got. Only when the dimension was
            // pushed and the Lua call did not complete does the catch block pop the dimension and
            // the context itself. Once callFinished is set, the normal path has already reached
            // PopDimension, so the pops are not repeated.
            bool dimPushed = false;
            bool callFinished = false;
            try
            {
                // save global state
                ScriptEngine.Call(env, "PushContext");

                // switch dimension, before default passes
                PushDimension(DimensionExecuteContextSkillInstance);
                dimPushed = true;
                
                // setup environment globals
                LoadSkillDescriptionIntoGlobalVariable("skill", skillInstance.GetDefinition(skillIdDefinitionMap), skillInstance.SkillPoints);
                // Together with skill above, these are the nine globals that PushContext saved, so
                // every value set here is restored by PopContext.
                ScriptEngineUtils.SetGlobalObject(env, "skill_def", skillInstance.GetDefinition(skillIdDefinitionMap));
                ScriptEngineUtils.SetGlobalObject(env, "skill_instance", skillInstance);
                ScriptEngineUtils.SetGlobal(env, "skill_instance_id", skillInstance.Id);
                ScriptEngineUtils.SetGlobal(env, "skill_points", skillInstance.SkillPoints);
                ScriptEngineUtils.SetGlobalObject(env, "caster", caster);
                ScriptEngineUtils.SetGlobalObject(env, "caster_uid", casterUid);
                var casterPos = PositionHelper.GetPosition(caster);
                ScriptEngineUtils.SetGlobalVec2(env, "caster_pos", casterPos);
                // caster_lookat falls back to the caster position when the caster has no
                // ACCharacter component, so the global is set in both cases.
                var ciCaster = caster != null ? caster.GetComponent<ACCharacter>() : null;
                ScriptEngineUtils.SetGlobalVec2(env, "caster_lookat", ciCaster != null ? ciCaster.LookAt : casterPos);

                // run the function
                if (log.IsDebugEnabled) log.DebugFormat("ExecuteSkillFunction {0} skill {1} by {2} on {3} / {4}", functionName, skillInstance.GetDefinition(skillIdDefinitionMap).Id, caster, targetPos, targetEntity);
                
                // A target carrying ACSkillEntityTargetRelay is replaced by the entity its
                // EntityUid resolves to. TmpEntityUidResolved is passed by ref so that Resolve can
                // update it. If resolution yields null, the original target is kept.
                if (targetEntity != null)
                {
                    var relayCompo = targetEntity.GetComponent<ACSkillEntityTargetRelay>();
                    if (relayCompo != null)
                    {
                        var resolvedEntity = EntityRefHelper.Resolve(relayCompo.EntityUid, ref relayCompo.TmpEntityUidResolved, gameInterface.GetEntityWorld());
                        if (resolvedEntity != null)
                        {
                            if (log.IsDebugEnabled) log.DebugFormat("relay target {0} to {1}", targetEntity, resolvedEntity);
                            targetEntity = resolvedEntity;
                        }
                    }
                }
                
                // If this call throws, callFinished stays false and the catch block does the
                // teardown instead of the lines below.
                ScriptEngine.Call(env, functionName, targetPos, targetEntity, parameter);

                callFinished = true;
                PopDimension();
                
                // restore old state before call scope
                ScriptEngine.Call(env, "PopContext");
            }
            catch(Exception exc)
            {
                // Exceptions are logged and swallowed, so the caller carries on; the context field
                // is still restored and the timing still reported afterwards.
                log.ErrorFormat("Exception during skill call ({1}): {0} / {2}", exc.Message, functionName, exc.StackTrace);
 
                if (dimPushed && !callFinished)
                {
                    PopDimension();
                    ScriptEngine.Call(env, "PopContext");
                }
            }

            // restore old environment
            executeContextSkillInstance = oldContext;
            
            // benchmark
            var runtimeSpent = this.runningStopwatch.ElapsedMilliseconds - runtimeStart;
            // Time is reported under the "skills" category with the function name, including calls
            // that ended in an exception.
            NotifyCallExecutionTime("skills", functionName, runtimeSpent);
            if (log.IsDebugEnabled) log.DebugFormat("ExecuteSkillFunction {0} dt {1} ms", functionName, runtimeSpent);
        }
    }
}
