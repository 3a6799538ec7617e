/*
 * Scores the attack target by how weak its rank is, passing 1 minus RankToStrengthCustom to
 * GetScoreExponential. No target, or missing components, give a raw 0.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerRelativeNegativeRank : ASUtilityAi.Scorer
    {
        public ScorerRelativeNegativeRank() : base("ScorerRelativeNegativeRank") { maxValue = 1.0f; }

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
                var rank = Helper.GetRank(world, sgi, aiComp.AttackTargetEntity);

                // For example, RANK_A gives 1 - 0.6 = 0.4 and RANK_APP gives 0, while RANK_C and
                // unknown ranks both give 0.8.
                return GetScoreExponential(1.0f - Helper.RankToStrengthCustom(rank));
            }

            return 0;
        }
    }
}
