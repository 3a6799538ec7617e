/*
 * Lays a trail of left and right footprints behind each moving entity that has ACFootsteps, and
 * stores each one in the spatial index's footstep index. Each update checks how far the entity has
 * moved since its last footprint. Once that distance is greater than the component's Distance, it
 * adds one footprint that lasts a number of ticks. LoadContent must run first, because it fetches
 * the index and the world that Process reads. Admin-invisible characters and spectators never
 * leave footprints.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using SelleMex.Data;
using UnityEngine;
using SelleMex.Game.Helpers;
using log4net;
using SelleMex.Data.Core;
using SelleMex.Game;

namespace Assets.Code.Systems
{
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 10)]
	public class ASFootsteps : EntityProcessingSystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASFootsteps));

		private ASSpatialIndex index;

		private WorldRuntime world;
		private Profiler profiler = new Profiler (1, "ASFootsteps", EntitySystem.BlackBoard.GetTracking ());
		
		public ASFootsteps() : base(Aspect.All(typeof(ACFootsteps))){
			
		}
		
		public override void LoadContent () {
			if (log.IsDebugEnabled) {
				log.Debug("ASFootsteps");
			}
			index = entityWorld.SystemManager.GetSystem<ASSpatialIndex>();
			world = EntitySystem.BlackBoard.GetWorld();
		}
		
		protected override void Begin () {
			profiler.Begin ();
		}
		
		protected override void End () {
			profiler.End ();
		}

		/// <summary>
		/// Returning false skips the whole pass. That happens when the world is not loaded yet or
		/// when the world turns footprints off.
		/// </summary>
		protected override bool CheckProcessing ()
		{
			return world != null && !world.DoNotSpawnFootprints;
		}
		
		public override void Process (Entity entity)
		{
			ACFootsteps footsteps = entity.GetComponent<ACFootsteps>();
			Vec2 pos = PositionHelper.GetPosition(entity);

			ACCharacter character = entity.GetComponent<ACCharacter>();
			ACSpectator spectator = entity.GetComponent<ACSpectator>();

			// These early returns leave LastPosition unchanged. So once the entity becomes visible
			// again, it gets a footprint as soon as it is more than Distance from where it was
			// hidden.
			if (character != null && character.IsAdminInvis)
			{
				return;
			}
			if (spectator != null)
			{
				return;
			}

			// Squared distances are compared, so no square root is needed. For example, a Distance
			// of 0.5 gives a threshold of 0.25.
			if (pos.SqDistTo(footsteps.LastPosition) > footsteps.Distance*footsteps.Distance) {
				// Turns the lifetime in seconds into whole ticks, rounding down. For example, a
				// Duration of 2.0 and a Delta of 0.05 give 40 ticks, so the footprint lasts from
				// the current tick to the current tick plus 40.
				int ticks = Mathf.FloorToInt(footsteps.Duration/world.Clock.Delta);
				index.FootstepIndex.AddFootstep (new Footstep() {
					IsLeft = !footsteps.WasLastLeft,
					Direction = pos - footsteps.LastPosition,
					RelativeTicksStart = world.TicksSinceLastRestart,
					RelativeTicksEnd = world.TicksSinceLastRestart + ticks, 
					Type = footsteps.Type,
					Position = pos,
					Dimension = VisibilityHelper.GetDimension(entity)
				});
				// The foot flips only after a footprint is added, so the next footprint uses the
				// other foot.
				footsteps.WasLastLeft = !footsteps.WasLastLeft;
				footsteps.LastPosition = pos;
				footsteps.LastPositions.Add (pos);
				if (log.IsDebugEnabled) {
					log.DebugFormat ("spawn footstep at {0} by {1}", pos, entity);
				}
			}
		}
	}
}
