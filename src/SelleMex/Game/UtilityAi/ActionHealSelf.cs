/*
 * Utility-AI action that casts a healing skill on the entity itself, picking from the prioritized
 * skill ids by the "HEAL" tag.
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
    public class ActionHealSelf : Action
    {
        public ActionHealSelf()
            : base("ActionHealSelf")
        {

        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            if(acUtilityAi == null) return;

            // Only the text line and the "self" argument set this apart from the ally heal.
            Helper.CastByTag(world, sgi, e, acUtilityAi.PrioSkillIds, "HEAL", "I need healing...", "self");
        }
    }
}
