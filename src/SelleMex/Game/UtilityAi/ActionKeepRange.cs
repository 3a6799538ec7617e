/*
 * Utility-AI action that moves the entity so that it is within a set distance of its attack
 * target, without casting anything. The distance defaults to 5 and Init overwrites it from the
 * JSON "targetRange" field.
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
    public class ActionKeepRange : Action
    {
        /// <summary>
        /// Distance, in world units, that the movement helper keeps to the attack target.
        /// </summary>
        private float targetRange;

        /// <summary>
        /// Read-only view of the configured distance; nothing outside Init can change it.
        /// </summary>
        public float _targetRange
        {
            get
            {
                return targetRange;
            }
        }

        public ActionKeepRange()
            : base("ActionKeepRange")
        {
            // Default kept only when Init is never called.
            targetRange = 5f;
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

            // Reuses the same in-range movement as the damage action, but with the larger default
            // distance and no cast afterwards.
            Helper.AiSetMovement_InRange(e, acUtilityAi.AttackTargetEntity, targetRange); 
        }


        override public void Init(string s)
        {
            base.Init(s);
            Boomlagoon.JSON.JSONObject obj = Boomlagoon.JSON.JSONObject.Parse(s);
            // The JSON key is "targetRange", not "range" as in the other actions.
            targetRange = (float)obj.GetValue("targetRange").Number;
        }
    }
}
