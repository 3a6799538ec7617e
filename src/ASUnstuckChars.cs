/*
 * Keeps characters inside the map and out of colliding geometry. Each update first serves every
 * character whose UnstuckRequested flag is set. It then inspects one character chosen round-robin
 * by a running index, so that part costs one entity per update however many characters exist. A
 * character outside every zone is deleted if it has no account, respawned if it has one, and left
 * alone if the account is an admin. Characters with an account are also checked for overlap when
 * automatic unstuck is enabled in balancing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Game.Helpers;	
using Assets.Code.Common;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Asynchronous, Layer = 10)]
public class ASUnstuckChars : EntitySystem {
	private static readonly ILog log = LogManager.GetLogger(typeof(ASUnstuckChars));
	private Profiler profiler = new Profiler(1, "ASUnstuckChars", BlackBoard.GetTracking());
	
	private WorldRuntime world;
	private Map map;
	private ASCharacterRegs asCharacterRegs;
	private ASFarseer asFarseer;
	private int index;
	private Balancing balancing;

	/// <summary>
	/// Matches every entity that has an ACCharacter component.
	/// </summary>
	public ASUnstuckChars() : base(Aspect.One(typeof(ACCharacter))) {
	}

	protected override void Begin() {
		profiler.Begin();
		
		world = BlackBoard.GetWorld();
		map = BlackBoard.GetMap();				
		
		asCharacterRegs = base.EntityWorld.SystemManager.GetSystem<ASCharacterRegs>();

		asFarseer = base.EntityWorld.SystemManager.GetSystem<ASFarseer>();

		balancing = BlackBoard.GetBalancing();
	}

	protected override void End() {
		profiler.End();
	}

	public override void LoadContent() {
		// Only the round-robin position is set here; Begin fetches world, map, systems and
		// balancing anew on every update.
		index = 0;
	}
	
	protected override void ProcessEntities(IDictionary<int, Entity> entities) {
		// set unstuck from skillfunction
		foreach(var kv in entities) {
			ACCharacter ch = kv.Value.GetComponent<ACCharacter>();
			if(ch != null && ch.UnstuckRequested == true) {
				// The flag is cleared before teleporting, so a request is served once even when no
				// free position is found.
				ch.UnstuckRequested = false;
				
				UnstuckCharacter(kv.Value);
			}
		}

		// process one
		ICollection<Entity> entitiesFiltered = entities.Values;
		int count = entitiesFiltered.Count;
		index += 1;
		// Wraps the counter well before int overflow; the modulo below still maps any value onto a
		// valid position.
		if (index > 100000) {
			index = 0;
		}
		if(count == 0) {
			return;
		}

		// E.g. index 7 with 3 characters gives 7 % 3 = 1 and selects the second entity. Skip walks
		// the collection, so this step is linear in the character count.
		Entity entity = entitiesFiltered.Skip(index % count).FirstOrDefault();
		if(entity != null) {
			this.Process(entity);	
		}
	}
	
	private void Process(Entity entity) {
		ACCharacter character = entity.GetComponent<ACCharacter>();			
		Vec2 pos = PositionHelper.GetPosition(entity);
		
		var account = entity.GetComponent<ACAccount>();
		if(map.GetZoneQuick(pos) == null) {
			if(account != null && account.TmpIsAdmin) {
				// admins can fly, no delete or respawn
				return;
			}
			
			if(account == null) {
				if (log.IsErrorEnabled) {
					log.ErrorFormat("delete out of map npc {0} / {1}", entity, pos);
				}

				entity.Delete();
			} else {
				if (log.IsErrorEnabled) {
					log.ErrorFormat("respawn out of map pc {0} / {1}", entity, pos);
				}

				asCharacterRegs.Respawn(entity, character, world, false, true, true);
			}										
		}
		
		// Characters without an account are never auto-unstucked here; they are moved only through
		// UnstuckRequested.
		if(account != null && balancing.IsAutomaticPlayerUnstuckActive == true ) {
			UnstuckCharacter(entity);				
		}			
	}

	/// <summary>
	/// Unstucks/teleports the character.
	/// </summary>
	/// <param name="entity">Character to teleport.</param>
	private void UnstuckCharacter(Entity entity) {
		float radius = PositionHelper.GetRadius(entity);
		int dimension = VisibilityHelper.GetDimension(entity);
		Vec2 pos = PositionHelper.GetPosition(entity);
		ACFarseer fars = entity.GetComponent<ACFarseer>();
		// Without an ACFarseer there is no collision category to test against, so the character is
		// not moved.
		if(fars == null) {
			return;
		}	

		// A character whose current sphere is free is left where it is; only an overlap starts the
		// search.
		if(!asFarseer.IsPositionSphereEmpty(pos, radius, entity, fars.CollidesWithCategory, dimension)) {
			// track old positions until set unstuck tried
			Vec2? posOpt = null;
			
			// first simple try: check footstep positions backwards				
			ACFootsteps footsteps = entity.GetComponent<ACFootsteps>();
			if(footsteps != null && footsteps.LastPositions != null && footsteps.LastPositions.Count > 0) {
				// Footstep positions are tried in the list's enumeration order, and the first free
				// one is used.
				foreach(var pp in footsteps.LastPositions) {
					if(asFarseer.IsPositionSphereEmpty(pp, radius, entity, fars.CollidesWithCategory, dimension)) {
						posOpt = pp;
						break;
					}
				}
			}

			// slower second optimal: search the entity free area
			if(posOpt.HasValue == false) {
				// The fallback search widens the radius by PlayerUnstuckSpaceAdd for clearance and
				// tests against CharacterCollidesWithHard rather than the character's own
				// collision categories.
				posOpt = PositionHelper.TryToFindEmptyPositionIncreasingRadius(
					pos, 
					radius + balancing.PlayerUnstuckSpaceAdd, 
					balancing.PlayerUnstuckRadius, 
					balancing.PlayerUnstuckTries, 
					asFarseer, 
					CollisionCategories.CharacterCollidesWithHard, 
					dimension,
					balancing.PlayerUnstuckSubTries
				);
			}

			if(posOpt.HasValue) {
				if(log.IsWarnEnabled) {
					log.WarnFormat("unstuck {0} at {1}", entity, pos);					
				}

				PositionHelper.TeleportToPosition(entity, posOpt.Value, world.TicksSinceLastRestart, asFarseer, true, false);
			} else {
				if(log.IsWarnEnabled) {
					log.WarnFormat("unstuck {0} at {1} failed, no free pos found", entity, pos);					
				}
			}
		}			
	}
}
