/*
 * Deletes entities whose lifetime has run out, or whose decay age has passed a limit that depends
 * on whether their container holds items. Their containers and items are destroyed first. Begin
 * caches the world on each pass, and LoadContent fetches ASItems, so both must run before Process.
 * Lifetime counts down by the clock delta, while decay age counts up by it.
 */
using UnityEngine;
using Artemis;
using Artemis.Attributes;
using Artemis.System;
using log4net;
using Artemis.Manager;
using SelleMex.Data;
using Engine;
using SelleMex.Game;
using Assets.Code.Common;

namespace Engine.Logic.Systems.Logic
{
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, Layer = 1, ExecutionType = ExecutionType.Manual)]
	public class ASDecay : EntityProcessingSystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASDecay));
		WorldRuntime world;
		ASItems items;

		Profiler profiler = new Profiler(1, "ASDecay", BlackBoard.GetTracking());

		/// <summary>
		/// One component is enough to match, so Process null-checks each part separately.
		/// </summary>
		public ASDecay() : base(Aspect.One(typeof(ACLifetime), typeof(ACDecay)))
		{
		}

		protected override void Begin()
		{
			profiler.Begin();

			world = BlackBoard.GetWorld();
		}

		protected override void End()
		{
			profiler.End();
		}

		public override void LoadContent()
		{
			if (log.IsDebugEnabled) log.Debug("DECAY");

			items = entityWorld.SystemManager.GetSystem<ASItems>();
		}

		public override void Process(Entity entity)
		{
			var lifetime = entity.GetComponent<ACLifetime>();
			// Entities already marked for deletion are skipped.
			if (lifetime != null && !entity.DeletingState)
			{
				lifetime.TimeLeft -= world.Clock.Delta;

				if (lifetime.TimeLeft <= 0)
				{
					if (log.IsInfoEnabled) log.InfoFormat("entity {0} reached end of lifetime", entity);

					// Items go before the entity so that nothing in its container outlives it.
					items.DestroyAllContainerAndItems(entity);
					entity.Delete();
				}
			}

			var cDecay = entity.GetComponent<ACDecay>();
			ACCharacter cCharacter = entity.GetComponent<ACCharacter>();
			// This also rechecks DeletingState, so an entity deleted by the lifetime step above is
			// not decayed in the same call.
			if (cDecay != null && !entity.DeletingState)
			{
				// This return also skips the Age increment, so a living character starts aging
				// only after it dies.
				if (cCharacter != null && cDecay.IfCharacterOnlyAgeAndDeleteIfKo && !cCharacter.IsDead)
				{
					// decaying characters only if dead (to support corpse decay even if the character stil exists)
					return;
				}

				cDecay.Age += world.Clock.Delta;

				bool hasStuff = false;

				var cItemContainer = entity.GetComponent<ACItemContainer>();
				if(cItemContainer != null)
				{
					var container = items.GetContainer(cItemContainer);

					if (container != null)
					{
						hasStuff = items.HasItemsInContainerOfType(container.Type, entity);
					}
				}

				// A limit of zero or less turns that path off. For example, with DeathAgeFull 0
				// and DeathAgeEmpty 30, an entity holding items never decays, and an empty one is
				// deleted once Age reaches 30.
				bool shouldDecayWithStuff = hasStuff && cDecay.Age >= cDecay.DeathAgeFull && cDecay.DeathAgeFull > 0;
				bool shouldDecayWithoutStuff = !hasStuff && cDecay.Age >= cDecay.DeathAgeEmpty && cDecay.DeathAgeEmpty > 0;
				if (shouldDecayWithStuff || shouldDecayWithoutStuff)
				{
					if (log.IsInfoEnabled) log.InfoFormat("entity {0} decayed, age {1} hasStuff {2}", entity, cDecay.Age, hasStuff);

					items.DestroyAllContainerAndItems(entity);
					entity.Delete();
				}
			}
		}
	}
}
