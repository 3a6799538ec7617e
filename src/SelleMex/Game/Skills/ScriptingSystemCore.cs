/*
 * Builds and holds the Lua environment that skill scripts run in. The constructor creates the
 * environment, reads balancing and tracking from the entity system blackboard, and then runs a
 * fixed series of setup steps in that one environment: constants, native bindings, item and skill
 * definitions, and Lua helper functions. Native delegates given to Lua are added to
 * nativeCallReferences. A Lua `context` proxy table forwards reads and writes to the native
 * Context object stored in the Lua global `_context`. A stack of dimension numbers tracks the
 * current dimension.
 */
using Artemis;
using static SelleMex.Game.Skills.ScriptEngine;
using SelleMex.Data;
using SelleMex.Data.Scripting;
using System.Collections.Generic;
using Artemis.Manager;
using Artemis.System;
using System.Diagnostics;
using log4net;
using System.Collections;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;
using SelleMex.Counter;
using SelleMex.Services;
using KeraLua;

namespace SelleMex.Game.Skills
{
    public partial class ScriptingSystemCore
    {

        /// <summary>
        /// Lua keeps only a native function pointer, so the delegate is added to
        /// nativeCallReferences to keep it reachable by the garbage collector. The function is left
        /// on top of the Lua stack for the caller to store, for example with LuaNetSetGlobal.
        /// </summary>
        protected static void PushAndStoreNativeCall(Environment env, LuaNativeFunction fun)
        {
            nativeCallReferences.Add(fun);
            KeraLua.Lua.LuaPushStdCallCFunction(env.Ptr, fun);
        }

        protected Environment env;
        protected List<Entity> queryResult = new List<Entity>();
        protected ISkillGameInterface gameInterface;

        protected IBalancingFileService balancingFile;

        protected Dictionary<string, SelleMex.Data.Item.ItemDefinition> itemDefMap = new Dictionary<string, SelleMex.Data.Item.ItemDefinition>();
        protected Dictionary<int, SelleMex.Data.Item.ItemDefinition> itemDefIdMap = new Dictionary<int, SelleMex.Data.Item.ItemDefinition>();
        protected Dictionary<string, SkillDefinition> skillDefMap = new Dictionary<string, SkillDefinition>();

        private ITracking tracking;
        protected Balancing balancing;
        protected Stopwatch runningStopwatch;


        /// <summary>
        /// PushDimension and PopDimension must be paired. Popping more often than pushing throws,
        /// because Stack.Pop fails on an empty stack.
        /// </summary>
        private Stack<int> dimensionStacks = new Stack<int>();

        /// <summary>
        /// Returns the most recent push. After pushing 3 and then 5 it yields 5, after one pop it
        /// yields 3, and with nothing pushed it yields 0.
        /// </summary>
        protected int Dimension
        {
            get
            {
                if (dimensionStacks.Count > 0)
                {
                    return dimensionStacks.Peek();
                }
                else
                {
                    return 0;
                }
            }
        }

        public void PushDimension(int dimension)
        {
            dimensionStacks.Push(dimension);
        }

        public void PopDimension()
        {
            dimensionStacks.Pop();
        }

        public Environment __GetEnvForTesting()
        {
            return env;
        }

        public void ClearLuaStack()
        {
            ScriptEngineUtils.BalanceStack(env);

        }

        public ScriptingSystemCore(ISkillGameInterface gameInterface, IBalancingFileService balancingFile, IEnumerable<SkillDefinition> skillDefs, IEnumerable<SelleMex.Data.Item.ItemDefinition> itemDefs)
        {

            // Started on construction, so elapsed time counts from when the core was built.
            runningStopwatch = new Stopwatch();
            runningStopwatch.Start();

            if (log.IsInfoEnabled) log.Info("setting up scripting system core");

            this.gameInterface = gameInterface;
            this.env = ScriptEngine.CreateEnvironment();
            this.balancingFile = balancingFile;

            balancing = EntitySystem.BlackBoard.GetBalancing();

            SetGlobalConstants();
            SetupBasicFunctions();
            BindBasicFunction();
            BindGameInterface();
            LoadDefinitions(skillDefs, itemDefs);
            BindMoreGameInterface();
            LoadBasicMoreFunctions();
            tracking = EntitySystem.BlackBoard.GetTracking();

            LoadContextFunctions();
            LoadGlobalTracking();
        }

