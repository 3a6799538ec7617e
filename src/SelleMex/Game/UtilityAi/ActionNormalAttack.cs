/*
 * Utility-AI action for a plain attack: it casts a prioritized skill tagged "ATTACK" at an enemy
 * through the shared helper.
 */
using UnityEngine;

using Boomlagoon.JSON;
using Artemis;
using Artemis.System;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Game.Skills;
using SelleMex.Game.Helpers;

using static ASUtilityAi;

using Jurassic.Library;
using SelleMex;
using EasyButtons; 
namespace SelleMex.Game.UtilityAi
{
    public class ActionNormalAttack : Action
    {
        public ActionNormalAttack()
            : base("ActionNormalAttack")
        {

        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            ACUtilityAi acUtilityAi = e.GetComponent<ACUtilityAi>();

            if (acUtilityAi == null)
            {
                return;
            }

            // Same helper as the heal and buff actions, with the "ATTACK" tag, "Gotcha!" as the
            // text and "enemy" as the target argument.
            Helper.CastByTag(world, sgi, e, acUtilityAi.PrioSkillIds, "ATTACK", "Gotcha!", "enemy");


        }
    }
}
