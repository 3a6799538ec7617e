/*
 * Applies the lives setting from an ACEnforceCharacterSettings component to player characters.
 * CheckProcessing looks that component up lazily and skips the whole pass until one is found.
 * Process also runs on CHARACTER_ENTER events. When a character's limited-lives state differs from
 * the setting, the character is switched over and a body change is broadcast to self and to
 * others.
 */
using UnityEngine;
using Artemis;
using Artemis.Attributes;
using Artemis.System;
using log4net;
using SelleMex.Data;
using Artemis.Manager;
using System.Linq;
using Artemis.Interface;
using SelleMex.Game;
using SelleMex.Data.Item;
using Assets.Code.Common;

namespace Engine.Logic.Systems.Logic
{
	/// <summary>
	/// Syncs game settings with characters.
	/// 
	///  - Enforces lives
	/// </summary>
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, Layer = 10, ExecutionType = ExecutionType.Manual)]
	public class ASEnforceCharacterSettings : EntityProcessingSystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASEnforceCharacterSettings));

		/// <summary>
		/// Once found, this component is kept and not looked up again.
		/// </summary>
		private ACEnforceCharacterSettings mainEnforceCharacterSettings = null;

		Profiler profiler = new Profiler(1, "ASEnforceCharacterSettings", BlackBoard.GetTracking());

		public ASEnforceCharacterSettings() : base(Aspect.All(typeof(ACCharacter)))
		{
		}

		protected override bool CheckProcessing()
		{
			if (mainEnforceCharacterSettings == null)
			{
				var entities = entityWorld.EntityManager.GetEntities(Aspect.All(typeof(ACEnforceCharacterSettings)));
				// If several entities carry the component, the first one returned is used.
				mainEnforceCharacterSettings = entities.Select(it => it.GetComponent<ACEnforceCharacterSettings>()).FirstOrDefault();
			}

			return mainEnforceCharacterSettings != null;
		}

		protected override void Begin()
		{
			profiler.Begin();
		}

		protected override void End()
		{
			profiler.End();
		}

		public override void LoadContent()
		{
			if (log.IsDebugEnabled) log.Debug("ASEnforceCharacterSettings");

			// The event calls Process directly, bypassing CheckProcessing, which is why Process
			// null-checks the settings itself.
			EventBus.AddListener<Entity>(EventBusEvent.CHARACTER_ENTER, Process);
		}

		public override void Process(Entity entity)
		{
			ACCharacter cCharacter = entity.GetComponent<ACCharacter>();

			// Non-player characters, and characters whose limited lives were changed manually, are
			// left untouched.
			if (mainEnforceCharacterSettings != null && cCharacter != null && cCharacter.IsPlayerCharacter && !cCharacter.IsLimitedLivesManuallyChanged)
			{
				// This branch runs only when the state changes, so a character already on limited
				// lives keeps its counts even if LivesMax differs. Switching on with LivesMax 3
				// gives 3 of 3 lives.
				if (mainEnforceCharacterSettings.EnforceLivesMax && !cCharacter.HasLimitedLives)
				{
					cCharacter.HasLimitedLives = true;
					cCharacter.LivesLeft = mainEnforceCharacterSettings.LivesMax;
					cCharacter.LivesMax = mainEnforceCharacterSettings.LivesMax;

					EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
					EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, entity);
				}
				else if (!mainEnforceCharacterSettings.EnforceLivesMax && cCharacter.HasLimitedLives)
				{
					// Switching off resets both counts to zero.
					cCharacter.HasLimitedLives = false;
					cCharacter.LivesLeft = 0;
					cCharacter.LivesMax = 0;

					EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
					EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, entity);
				}

			}
		}
	}
}