        public void Maintainance()
        {
            env.FreeAllHandles();
        }

        private void LoadGlobalTracking()
        {
            ScriptEngine.RunAnyCode(env,
@"

local trackGlobalsMetaTable = {
	
	__index = function (t, k)
		-- if k ~= ""_context"" then 
        error(""__index"", t, k)
		return rawget(t, k)
    end,
    
    __newindex = function (t, k, v)
		-- if k ~= ""_context"" then 
        error(""__newindex"", t, k, v)
		rawset(t, k, v)
    end,
    
}

-- setmetatable(_G, trackGlobalsMetaTable)

    ");
        }

        /// <summary>
        /// The proxy table itself stays empty, so __index and __newindex run for every key. Each
        /// read or write therefore reaches the native Context.
        /// </summary>
        private void LoadContextFunctions()
        {
            if (log.IsInfoEnabled) log.Info("loading context functions");

            ScriptEngine.RunAnyCode(env,
@"
context = setmetatable({}, {
	__index = function(table, key)
		return _Context_Get(_context, key)
	end,

    __newindex = function(table, key, val)
        _Context_Set(_context, key, val)
    end,
})

");

            PushAndStoreNativeCall(env, (l =>
            {
                // Lua passes `_context` as argument 1 and the key as argument 2.
                SelleMex.Data.Scripting.Context context = env.ToObject<SelleMex.Data.Scripting.Context>(1);
                string key = env.ToReadableString(2);

                if (log.IsDebugEnabled) log.DebugFormat("ContextGet {0} {1}", context != null ? context.ToString() : "?", key);
                // All arguments are popped first, so that when 1 is returned the pushed value is
                // the only result on the stack.
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));

                if (context.Has(key))
                {
                    ScriptEngineContext.PushValue(env, context.Get(key), this.gameInterface.GetEntityWorld());
                    return 1;
                }
                else
                {
                    // Returning zero results makes the Lua expression `context.key` evaluate to
                    // nil for a missing key.
                    return 0;
                }
            }));
            Lua.LuaNetSetGlobal(env.Ptr, "_Context_Get");

            PushAndStoreNativeCall(env, (l =>
            {
                SelleMex.Data.Scripting.Context context = env.ToObject<SelleMex.Data.Scripting.Context>(1);
                string key = env.ToReadableString(2);
                // Argument 3 is the assigned Lua value, converted to a Value before the stack is
                // cleared.
                Value value = ScriptEngineContext.ToValue(env, 3);

                if (log.IsDebugEnabled) log.DebugFormat("ContextSet {0} {1} {2}", context != null ? context.ToString() : "?", key, value);
                ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
                context.Set(key, value);
                return 0;
            }));
            Lua.LuaNetSetGlobal(env.Ptr, "_Context_Set");
        }

        /// <summary>
        /// HasContainerCosts only forwards to HasContainerConsts. Both check each entry of an item
        /// definition's Costs against the container, with the multiplier defaulting to 1. For
        /// example, Costs {wood = 2} with multiplier 3 requires 6 wood. A definition with no Costs
        /// counts as affordable. RemoveCostFromContainer destroys stacks times multiplier for each
        /// cost without checking first, and always returns true, so callers check with
        /// HasContainerCosts beforehand.
        /// </summary>
        private void LoadBasicMoreFunctions()
        {
            ScriptEngine.RunAnyCode(env,
@"
function HasContainerCosts(container, costItemDefinition, multiplier)
    return HasContainerConsts(container, costItemDefinition, multiplier)
end

function HasContainerConsts(container, costItemDefinition, multiplier)
	multiplier = multiplier or 1
    local costs = itemDef[costItemDefinition].Costs

    if costs then
	    for item,stacks in pairs(costs) do
		    if HasContainerItems(container, item, stacks * multiplier) == false then return false end
	    end
	end

	return true
end

function RemoveCostFromContainer(container, costItemDefinition, multiplier)
	multiplier = multiplier or 1
	local costs = itemDef[costItemDefinition].Costs

	if costs then
	    for item,stacks in pairs(costs) do
            DestroyItemsOfDefinitionInContainer(item, stacks * multiplier, container)
	    end
    end
	
	return true
end 

");

        }




    }



}
