/*
 * Loads data and code into the Lua environment and supplies helpers used around script calls.
 * Skill definitions are flattened into a name-to-value table, with scaling numbers resolved at a
 * given skill level, and the table is stored as a Lua global. Raw Lua source is run in the same
 * environment. DimensionSwitch pairs PushDimension with PopDimension for scoped use.
 */
using System;
using System.Collections.Generic;
using KeraLua;
using log4net;
using System.Reflection;
using SelleMex.Data;
using SelleMex.Data.Item;
using SelleMex.Data.Core;
using SelleMex.Counter;

namespace SelleMex.Game.Skills
{
    public partial class ScriptingSystemCore
    {
        /// <summary>
        /// Evaluates the scaling number at each level from minLevel to maxLevel inclusive: 1..3
        /// gives three entries, and a minLevel above maxLevel gives an empty list.
        /// </summary>
        private List<float> ScalingNumberToTable(SelleMex.Data.Skill.ScalingNumber sn, int minLevel, int maxLevel)
        {
            List<float> l = new List<float>();
            for (int i = minLevel; i <= maxLevel; ++i)
            {
                l.Add(sn.Get(i));
            }
            return l;
        }

        public void LoadSkillDescriptionIntoGlobalVariable(string name, SelleMex.Data.SkillDefinition skillDef, int skillPoints)
        {
            if (log.IsInfoEnabled)
                log.InfoFormat("loading {0} into {1}", skillDef, name);

            // Reflects over the public fields of SkillDefinition, so a new field shows up in the
            // Lua table with no change here.
            FieldInfo[] fields = typeof(SkillDefinition).GetFields();

            Dictionary<string,object> table = new Dictionary<string, object>();
            foreach (FieldInfo fi in fields)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("set {0} to {1}", fi.Name, fi.GetValue(skillDef));
                object fieldValue = fi.GetValue(skillDef);
                // Only values whose exact type is ScalingNumber are resolved at skillPoints; all
                // others, including null, are copied as they are.
                if (fieldValue != null && fieldValue.GetType() == typeof(SelleMex.Data.Skill.ScalingNumber))
                {
                    table[fi.Name] = ((SelleMex.Data.Skill.ScalingNumber)fieldValue).Get(skillPoints);
                }
                else
                {
                    table[fi.Name] = fieldValue;
                }
            }

            // Additional values are written after the fields, so a key that matches a field name
            // replaces that field's value.
            if (skillDef.AdditionalValues != null)
            {
                foreach (var pair in skillDef.AdditionalValues)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("additional set {0} to {1}", pair.Key, pair.Value);
                    object fieldValue = pair.Value;
                    if (fieldValue != null && fieldValue.GetType() == typeof(SelleMex.Data.Skill.ScalingNumber))
                    {
                        table[pair.Key] = ((SelleMex.Data.Skill.ScalingNumber)fieldValue).Get(skillPoints);
                    }
                    else
                    {
                        table[pair.Key] = fieldValue;
                    }
                }
            }




            ScriptEngineUtils.SetGlobal(env, name, table);
        }

        /// <summary>
        /// Errors are logged and swallowed, so loading continues after a failed script.
        /// </summary>
        public void LoadScript(string lua, bool ignoreInitialStackCheck)
        {
            try
            {
                ScriptEngine.RunAnyCode(env, lua, ignoreInitialStackCheck);
            }
            catch (Exception e)
            {
                log.Error("error running script", e);
            }
        }

        protected static List<KeraLua.LuaNativeFunction> nativeCallReferences = new List<KeraLua.LuaNativeFunction>();

        /// <summary>
        /// Constructor pushes the dimension and Dispose pops it; the disposed flag keeps a second
        /// Dispose from popping a dimension it did not push.
        /// </summary>
        public class DimensionSwitch : IDisposable
        {
            private bool disposed = false;
            private ScriptingSystemCore core;
            public DimensionSwitch(ScriptingSystemCore core, int dimension)
            {
                this.core = core;
                core.PushDimension(dimension);
            }

            public void Dispose()
            {
                if (!disposed)
                {
                    core.PopDimension();
                    disposed = true;
                }
            }
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(ScriptingSystemCore));

        /// <summary>
        /// Metric name is script.&lt;context&gt;.&lt;callback&gt;, so ("scripts", "onHit") gives
        /// script.scripts.onHit; nothing is sent unless TrackCallExecutionTimes is set.
        /// </summary>
        protected void NotifyCallExecutionTime(string context, string callback, long durationInMs)
        {
            if (balancing.TrackCallExecutionTimes)
            {
                tracking.Timing(string.Format("script.{0}.{1}", context, callback), (int)durationInMs);
            }
        }
    }
}
