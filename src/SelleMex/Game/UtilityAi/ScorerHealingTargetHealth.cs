/*
 * Scores the fraction of health that the current healing target is missing: the lower its health,
 * the higher the input to GetScoreLinear.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerHealingTargetHealth : ASUtilityAi.Scorer
    {
        public ScorerHealingTargetHealth() : base("ScorerHealingTargetHealth")
        {
            // With maxValue set to 1, the input below runs from 0 at full health to 1 at zero
            // health.
            maxValue = 1.0f;
        }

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

            if (aiComp.HealingTargetEntity != null)
            {
                actComp = aiComp.HealingTargetEntity.GetComponent<ACCharacter>();
                if (actComp == null)
                {
                    return 0;
                }

                var health = (float)actComp.HealthCurrent;
                var healthMax = (float)actComp.HealthMax;

                // For example, 30 of 120 health gives 0.25, so GetScoreLinear receives 0.75.
                var healthproz = health / healthMax * maxValue;

                return GetScoreLinear(maxValue - healthproz);
            }
            // Having no healing target gives GetScoreLinear(0), and a healing target without
            // ACCharacter gives a raw 0.
            return GetScoreLinear(0f);
        }
    }
}
