/*
 * Runs named Lua script functions for the game, either in a given dimension or on behalf of an
 * entity that carries an ACScript component. Every call follows the same pattern: switch to the
 * target dimension with a DimensionSwitch, call into ScriptEngine, log and swallow any exception,
 * then report the elapsed milliseconds through NotifyCallExecutionTime. Entity calls first publish
 * the component's Context as the Lua global _context, creating and storing one on the component if
 * it has none. They also pass the entity as the first script argument, ahead of the caller's
 * arguments. ScriptValue is a small tagged value that holds a string, a number, a boolean or a
 * Vec2.
 */
using System;
using System.Collections.Generic;
using KeraLua;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Skill;
using SelleMex.Data.Item;
using Artemis;
using Artemis.Utils;
using SelleMex.Data.Core;
using SelleMex.Data.Scripting;
using SelleMex.Services;
using SelleMex.Game.Helpers;

namespace SelleMex.Game.Skills
{
	/// <summary>
	/// Tagged value: Type says which field the constructor set, and the other fields keep their
	/// defaults.
	/// </summary>
	public class ScriptValue {
		public ValueType Type;
		public string StringValue;
		public float NumberValue;
		public bool BooleanValue;
		public Vec2 Vec2Value;

		public ScriptValue(string s) {
			this.Type = ValueType.STRING;
			this.StringValue = s;
		}

		public ScriptValue(bool b) {
			this.Type = ValueType.BOOLEAN;
			this.BooleanValue = b;
		}

		/// <summary>
		/// Integers are stored as float in NumberValue, so they share the NUMBER type with float
		/// values.
		/// </summary>
		public ScriptValue(int i) {
			this.Type = ValueType.NUMBER;
			this.NumberValue = i;
		}

		public ScriptValue(float f) {
			this.Type = ValueType.NUMBER;
			this.NumberValue = f;
		}

		public ScriptValue(Vec2 v) {
			this.Type = ValueType.VEC2;
			this.Vec2Value = v;
		}

		public enum ValueType {
			STRING = 0,
			NUMBER = 1,
			BOOLEAN = 2,
			VEC2 = 3
		}
	}

