/*
 * Handles the change from alive to dead and back again for each entity with ACHealth, once per
 * update. When health drops to zero or below, the entity is marked dead, its velocity is stopped,
 * its death time is recorded, and a KO_HEALTH game event and a HEALTH_DIES broadcast are sent. A
 * dead entity whose health ratio reaches ReviveAtPercentageHp is passed to Resurrect. Health is
 * then clamped to the range from 0 to HealthMax. LoadContent must run first to fetch the game
 * event system and the world.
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
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
	public class ASHealth : EntityProcessingSystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASHealth));

		private WorldRuntime world;
		private ASGameEvent gameEventSystem;

		private Profiler profiler = new Profiler (1, "ASHealth", EntitySystem.BlackBoard.GetTracking ());
		
		public ASHealth() : base(Aspect.All(typeof(ACHealth))){
			
		}
		
		public override void LoadContent () {
			if (log.IsDebugEnabled) {
				log.Debug("ASHealth");
			}
			gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent>();

			world = EntitySystem.BlackBoard.GetWorld();
		}
		
		protected override void Begin () {
			profiler.Begin ();
		}
		
		protected override void End () {
			profiler.End ();
		}

		public override void Process(Entity entity) {
			ACHealth health = entity.GetComponent<ACHealth>();
			ACFarseer farseer = entity.GetComponent<ACFarseer> ();
			
			// The IsDead check makes this branch run only once per death, even though health stays
			// at zero on later updates.
			if (health.HealthCurrent <= 0 && !health.IsDead) {
				health.IsDead = true;
				PositionHelper.NotifyPositionChange (entity);
				health.HealthCurrent = 0;
				log.InfoFormat("entity {0} is dead", entity.UniqueId);
				if (farseer != null) {
					farseer.Velocity = Vec2.Zero;
				}
				// Records the time from the world clock in seconds, not in ticks.
				health.LastDeathTime = world.Clock.Time;
				gameEventSystem.AddEntityCentered(GameEvent.GameEventType.KO_HEALTH, entity).Dimension(entity);
				EventBus.Broadcast<Entity>(EventBusEvent.HEALTH_DIES, entity);

			} else if (health.IsDead && health.HealthCurrent / health.HealthMax >= health.ReviveAtPercentageHp) {
				Resurrect(entityWorld, entity, health, world);
			}
			// The clamp runs after the checks, so a negative value still counts as a death first,
			// and health above the maximum is cut back to it.
			health.HealthCurrent = Mathf.Clamp(health.HealthCurrent, 0f, health.HealthMax);
		}

		/// <summary>
		/// Does not change HealthCurrent. If health is still at or below zero when this is called
		/// from outside, the next Process marks the entity dead again.
		/// </summary>
		public void Resurrect(EntityWorld entityWorld, Entity entity, ACHealth hea, WorldRuntime world)
		{
			if (!hea.IsDead) 
			{
				if (log.IsWarnEnabled) {
					log.WarnFormat ("skipping resurrect because {0} is not dead", entity);
				}
				return;
			}
			hea.IsDead = false;
			PositionHelper.NotifyPositionChange (entity);
			log.InfoFormat("something {0} is alive", entity.UniqueId);
			EventBus.Broadcast<Entity>(EventBusEvent.HEALTH_RESURRECTS, entity);
			gameEventSystem.AddEntityCentered(GameEvent.GameEventType.GET_UP_HEALTH, entity).Dimension(entity);
		}
	}
}
