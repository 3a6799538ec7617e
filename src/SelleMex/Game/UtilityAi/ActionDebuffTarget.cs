/*
 * Utility-AI action that attacks with a debuff, passing the entity's prioritized skill ids and the
 * text "Debuffs!" to the shared helper.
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
    public class ActionDebuffTarget : Action
    {
        public ActionDebuffTarget()
            : base("ActionDebuffTarget")
        {

        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            // Nothing happens for entities without a utility-AI component, since the skill list
            // and target live there.
            if(acUtilityAi == null) return;

            Helper.AttackDebuff(world, sgi, e, acUtilityAi.PrioSkillIds, "Debuffs!");


        }
    }
}
