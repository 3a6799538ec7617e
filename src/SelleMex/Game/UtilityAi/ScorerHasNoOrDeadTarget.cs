/*
 * Returns GetScoreLinear(points) when the entity has no attack target or when the target's
 * ACCharacter reports IsDead, and GetScoreLinear(0) otherwise.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerHasNoOrDeadTarget : ASUtilityAi.Scorer
    {
        private float points = 50f;

        public ScorerHasNoOrDeadTarget() : base("ScorerHasNoOrDeadTarget") { }

        /// <summary>
        /// An entity without ACCharacter or ACUtilityAi scores a raw 0. A target without
        /// ACCharacter counts as alive and scores GetScoreLinear(0).
        /// </summary>
        public override float GetScore(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            var actComp = e.GetComponent<ACCharacter>();
            if (actComp == null)
            {
                return 0;
            }

            var aiComp = e.GetComponent<ACUtilityAi>();
            if (aiComp == null)
            {
                return 0;
            }

            if (aiComp.AttackTargetEntity == null)
            {
                return GetScoreLinear(points);
            }
            else
            {
                var tActComp = aiComp.AttackTargetEntity.GetComponent<ACCharacter>();
                if(tActComp != null && tActComp.IsDead)
                {
                    return GetScoreLinear(points);
                }
                return GetScoreLinear(0f);
            }
        }

        /// <summary>
        /// points comes from the JSON parameter, such as {"points":50}. The field keeps its default
        /// of 50 only until Init runs.
        /// </summary>
        public override void Init(string s)
        {
            base.Init(s);
            Boomlagoon.JSON.JSONObject jsonObj = Boomlagoon.JSON.JSONObject.Parse(s);
            points = (float)jsonObj.GetValue("points").Number;
        }
    }
}
