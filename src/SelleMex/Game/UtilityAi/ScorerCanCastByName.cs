/*
 * Scores an AI entity by whether a castable skill exists in its ACUtilityAi.PrioSkillIds whose
 * name contains the configured text, checked through Helper.CanCastByName.
 */
using Artemis;
using System;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerCanCastByName : ASUtilityAi.Scorer
    {
        private string skillName = "";
        private bool isDisabler = false;
        private float points = 50f;

        public ScorerCanCastByName() : base("ScorerCanCastByName") { }

        /// <summary>
        /// A castable match yields GetScoreLinear(points); otherwise the result comes from
        /// ReturnDisabler with the isDisabler flag. An entity without ACUtilityAi scores 0.
        /// </summary>
        public override float GetScore(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            var aiComp = e.GetComponent<ACUtilityAi>();
            if (aiComp == null)
            {
                return 0;
            }

            // The JSON key "tag" names the skill.
            if (Helper.CanCastByName(world, sgi, e, aiComp.PrioSkillIds, skillName))
            {
                return GetScoreLinear(points);
            }

            return ReturnDisabler(isDisabler);
        }

        /// <summary>
        /// The parameter is a JSON object with the keys tag, points and isDisabler, such as
        /// {"tag":"Heal","points":40,"isDisabler":false}.
        /// </summary>
        public override void Init(string s)
        {
            base.Init(s);
            Boomlagoon.JSON.JSONObject jsonObj = Boomlagoon.JSON.JSONObject.Parse(s);
            skillName = jsonObj.GetValue("tag").Str;
            points = (float)jsonObj.GetValue("points").Number;
            isDisabler = jsonObj.GetValue("isDisabler").Boolean;
        }
    }
}
