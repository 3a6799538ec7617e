/*
 * Utility-AI action that scans the area around the entity for living characters labeled "player"
 * who carry a ranged weapon and are visible to it. Each match goes to a targeting helper: if the
 * entity already has an attack target the rank-based switch helper decides, otherwise the target
 * is set by AdjustToTarget. Range defaults to 10 and Init overwrites it from JSON "range".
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
    public class ActionSearchForRangedTarget : Action
    {
        private float range;

        public ActionSearchForRangedTarget()
            : base("ActionSearchForRangedTarget")
        {
            // Search radius used until Init reads one from configuration.
            range = 10f;
        }


        public override void Execute(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            // Balancing data is needed by the visibility check below.
            SelleMex.Data.Balancing bal = EntitySystem.BlackBoard.GetBalancing();

            var acCharacter = e.GetComponent<ACCharacter>();
            var pos = e.GetPosition();
            var dim = e.GetDimension();

            var acUtilityAi = e.GetComponent<ACUtilityAi>();

            if(acUtilityAi == null) return;

            List<Entity> query = new List<Entity>();
            // Fills the list with living entities of type "CHARACTER" inside a sphere of the given
            // radius around this entity's position and size.
            sgi.QueryEntitySphere(dim, pos, range, query, "CHARACTER", QueryFlags.QUERY_CHARACTER_ALIVE);

            foreach (Entity ent in query)
            {
                // Only entities carrying the "player" label are considered; every other character
                // is skipped.
                if (!ent.Labels.Contains("player")) //Check if tagged as player
                {
                    continue;
                }

                Vec2 otherPos = ent.GetPosition();

                var entityAcCharacter = ent.GetComponent<ACCharacter>();

                bool hasRangedWeapon = false;

                // A character with no weapon counts as not ranged.
                if (entityAcCharacter.Weapon != null)
                {
                    // Bow, sling, staff and totem are the weapon types treated as ranged; any
                    // other weapon fails the filter.
                    hasRangedWeapon = entityAcCharacter.Weapon == WeaponType.BOW ||
                       entityAcCharacter.Weapon == WeaponType.SLING ||
                       entityAcCharacter.Weapon == WeaponType.STAFF ||
                       entityAcCharacter.Weapon == WeaponType.TOTEM;
                }

                // The entity itself is excluded, and the candidate must be fully VISIBLE from this
                // entity, not just partly seen.
                if (
                    !ReferenceEquals(ent, e) && //Check if not myself
                    VisibilityHelper.GetVisibility(e, acCharacter, ent, bal) == VisibilityHelper.VisibilityType.VISIBLE
                    && hasRangedWeapon
                    ) //Check if I can seed the target if I was there
                {
                    // Every matching candidate reaches one of the two helpers in query order, so
                    // with several ranged players the helpers run once per player.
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
            // Replaces the default search radius with the configured "range" number, narrowed to
            // float.
            range = (float)obj.GetValue("range").Number;
        }
    }
}
