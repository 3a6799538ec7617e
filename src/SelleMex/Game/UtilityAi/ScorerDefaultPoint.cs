/*
 * Gives every entity the same score, GetScoreLinear of a points value read from the JSON
 * parameter; until Init runs, that value is 0.
 */
using Boomlagoon.JSON;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi 
{
    public class ScorerDefaultPoint : ASUtilityAi.Scorer
    {
        private float points = 0f;
        
        public ScorerDefaultPoint() : base("ScorerDefaultPoint") { }

        public override float GetScore(WorldRuntime world, SkillGameInterface sgi, Artemis.Entity e)
        {
            return GetScoreLinear(points);
        }

        /// <summary>
        /// Expects a JSON object such as {"points":10}.
        /// </summary>
        public override void Init(string s)
        {
            base.Init(s);
            JSONObject param = Boomlagoon.JSON.JSONObject.Parse(s);
            points = (float)param.GetValue("points").Number;
        }
    }
}
