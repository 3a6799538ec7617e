/*
 * Utility-AI action that tells the movement helper to flee from the entity's current attack
 * target. It needs both the character and the utility-AI component, and returns quietly if either
 * is missing.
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
    public class ActionFlee : Action
    {
        public ActionFlee()
            : base("ActionFlee")
        {

        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            var acCharacter = e.GetComponent<ACCharacter>();
            if (acCharacter == null)
            {
                return;
            }

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            if(acUtilityAi == null) return;

            // The attack target is passed as is and may be null if no search action has set one
            // yet.
            Helper.AiSetMovement_Flee(e, acUtilityAi.AttackTargetEntity); 
        }
    }
}
