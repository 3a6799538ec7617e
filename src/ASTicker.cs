/*
 * Drives timed skill callbacks. Each entity with an ACTicker fires its skill instance's named
 * callback once per Timeout of world clock time and decrements Ticks each time it fires. Once
 * Ticks reaches zero, the entity is deleted together with its containers and items. If the
 * referenced skill instance no longer exists, the ticker is cleaned up and deleted right away
 * without firing. The optional target entity is looked up by unique id just before each call.
 */
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;

using SelleMex.Data.Map;
using Assets.Code.Common;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Asynchronous, Layer = 1)]
public class ASTicker : EntityProcessingSystem {		
	
	private WorldRuntime world;

	private ASItems items;

	private static readonly ILog log = LogManager.GetLogger(typeof(ASTicker));
	private Profiler profiler = new Profiler(1, "ASTicker", BlackBoard.GetTracking());

	public ASTicker() : base(Aspect.All(typeof(ACTicker))) {
	}
	
	protected override void Begin() {
		profiler.Begin();
	}
	
	protected override void End() {
		profiler.End();
	}
	
	public override void LoadContent() {
		if(log.IsDebugEnabled) {
			log.Debug("ASTicker");
		}	

		world = BlackBoard.GetWorld();
			
		items = EntityWorld.SystemManager.GetSystem<ASItems>();				
	}
	
	public override void Process(Entity entity) {
		ACTicker ticker = entity.GetComponent<ACTicker>();			
		if(world.SkillInstances.FindById(ticker.SkillInstanceId) == null) {
			
			if(log.IsWarnEnabled) {
				log.WarnFormat("remove ticker {0} due to missing skill instance", entity);
			}
			
			// cleanup
			items.DestroyAllContainerAndItems(entity);
			
			// Returning after Delete keeps the deleted ticker from firing below or being deleted a
			// second time.
			entity.Delete();
			return;
		}
		
		// E.g. LastTickTime 10 and Timeout 2 fire at Time 12 or later. LastTickTime is then set to
		// the current time rather than to 12, so a late frame pushes every later tick back.
		if(world.Clock.Time - ticker.LastTickTime >= ticker.Timeout) {								
			if(log.IsInfoEnabled) {
				log.InfoFormat("ticker {0} calls {1}", entity, ticker.Callback);
			}
			
			ticker.Ticks -= 1;
			ticker.LastTickTime = world.Clock.Time;
			
			Entity targetEntity = null;		
			// Ids of zero or below mean no target, and the callback receives null.
			if(ticker.TargetEntityUniqueId > 0) {
				targetEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(ticker.TargetEntityUniqueId);
			}
			world.SkillSystem.ExecuteSkillFunction(world.SkillInstances.FindById(ticker.SkillInstanceId), ticker.Callback, ticker.TargetPosition, targetEntity);
		}
		
		// Checked even on updates that did not fire, so a ticker whose Ticks is already zero or
		// less is removed without ever calling back.
		if(ticker.Ticks <= 0) {
			if(log.IsInfoEnabled) {
				log.InfoFormat("remove ticker {0}", entity);
			}
			// cleanup
			items.DestroyAllContainerAndItems(entity);
							
			entity.Delete();
		}				
	}
}
