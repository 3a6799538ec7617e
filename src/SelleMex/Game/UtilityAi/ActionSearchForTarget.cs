/*
 * Utility-AI action that looks for visible living characters labeled "player" within a radius and
 * hands each one to the targeting helpers. Unlike the ranged search, any weapon, or none, is
 * accepted. With an attack target already set the rank-based switch helper decides, otherwise
 * AdjustToTarget is used. Range defaults to 10, with Init reading JSON "range".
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

using System.Collections.Generic;
using Jurassic.Library;
using SelleMex;
using EasyButtons; 
namespace SelleMex.Game.UtilityAi
{
    public class ActionSearchForTarget : Action
    {
        private float range;

        public ActionSearchForTarget()
            : base("ActionSearchForTarget")
        {
            // Search radius used until Init supplies one.
            range = 10f;
            
        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            // Visibility checks below need the balancing data.
            SelleMex.Data.Balancing bal = EntitySystem.BlackBoard.GetBalancing();

            var acCharacter = e.GetComponent<ACCharacter>();
            var pos = e.GetPosition();
            var dim = e.GetDimension();

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            if(acUtilityAi == null) return;

            List<Entity> query = new List<Entity>();
            // Only living characters inside the sphere around this entity are returned.
            sgi.QueryEntitySphere(dim, pos, range, query, "CHARACTER", QueryFlags.QUERY_CHARACTER_ALIVE);

            foreach (Entity ent in query)
            {
                Vec2 otherPos = ent.GetPosition();

                // Three conditions must all hold: the "player" label, not the entity itself, and
                // VISIBLE from this entity.
                if (
                    ent.Labels.Contains("player") && //Check if tagged as player
                    !ReferenceEquals(ent, e) && //Check if not myself
                    VisibilityHelper.GetVisibility(e, acCharacter, ent, bal) == VisibilityHelper.VisibilityType.VISIBLE) //Check if I can seed the target if I was there
                {
                    // Each qualifying player is passed to a helper in query order.
                    if (acUtilityAi.AttackTargetEntity != null)
                    {
                        Helper.SwitchTargetDependingOnRank(world, sgi, e, ent);
                    }
                    else
                    {
                        Helper.AdjustToTarget(world, sgi, e, ent);
                    }

                }


            }
        }


        override public void Init(string s)
        {
            base.Init(s);
            Boomlagoon.JSON.JSONObject obj = Boomlagoon.JSON.JSONObject.Parse(s);
            // The configured "range" replaces the default radius.
            range = (float)obj.GetValue("range").Number;
        }
    }
}
