/*
 * Utility-AI action that makes the entity cast a positive buff on itself, picked from its
 * prioritized skill ids by the "POSBUFF" tag through the shared helper.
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
    public class ActionBuffSelf : Action
    {
        public ActionBuffSelf()
            : base("ActionBuffSelf")
        {

        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            // The prioritized skill list lives on the utility-AI component, so an entity without
            // it does nothing.
            if(acUtilityAi == null) return;

            Helper.CastByTag(world, sgi, e, acUtilityAi.PrioSkillIds, "POSBUFF", null, "self");

        }
    }
}
