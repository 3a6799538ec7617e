/*
 * Utility-AI action that first moves the entity toward its attack target until it is within range,
 * then casts one of its prioritized skills at that target. Range defaults to 3 and is replaced by
 * the JSON "range" value when Init runs.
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
    public class ActionDamageSpike : Action
    {
        //Target range
        private float range;

        public ActionDamageSpike()
            : base("ActionDamageSpike")
        {
            // Default used only if Init is never called with a configuration string.
            range = 3f;
        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            var acCharacter = e.GetComponent<ACCharacter>();
            // A character component and a utility-AI component are both required; if either is
            // missing the action returns without moving or casting.
            if (acCharacter == null)
            {
                return;
            }

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            if(acUtilityAi == null) return;


            //Move into range if currently outside
            Helper.AiSetMovement_InRange(e, acUtilityAi.AttackTargetEntity, range); 

            //Cast the offensive skill
            Helper.AiSetCast_InRange(e, acUtilityAi.AttackTargetEntity, range, acUtilityAi.PrioSkillIds);

        }

        override public void Init(string s)
        {
            base.Init(s);
            // The number in "range" is read as a double and narrowed to float; for example, 2.5 in
            // the JSON gives a range of 2.5f.
            Boomlagoon.JSON.JSONObject obj = Boomlagoon.JSON.JSONObject.Parse(s);
            range = (float)obj.GetValue("range").Number;
        }
    }
}
