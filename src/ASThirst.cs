/*
 * Runs each update over entities that carry an ACThirst component and counts their thirst timer
 * down by the world clock delta. When the timer reaches zero and no THIRST effect is present, a
 * THIRST effect with the component's DeregStrength is added. While the timer is above zero, one
 * THIRST effect is removed if present. A character that is dead or getting up has its timer reset
 * to TimeMax and is left unchanged otherwise.
 */
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;
using SelleMex.Game;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using Assets.Code.Common;
using UnityEngine;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Asynchronous, Layer = 1)]
public class ASThirst : EntityProcessingSystem {		
	
	private WorldRuntime world;
	private Map map;		
	
	private ASGameEvent gameEventSystem;
	private ASItems items;

	private Balancing balancing;

	private static readonly ILog log = LogManager.GetLogger(typeof(ASThirst));
	private Profiler profiler = new Profiler(1, "ASThirst", BlackBoard.GetTracking());

	public ASThirst() : base(Aspect.All(typeof(ACThirst))) {
	}
	
	public override void LoadContent() {
		if(log.IsDebugEnabled) {
			log.Debug("ASThirst");
		}

		gameEventSystem = EntityWorld.SystemManager.GetSystem<ASGameEvent>();				
		items = EntityWorld.SystemManager.GetSystem<ASItems>();				

		world = BlackBoard.GetWorld();		
		map = BlackBoard.GetMap();
	}
	
	protected override void Begin() {
		profiler.Begin();

		balancing = BlackBoard.GetBalancing();
	}
	
	protected override void End() {
		profiler.End();
	}
	
	public override void Process(Entity entity) {
		ACCharacter character = entity.GetComponent<ACCharacter>();
		ACFarseer farseer = entity.GetComponent<ACFarseer>();
		ACThirst thirst = entity.GetComponent<ACThirst>();

		if(thirst != null) {
			if (character.IsDeadOrGettingUp) {
				// Resetting to TimeMax gives a character a fresh countdown after death or getting
				// up instead of leaving it thirsty at once.
				thirst.TimeLeft = thirst.TimeMax;					
				return;
			}

			// Read before the timer update, so the add and remove branches below act on the effect
			// state the character had when this tick started.
			bool hasThirst = ASCharacterEffects.CountEffects(world, entity, character, EffectType.THIRST) > 0;

			// Clamped at zero so the timer never goes negative, e.g. TimeLeft 0.3 with delta 0.5
			// becomes 0, not -0.2.
			thirst.TimeLeft = Mathf.Max(thirst.TimeLeft - world.Clock.Delta, 0);
			if(thirst.TimeLeft <= 0 && hasThirst == false) {
				// A float.MaxValue duration keeps the effect in place until the branch below
				// removes it while TimeLeft is above zero.
				ASCharacterEffects.AddEffect(world, entity, character, EffectType.THIRST, float.MaxValue, thirst.DeregStrength, null, null, gameEventSystem, false, 0);						
			} else if(hasThirst == true && thirst.TimeLeft > 0) {
				ASCharacterEffects.RemoveEffects(world, entity, character, EffectType.THIRST, 1, gameEventSystem, null);						
			}
		}	
	}
}
