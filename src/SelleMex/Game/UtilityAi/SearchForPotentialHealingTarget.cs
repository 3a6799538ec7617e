/*
 * Utility-AI action that keeps the healing target up to date: it first drops the current healing
 * target if that character is dead, then scans nearby living characters whose name contains
 * "JAILOR" and that this entity can see. Among these it keeps the one with the lowest current
 * health. A target that is alive but now out of range or unseen stays set until a lower-health
 * candidate appears. Range defaults to 10, with Init reading JSON "range".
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
    public class SearchForPotentialHealingTarget : Action
    {
        private float range;

        public SearchForPotentialHealingTarget()
            : base("SearchForPotentialHealingTarget")
        {
            // Scan radius used until Init reads one from configuration.
            range = 10f;
        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {

            // Read before the null check on the AI component because the visibility check needs
            // this entity's character data.
            var acCharacter = e.GetComponent<ACCharacter>();


            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            if(acUtilityAi == null) return;


            //Check if current Healing target is dead
            if(acUtilityAi.HealingTargetEntity != null){
                var healEntityAcCharacter = acUtilityAi.HealingTargetEntity.GetComponent<ACCharacter>();

                // A target whose character component is missing is not cleared here; only a
                // confirmed dead character is.
                if (healEntityAcCharacter != null && healEntityAcCharacter.IsDead)
                {
                    acUtilityAi.HealingTargetEntity = null;
                }
            }
            

            SelleMex.Data.Balancing bal = EntitySystem.BlackBoard.GetBalancing();

            var pos = e.GetPosition();
            var dim = e.GetDimension();

            List<Entity> query = new List<Entity>();
            // The query returns only living characters, so the dead-target case above is the only
            // way a dead target gets dropped.
            sgi.QueryEntitySphere(dim, pos, range, query, "CHARACTER", QueryFlags.QUERY_CHARACTER_ALIVE);

            foreach (Entity ent in query)
            {
                Vec2 otherPos = ent.GetPosition();

                // Candidates are chosen by name, not by the "player" label: any visible character
                // other than this entity whose name contains "JAILOR" qualifies.
                if (
                    !ReferenceEquals(ent, e) && //Check if not myself
                    VisibilityHelper.GetVisibility(e, acCharacter, ent, bal) == VisibilityHelper.VisibilityType.VISIBLE &&
                    ent.GetComponent<ACName>().Name.Contains("JAILOR")
                    )
                {

                    var entityAcCharacter = ent.GetComponent<ACCharacter>();

                    if (acUtilityAi.HealingTargetEntity != null)
                    {
                        var healAcCharacter = acUtilityAi.HealingTargetEntity.GetComponent<ACCharacter>();
                        // The lower-health candidate wins, and ties keep the current target. For
                        // example, with a target at 40 health and candidates at 25 then 30: 25 <
                        // 40 replaces it, then 30 < 25 fails, so 25 stays.
                        if (entityAcCharacter.HealthCurrent < healAcCharacter.HealthCurrent)
                        {
                            acUtilityAi.HealingTargetEntity = ent;
                        }
                    }
                    else
                    {
                        // With no current target, the first qualifying candidate is taken and
                        // later ones must beat its health.
                        acUtilityAi.HealingTargetEntity = ent;
                    }


                }


            }
        }


        override public void Init(string s)
        {
            base.Init(s);
            Boomlagoon.JSON.JSONObject obj = Boomlagoon.JSON.JSONObject.Parse(s);
            // The configured "range" replaces the default scan radius.
            range = (float)obj.GetValue("range").Number;
        }
    }
}
