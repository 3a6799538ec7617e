/*
 * Applies the shrinking end-of-world storm, on a fixed game-time interval, to characters and to
 * entities that react to the storm. Each pass, CheckProcessing finds the first entity carrying a
 * storm component and skips the pass when there is none. Begin then computes the current safe
 * rectangle from that storm, and Process checks each matched entity's position against it.
 * Entities outside get a timed storm effect if they are characters, or are deleted or lose their
 * bind and spawn point components, as their reaction component asks. The storm's timing and bounds
 * are also published as global data-store values.
 */
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Physics;
using SelleMex.Data.Scripting;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using Rect2 = SelleMex.Data.Core.Rect2;
using Vec2 = SelleMex.Data.Core.Vec2;


[ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous,
    GameLoopType = GameLoopType.Update,
    Layer = 0)]
public class ASSandStorm : GameTimeIntervalEntityProcessingSystem {
    /// <summary>
    /// Used both as the processing interval passed to the base constructor and as the length of
    /// each storm effect. An effect added at time 100 lasts until 101, when the next pass can renew
    /// it if the character is still outside.
    /// </summary>
    const double DURATION = 1;

    static readonly ILog log = LogManager.GetLogger(typeof(ASSandStorm));

    WorldRuntime world;
    ASGameEvent gameEventSystem;
    ASItems items;
    readonly Assets.Code.Common.Profiler profiler = new(1, "ASSandStorm", EntitySystem.BlackBoard.GetTracking());

    /// <summary>
    /// Assigned on each check that passes the base check, and read by Begin, Process and the
    /// data-store providers, so the providers report the storm seen at the most recent such check.
    /// </summary>
    ACSandStorm mainSandStorm;
    /// <summary>
    /// The safe rectangle for the current pass, computed once in Begin and shared by every Process
    /// call in that pass.
    /// </summary>
    Rect2 currentSafeZone;



    /// <summary>
    /// Aspect.One matches entities that have either component, which is why Process checks each
    /// component for null separately.
    /// </summary>
    public ASSandStorm()
        : base(DURATION, Aspect.One(typeof(ACCharacter), typeof(ACReactToSandStorm))) {
    }




