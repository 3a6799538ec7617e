/*
 * Fades each entity's RGB color toward a destination color, using the world clock's delta to set
 * the step size. When the color arrives, it picks a new random destination and spawns a faint red
 * particle entity at the entity's position. The clock is fetched in LoadContent, so LoadContent
 * must run before Process. The particle carries an ACLifetime of 5, which ASDecay counts down.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using SelleMex.Data;
using log4net;
using SelleMex.Game.Helpers;
using SelleMex.Game;
using System;
using UnityEngine;
using Col4 = SelleMex.Data.Core.Col4;

namespace Engine.Logic.Systems.Logic
{
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Manual)]
	public class ASColorChanger : EntityProcessingSystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASColorChanger));

		WorldClock clock;

		/// <summary>
		/// All three components are required. The spawned particles lack ACDestinationColor, so
		/// they never match this system and never spawn particles of their own.
		/// </summary>
		public ASColorChanger()
			: base(Aspect.All(typeof(ACColor),
				typeof(ACDestinationColor), typeof(ACFarseer)))
		{
		}

		public override void LoadContent()
		{
			log.Debug("COLORCHANGER");

			clock = BlackBoard.GetWorld().Clock;
		}

		public override void Process(Entity entity)
		{
			ACColor cColor = entity.GetComponent<ACColor>();
			ACDestinationColor cDestColor = entity.GetComponent<ACDestinationColor>();
			ACFarseer cFarseer = entity.GetComponent<ACFarseer>();

			// Only R, G and B take part in the move; alpha is left out.
			UnityEngine.Vector3 currentColor = new UnityEngine.Vector3(cColor.Color.R, cColor.Color.G, cColor.Color.B);
			UnityEngine.Vector3 destColor = new UnityEngine.Vector3(cDestColor.DestinationColor.R, cDestColor.DestinationColor.G, cDestColor.DestinationColor.B);

			// Step size is the clock delta times 0.1 (a world delta of one update), so at a clock
			// delta of 0.5 each channel moves at most 0.05 per update and MoveTowards never
			// overshoots the target.
			UnityEngine.Vector3 newColor = UnityEngine.Vector3.MoveTowards(currentColor, destColor, clock.Delta * 0.1f);

			// The old color's alpha is not passed into the new Col4.
			cColor.Color = new Col4(newColor.x, newColor.y, newColor.z);

			// MoveTowards lands exactly on the target once the remaining distance is within one
			// step, so this fires on that update at the latest.
			if (UnityEngine.Vector3.Distance(newColor, destColor) < 0.01f)
			{
				// UnityEngine.Random.value lies in 0..1, so each new destination channel does too.
				cDestColor.DestinationColor = new Col4(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);

				var particle = entityWorld.CreateEntity();

				particle.AddComponent<ACFarseer>(new ACFarseer()
				{
					InitialRadius = 2,
					InitialPosition = cFarseer.Position,
					InitialMass = 1,
				});

				particle.AddComponent<ACColor>(new ACColor()
				{
					Color = new Col4(1, 0, 0, 0.1f)
				});

				particle.AddComponent<ACLifetime>(new ACLifetime()
				{
					TimeLeft = 5,
				});
			}
		}
	}
}
