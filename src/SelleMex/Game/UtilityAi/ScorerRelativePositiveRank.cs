/*
 * Counterpart of ScorerRelativeNegativeRank: the attack target's RankToStrengthCustom value goes
 * straight to GetScoreExponential, so stronger targets give the larger input.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;

namespace SelleMex.Game.UtilityAi
{
    public class ScorerRelativePositiveRank : ASUtilityAi.Scorer
    {
        public ScorerRelativePositiveRank() : base("ScorerRelativePositiveRank") { maxValue = 1.0f; }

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

                // For example, RANK_APP gives 1.0 and RANK_B gives 0.4. The floor is 0.2, which
                // RANK_C and unknown ranks share. No target gives a raw 0.
                return GetScoreExponential(Helper.RankToStrengthCustom(rank));
            }

            return 0;
        }
    }
}
