/*
 * Scores the entity's own missing health: maxValue minus its health fraction times maxValue,
 * passed to GetScoreLinear.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerRelativeHealth : ASUtilityAi.Scorer
    {
        public ScorerRelativeHealth() : base("ScorerRelativeHealth") { }

        public override float GetScore(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            var actComp = e.GetComponent<ACCharacter>();
            if (actComp == null)
            {
                return 0;
            }

            var health = (float)actComp.HealthCurrent;
            var healthMax = (float)actComp.HealthMax;

            // For example, 40 of 100 health gives 0.4 × maxValue, so the input is 0.6 × maxValue.
            var healthproz = health / healthMax * maxValue;

            return GetScoreLinear(maxValue - healthproz);
        }
    }
}
