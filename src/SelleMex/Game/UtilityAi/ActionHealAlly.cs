/*
 * Utility-AI action that casts a healing skill on an ally, picking from the prioritized skill ids
 * by the "HEAL" tag.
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
    public class ActionHealAlly : Action
    {
        public ActionHealAlly()
            : base("ActionHealAlly")
        {

        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            if(acUtilityAi == null) return;

            // Same helper as the self-heal action; only the text line and the "ally" argument,
            // instead of "self", differ.
            Helper.CastByTag(world, sgi, e, acUtilityAi.PrioSkillIds, "HEAL", "You need healing...", "ally");
        }
    }
}
