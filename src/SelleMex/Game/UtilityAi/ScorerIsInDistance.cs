/*
 * Returns GetScoreLinear(points) when the attack target is within maxDistance of the entity, and
 * GetScoreLinear(0) when it is farther away or there is no target.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerIsInDistance : ASUtilityAi.Scorer
    {
        private float maxDistance = 5f;
        private float points = 50f;

        public ScorerIsInDistance() : base("ScorerIsInDistance") { }

        /// <summary>
        /// An entity without ACCharacter or ACUtilityAi scores a raw 0.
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

            if (aiComp.AttackTargetEntity != null)
            {
                var thispos = e.GetPosition();
                var charpos = aiComp.AttackTargetEntity.GetPosition();

                var dist = thispos.DistTo(charpos) ;

                // The bound is inclusive: with maxDistance 5, a distance of exactly 5 still scores
                // points.
                if(dist <= maxDistance)
                {
                    return GetScoreLinear(points);
                }
            }

            return GetScoreLinear(0f);
        }

        /// <summary>
        /// Both values come from the JSON parameter, such as {"maxDistance":3,"points":40}, and
        /// replace the defaults of 5 and 50.
        /// </summary>
        public override void Init(string s)
        {
            base.Init(s);
            Boomlagoon.JSON.JSONObject jsonObj = Boomlagoon.JSON.JSONObject.Parse(s);
            this.maxDistance = (float)jsonObj.GetValue("maxDistance").Number;
            this.points = (float)jsonObj.GetValue("points").Number;
        }
    }
}
