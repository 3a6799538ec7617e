/*
 * Utility-AI action that attacks with the shared helper's highest-DPS choice among the entity's
 * prioritized skill ids, passing the text "Gotcha!".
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
    public class ActionMaximizeDPS : Action
    {
        public ActionMaximizeDPS()
            : base("ActionMaximizeDPS")
        {

        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            // The skill list comes from the utility-AI component, so without it nothing is cast.
            if(acUtilityAi == null) return;

            Helper.AttackHighestDPS(world, sgi, e, acUtilityAi.PrioSkillIds, "Gotcha!");

        }
    }
}
