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
    public class ActionStandStill : Action
    {
        public ActionStandStill()
            : base("ActionStandStill")
        {

        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            // No component checks are made here; every entity is handed to the helper.
            Helper.AiSetMovement_Idle(e);

        }
    }
}
