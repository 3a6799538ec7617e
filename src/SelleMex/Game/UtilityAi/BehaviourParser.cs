/*
 * Reads a line-based behaviour script into Behaviour objects keyed by name. Blank lines and lines
 * starting with # are dropped. Each remaining line is matched as BEHAVIOUR, LIST, ACTION or
 * SCORER, and each kind is attached to the most recently seen parent of the level above, so the
 * lines must come in that nesting order. Actions and scorers are built by reflection from their
 * type name, and any text after the name is passed to their Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SelleMex.Data.Core;
using Artemis;
using SelleMex.Data;

namespace SelleMex.Game.UtilityAi
{
    public static class BehaviourParser
    {
        /// <summary>
        /// Adds entries to result or overwrites existing ones; a later BEHAVIOUR with a name
        /// already present replaces the earlier one.
        /// </summary>
        public static void ParseInto(string text, Dictionary<string, ASUtilityAi.Behaviour> result)
        {
            var behRX = new Regex("^\\s*BEHAVIOUR\\s+([^\\s]+)\\s*$");
            // LIST needs whitespace and a parameter after the name. The parameter is parsed as an
            // int and passed to AddListWithTimeout, so "LIST attack 500" gives name attack and
            // 500.
            var listRX = new Regex("^\\s*LIST\\s+([^\\s]+)\\s+([^\\s].*){0,1}$");
            // For ACTION and SCORER the text after the name is optional. When it is absent, group
            // 2 has an empty Value, so Init is skipped.
            var actionRX = new Regex("^\\s*ACTION\\s+([^\\s]+)\\s*([^\\s].*){0,1}$");
            var scorerRX = new Regex("^\\s*SCORER\\s+([^\\s]+)\\s*([^\\s].*){0,1}$");

            // Comment lines are tested after Trim, so indented # lines are dropped too. Splitting
            // only on newline can leave a trailing carriage return: the \s patterns absorb it at
            // the end of a line, and Trim strips it from parameters.
            var lines = text.Split('\n').Where(it => !it.Trim().StartsWith("#") && it.Trim().Length > 0).ToArray();

            ASUtilityAi.Behaviour beh = null;
            ASUtilityAi.ActionList list = null;
            ASUtilityAi.Action action = null;
            ASUtilityAi.Scorer scorer = null;

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];

                if (behRX.IsMatch(line))
                {
                    beh = new ASUtilityAi.Behaviour(behRX.Match(lines[i]).Groups[1].Value);
                    result[beh.Name] = beh;
                }
                else if (listRX.IsMatch(line))
                {
                    var match = listRX.Match(lines[i]);
                    var name = match.Groups[1].Value;
                    var parameter = int.Parse(match.Groups[2].Value);
                    list = beh.AddListWithTimeout(name, parameter);
                }
                else if (actionRX.IsMatch(line))
                {
                    var match = actionRX.Match(lines[i]);
                    var name = match.Groups[1].Value;
                    string parameter = "";
                    if (match.Groups.Count > 2)
                    {
                        parameter = match.Groups[2].Value;
                    }
                    action = CreateAction(name, parameter.Trim());
                    list.AddAction(action);
                }
                else if (scorerRX.IsMatch(line))
                {
                    var match = scorerRX.Match(lines[i]);
                    var name = match.Groups[1].Value;
                    string parameter = "";
                    if (match.Groups.Count > 2)
                    {
                        parameter = match.Groups[2].Value;
                    }
                    scorer = CreateScorer(name, parameter.Trim());
                    action.AddScorer(scorer);
                }
            }
        }


        /// <summary>
        /// Init runs only when a parameter is present, so a bare ACTION line keeps its constructor
        /// defaults.
        /// </summary>
        private static ASUtilityAi.Action CreateAction(string name, string parameter)
        {
            var nameC = name + "";
            // The type is resolved by name in the SelleMex.Game.UtilityAi namespace of the
            // SelleMex assembly. An unknown name makes Type.GetType return null, and
            // CreateInstance then throws.
            var action = Activator.CreateInstance(Type.GetType("SelleMex.Game.UtilityAi." + nameC + ",SelleMex")) as ASUtilityAi.Action;
            if (!string.IsNullOrEmpty(parameter))
            {
                action.Init(parameter);
            }
            return action;
        }

        private static ASUtilityAi.Scorer CreateScorer(string name, string parameter)
        {
            var nameC = name + "";
            var scorer = Activator.CreateInstance(Type.GetType("SelleMex.Game.UtilityAi." + nameC + ",SelleMex")) as ASUtilityAi.Scorer;
            if (!string.IsNullOrEmpty(parameter))
            {
                scorer.Init(parameter.Trim());
            }
            return scorer;
        }
    }

}
