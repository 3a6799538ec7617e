/*
 * Utility-AI action registered under the name "ActionDoNothin"; it overrides nothing, so all of
 * its behavior comes from the base Action class.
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
    public class ActionActionEmpty : Action
    {
        public ActionActionEmpty()
            : base("ActionDoNothin")
        {

        }
    }
}
