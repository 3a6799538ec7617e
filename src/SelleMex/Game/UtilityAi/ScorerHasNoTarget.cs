/*
 * Returns GetScoreLinear(points) while the entity's ACUtilityAi has no attack target, and
 * GetScoreLinear(0) once it has one. This is the reverse of ScorerHasTarget.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerHasNoTarget : ASUtilityAi.Scorer
    {
        private float points = 50f;

        public ScorerHasNoTarget() : base("ScorerHasNoTarget") { }

        /// <summary>
        /// A target that is dead but still assigned counts as a target here, unlike in
        /// ScorerHasNoOrDeadTarget. A missing ACCharacter or ACUtilityAi gives a raw 0.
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
                return GetScoreLinear(0f);
            }
        }

        public override void Init(string s)
        {
            base.Init(s);
            Boomlagoon.JSON.JSONObject jsonObj = Boomlagoon.JSON.JSONObject.Parse(s);
            points = (float)jsonObj.GetValue("points").Number;
        }
    }
}
