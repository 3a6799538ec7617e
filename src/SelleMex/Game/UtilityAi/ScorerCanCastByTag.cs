/*
 * Scores an AI entity by whether a castable skill in its PrioSkillIds carries the configured goal
 * tag, checked through Helper.CanCastByTag and scaled through GetScoreLinear.
 */
using Artemis;
using System;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerCanCastByTag : ASUtilityAi.Scorer
    {
        private string tag = "";
        private bool isDisabler = false;
        private float points = 50f;

        public ScorerCanCastByTag() : base("ScorerCanCastByTag") { }

        public override float GetScore(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            var aiComp = e.GetComponent<ACUtilityAi>();
            if (aiComp == null)
            {
                return 0;
            }

            if (Helper.CanCastByTag(world, sgi, e, aiComp.PrioSkillIds, tag))
            {
                return GetScoreLinear(points);
            }
            // When no tagged skill is castable, isDisabler makes the score a fixed -100 instead of
            // GetScoreLinear(0).
            if (isDisabler)
            {
                return -100;
            }

            return GetScoreLinear(0f);
        }

        /// <summary>
        /// Reads tag, points and isDisabler from the JSON parameter, such as
        /// {"tag":"MAXDPS","points":60,"isDisabler":true}.
        /// </summary>
        public override void Init(string s)
        {
            base.Init(s);
            Boomlagoon.JSON.JSONObject jsonObj = Boomlagoon.JSON.JSONObject.Parse(s);
            tag = jsonObj.GetValue("tag").Str;
            points = (float)jsonObj.GetValue("points").Number;
            isDisabler = jsonObj.GetValue("isDisabler").Boolean;
        }
    }
}