    public class ScriptSystem : ScriptingSystemCore
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScriptSystem));

        public ScriptSystem(ISkillGameInterface gameInterface, IBalancingFileService balancingFileService,
                    IEnumerable<SkillDefinition> skillDefs, IEnumerable<ItemDefinition> itemDefs)
            : base(gameInterface, balancingFileService, skillDefs, itemDefs)
        {
            if (log.IsInfoEnabled)
                log.Info("setting up scripting system");
        }

        /// <summary>
        /// Calls a script function with the arguments exactly as given, inside the given dimension;
        /// errors are logged and not rethrown, so the caller gets no signal of failure.
        /// </summary>
        public void ExecuteScriptFunction(int dimension, string functionName, params object[] args)
        {
            // Timing starts before the try so that failed calls are still measured and reported
            // below.
            long startMillis = runningStopwatch.ElapsedMilliseconds;
            try
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("ExecuteScriptFunction {0}", functionName);
                // The using block pops the dimension again even when the call throws.
                using (new DimensionSwitch(this, dimension))
				{
	                ScriptEngine.Call(env, functionName, args);
				}
            }
            catch (Exception e)
            {
                log.ErrorFormat("Exception during script call ({1}): {0} / {2}", e.Message, functionName, e.StackTrace);
            }

            // Elapsed time is reported under the "scripts" context whether the call succeeded or
            // not.
            long elapsedMillis = runningStopwatch.ElapsedMilliseconds - startMillis;
            NotifyCallExecutionTime("scripts", functionName, elapsedMillis);

            if (log.IsDebugEnabled)
                log.DebugFormat("ExecuteScriptFunction {0} dt {1} ms", functionName, elapsedMillis);
        }
        
        /// <summary>
        /// Looks up the entity's ACScript and forwards to ExecuteScriptFunctionOnEntity with its
        /// stored context; a null entity is ignored silently, and an entity without the component
        /// only logs a warning.
        /// </summary>
        public void TryToExecuteScriptFunctionOnEntity(Entity entity, string functionName, params object[] args)
        {
            if (entity == null)
                return;

            ACScript script = entity.GetComponent<ACScript>();

            if (script != null)
            {
                ExecuteScriptFunctionOnEntity(entity, script, script.Context, functionName, args);
            }
            else
            {
                if (log.IsWarnEnabled)
                    log.WarnFormat("cant call {0}, no scripting component on entity {1}", functionName, entity);
            }
        }

        /// <summary>
        /// Calls a script function with the entity prepended to the arguments, running in the
        /// entity's own dimension with the context exposed to Lua as _context.
        /// </summary>
        public void ExecuteScriptFunctionOnEntity(Entity entity, ACScript src, SelleMex.Data.Scripting.Context context, string functionName, params object[] args)
        {
            // A missing context is created and stored on src, so later calls on the same component
            // reuse it along with any state the script keeps there.
            if (context == null)
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("creating context for script", src);

                src.Context = new SelleMex.Data.Scripting.Context();
                context = src.Context;
            }

            long startMillis = runningStopwatch.ElapsedMilliseconds;
            try
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("ExecuteScriptFunction {0} on {1}", functionName, entity);

                // _context is one shared global that each entity call overwrites, so it has to be
                // set right before the call to point at this entity's context.
                ScriptEngineUtils.PushObject(env, context);
                Lua.LuaNetSetGlobal(env.Ptr, "_context");
				
				if (args.Length == 0)
				{
	                using (new DimensionSwitch(this, VisibilityHelper.GetDimension(entity)))
					{
	                    ScriptEngine.Call(env, functionName, entity);
					}
				}
				else
				{
	                // Builds the argument list with the entity first: args (5, "x") become
	                // [entity, 5, "x"].
	                object[] realArgs = new object[1 + args.Length];
					realArgs[0] = entity;
					for (int i = 1; i < realArgs.Length; ++i)
					{
						realArgs[i] = args[i - 1];
					}
					using (new DimensionSwitch(this, VisibilityHelper.GetDimension(entity)))
					{
	                    ScriptEngine.Call(env, functionName, realArgs);
					}
				}

				
            }
            catch (Exception e)
            {
                log.ErrorFormat("Exception during script call ({1}): {0} / {2}", e.Message, functionName, e.StackTrace);
            }

            long elapsedMillis = runningStopwatch.ElapsedMilliseconds - startMillis;
            NotifyCallExecutionTime("scripts", functionName, elapsedMillis);

            if (log.IsDebugEnabled)
                log.DebugFormat("ExecuteScriptFunction {0} dt {1} ms", functionName, elapsedMillis);
        }

        /// <summary>
        /// Same flow as ExecuteScriptFunctionOnEntity, but returns the script's boolean result;
        /// false is returned when the call throws.
        /// </summary>
        public bool ExecuteScriptFunctionOnEntityWithBoolResult(Entity entity, ACScript src, SelleMex.Data.Scripting.Context context, string functionName, params object[] args)
        {
            bool result = false;
            if (context == null)
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("creating context for script", src);

                src.Context = new SelleMex.Data.Scripting.Context();
                context = src.Context;
            }

            long startMillis = runningStopwatch.ElapsedMilliseconds;
            try
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("ExecuteScriptFunction {0} on {1}", functionName, entity);

                ScriptEngineUtils.PushObject(env, context);
                Lua.LuaNetSetGlobal(env.Ptr, "_context");

                if (args.Length == 0)
                {
                    using (new DimensionSwitch(this, VisibilityHelper.GetDimension(entity)))
                    {
                        result = ScriptEngine.CallWithBoolResult(env, functionName, entity);
                    }
                }
                else
                {
                    object[] realArgs = new object[1 + args.Length];
                    realArgs[0] = entity;
                    for (int i = 1; i < realArgs.Length; ++i)
                    {
                        realArgs[i] = args[i - 1];
                    }
                    using (new DimensionSwitch(this, VisibilityHelper.GetDimension(entity)))
                    {
                        result = ScriptEngine.CallWithBoolResult(env, functionName, realArgs);
                    }
                }


            }
            catch (Exception e)
            {
                log.ErrorFormat("Exception during script call ({1}): {0} / {2}", e.Message, functionName, e.StackTrace);
            }

            long elapsedMillis = runningStopwatch.ElapsedMilliseconds - startMillis;
            NotifyCallExecutionTime("scripts", functionName, elapsedMillis);

            if (log.IsDebugEnabled)
                log.DebugFormat("ExecuteScriptFunction {0} dt {1} ms", functionName, elapsedMillis);

            return result;
        }

        /// <summary>
        /// Same flow with an int result; 0 is returned when the call throws, which callers cannot
        /// tell apart from a real 0.
        /// </summary>
        public int ExecuteScriptFunctionOnEntityWithIntResult(Entity entity, ACScript src, SelleMex.Data.Scripting.Context context, string functionName, params object[] args)
        {
            int result = 0;
            if (context == null)
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("creating context for script", src);

                src.Context = new SelleMex.Data.Scripting.Context();
                context = src.Context;
            }

            long startMillis = runningStopwatch.ElapsedMilliseconds;
            try
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("ExecuteScriptFunction {0} on {1}", functionName, entity);

                ScriptEngineUtils.PushObject(env, context);
                Lua.LuaNetSetGlobal(env.Ptr, "_context");

                if (args.Length == 0)
                {
                    using (new DimensionSwitch(this, VisibilityHelper.GetDimension(entity)))
                    {
                        result = ScriptEngine.CallWithIntResult(env, functionName, entity);
                    }
                }
                else
                {
                    object[] realArgs = new object[1 + args.Length];
                    realArgs[0] = entity;
                    for (int i = 1; i < realArgs.Length; ++i)
                    {
                        realArgs[i] = args[i - 1];
                    }
                    using (new DimensionSwitch(this, VisibilityHelper.GetDimension(entity)))
                    {
                        result = ScriptEngine.CallWithIntResult(env, functionName, realArgs);
                    }
                }


            }
            catch (Exception e)
            {
                log.ErrorFormat("Exception during script call ({1}): {0} / {2}", e.Message, functionName, e.StackTrace);
            }

            long elapsedMillis = runningStopwatch.ElapsedMilliseconds - startMillis;
            NotifyCallExecutionTime("scripts", functionName, elapsedMillis);

            if (log.IsDebugEnabled)
                log.DebugFormat("ExecuteScriptFunction {0} dt {1} ms", functionName, elapsedMillis);

            return result;
        }
    }
}