    public override void LoadContent() {
        if(log.IsDebugEnabled) log.Debug("ASSandStorm");
        gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent>();
        items = entityWorld.SystemManager.GetSystem<ASItems>();
        // The providers registered below are lambdas run when a value is queried, so each reads
        // mainSandStorm at that moment; while no storm has been found, is_storm_active is false
        // and every other value reads 0.
        world = EntitySystem.BlackBoard.GetWorld();

        ////////////////////////////
        // world

        world.DataStore.SetProvider("global", "world_end.is_storm_active", (w, e, clanId) => 
            Value.Boolean(mainSandStorm != null)
        );
        ////////////////
        world.DataStore.SetProvider("global", "world_end.storm.duration", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.Duration)
        );
        world.DataStore.SetProvider("global", "world_end.storm.start_time", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float((float) mainSandStorm.StartTime)
        );
        // The min and max safe areas are the two rectangles the shrinking box is built from, and
        // each of their edges is published under its own key.
        world.DataStore.SetProvider("global", "world_end.storm.safe_area_min.left", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.SafeAreaMin.Left)
        );
        world.DataStore.SetProvider("global", "world_end.storm.safe_area_min.right", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.SafeAreaMin.Right)
        );
        world.DataStore.SetProvider("global", "world_end.storm.safe_area_min.bottom", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.SafeAreaMin.Bottom)
        );
        world.DataStore.SetProvider("global", "world_end.storm.safe_area_min.top", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.SafeAreaMin.Top)
        );

        world.DataStore.SetProvider("global", "world_end.storm.safe_area_max.left", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.SafeAreaMax.Left)
        );
        world.DataStore.SetProvider("global", "world_end.storm.safe_area_max.right", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.SafeAreaMax.Right)
        );
        world.DataStore.SetProvider("global", "world_end.storm.safe_area_max.bottom", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.SafeAreaMax.Bottom)
        );
        world.DataStore.SetProvider("global", "world_end.storm.safe_area_max.top", (w, e, clanId) => 
         mainSandStorm == null ? Value.Float(0) :
            Value.Float(mainSandStorm.SafeAreaMax.Top)
        );
    }


    protected override bool CheckProcessing() {
        // When the base check fails, the storm lookup is skipped and mainSandStorm keeps the value
        // from the last lookup.
        if (!base.CheckProcessing()) return false;
        
        // Only the first storm entity is used and any others are ignored; finding none returns
        // false, so this pass is not processed.
        mainSandStorm = entityWorld.EntityManager.GetEntities(Aspect.All(typeof(ACSandStorm)))
                        .Select(it => it.GetComponent<ACSandStorm>())
                        .FirstOrDefault();

        return mainSandStorm != null;
    }


    protected override void Begin() {
        profiler.Begin();
        world = EntitySystem.BlackBoard.GetWorld();
        // The safe zone is derived from the storm's start time, its shrink duration and its
        // largest and smallest rectangles, evaluated at the current world clock time.
        var movingBox = new ShrinkingBox {
          BaseTime = mainSandStorm.StartTime,
          MaxRect  = mainSandStorm.SafeAreaMax,
          MinRect  = mainSandStorm.SafeAreaMin,
          ShrinkTime = mainSandStorm.Duration
        };
        currentSafeZone = movingBox.CalculateAt(world.Clock.Time);
        if(log.IsInfoEnabled) log.InfoFormat("sandstorm safe area: {0}", currentSafeZone);
        if (mainSandStorm != null) {
            // Stores this pass's computed bounds on the storm component, so code holding the
            // component can read the latest safe zone.
            mainSandStorm.tmpLastCalculatedStormLeft   = currentSafeZone.Left;
            mainSandStorm.tmpLastCalculatedStormBottom = currentSafeZone.Bottom;
            mainSandStorm.tmpLastCalculatedStormRight  = currentSafeZone.Right;
            mainSandStorm.tmpLastCalculatedStormTop    = currentSafeZone.Top;
        }
    }


    protected override void End() {
        profiler.End();
    }

    
    public override void Process(Entity entity) {
        Vec2 pos = PositionHelper.GetPosition(entity);
        // Only entities outside the safe rectangle are affected; those inside are left alone this
        // pass.
        if (!currentSafeZone.Contains(pos)) {
            var cCharacter = entity.GetComponent<ACCharacter>();
            if (cCharacter != null) {
                // The strength comes from the storm component, so every character outside gets the
                // same factor.
                ASCharacterEffects.AddEffect(world, entity, cCharacter,
                    EffectType.WORLD_END_STORM,
                    world.Clock.Time + DURATION,
                    mainSandStorm.EffectFactor,
                    null, null,
                    gameEventSystem
                );
            }
            
            var reactToSandStorm = entity.GetComponent<ACReactToSandStorm>();
            if (reactToSandStorm != null) {
                // The entity's containers and items are destroyed before the entity itself is
                // deleted.
                if (reactToSandStorm.DeleteWhenInStorm) {
                    if(log.IsInfoEnabled) log.InfoFormat("delete {0} because it is inside the storm", entity);
                    items.DestroyAllContainerAndItems(entity);
                    entity.Delete();
                }
                
                // Each component is removed only when its flag is set and the entity has it, and
                // the two flags are handled independently.
                if (reactToSandStorm.DeleteComponentBindPoint && entity.HasComponent<ACBindPoint>()) {
                    if(log.IsInfoEnabled) log.InfoFormat("delete bind point component of {0} because it is inside the storm", entity);
                    entity.RemoveComponent<ACBindPoint>();
                }
                if (reactToSandStorm.DeleteComponentSpawnPoint && entity.HasComponent<ACSpawnPoint>()) {
                    if(log.IsInfoEnabled) log.InfoFormat("delete spawn point component of {0} because it is inside the storm", entity);
                    entity.RemoveComponent<ACSpawnPoint>();
                }

            }
            
        }
    }
    
}
