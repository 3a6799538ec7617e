/*
 * Keeps a list of scheduled events built from entities that carry a scheduled-event component, and
 * pushes it to clients as game events. Adding or removing such a component, or calling
 * MarkGlobalEventsDirty, sets a dirty flag; the next ProcessEntities pass then rebuilds the whole
 * list and broadcasts it. A character that enters is sent the last built list directly. One-shot
 * events are added or removed for a single receiver without touching the shared list. Begin
 * refreshes the world and game-event system references each pass, and the sending methods use
 * them.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;
using SelleMex.Game;
using SelleMex.Game.Helpers;

[ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous,
    GameLoopType = GameLoopType.Update,
    Layer = 10)]
public class ASScheduledEvents : EntitySystem {

    static readonly ILog log = LogManager.GetLogger(typeof(ASScheduledEvents));

    WorldRuntime world;
    ASGameEvent gameEvents;
    readonly Assets.Code.Common.Profiler profiler = new(1, "ASScheduledEvents", EntitySystem.BlackBoard.GetTracking());

    /// <summary>
    /// Starts true, so the first processing pass builds and broadcasts the list even if no
    /// component event has fired.
    /// </summary>
    bool isDirty = true;
    /// <summary>
    /// Created in LoadContent and reused: each rebuild clears and refills its Events list.
    /// </summary>
    EventSchedule eventSchedule;


    public ASScheduledEvents() : base(Aspect.All(typeof(ACScheduledEvent))) {
    }



    public override void LoadContent() {
        base.LoadContent();
        if(log.IsDebugEnabled) log.Debug("ASScheduledEvents");
        entityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;
        entityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;

        eventSchedule = new EventSchedule {
            Events = new List<EventScheduled>()
        };
        
        // Gives an entering character the current list, because the broadcast only goes out when
        // the list is rebuilt.
        EventBus.AddListener<Entity>(EventBusEvent.CHARACTER_ENTER, SendCurrentList);
    }
    
    
    
    
    
    
    public override void UnloadContent() {
        base.UnloadContent();
        EventBus.RemoveListener<Entity>(EventBusEvent.CHARACTER_ENTER, SendCurrentList);
    }
    
    
    
    
    

    protected override void Begin() {
        profiler.Begin();
        world = EntitySystem.BlackBoard.GetWorld();
        gameEvents = world.EntityWorld.SystemManager.GetSystem<ASGameEvent>();
    }
    
    

    protected override void End() {
        profiler.End();
    }

    

    public void SendCurrentList(Entity characterEntity) {
        // Sends the list as of the last rebuild, so changes still waiting on the dirty flag are
        // not included.
        gameEvents.AddDeliveredOnlyToOne(GameEvent.GameEventType.SCHEDULED_EVENTS_UPDATE, characterEntity).Payload =
            Data.Serialize(eventSchedule);
    }



    void EntityManager_AddedComponentEvent(Entity entity, IComponent component) {
        if(log.IsDebugEnabled) log.DebugFormat("add component {0} from {1}", component, entity);
        // Only scheduled-event components mark the list dirty; other component changes are logged
        // and otherwise ignored.
        if (component is ACScheduledEvent) isDirty = true;
    }

    

    public void MarkGlobalEventsDirty() {
        isDirty = true;
    }



    void EntityManager_RemovedComponentEvent(Entity entity, IComponent component) {
        if(log.IsDebugEnabled) log.DebugFormat("remove component {0} from {1}", component, entity);
        if (component is ACScheduledEvent) isDirty = true;
    }



    /**
     * e = client that should receive the event, normally send to one player
     */
    public void SendTemporaryScheduledEvent(Entity e, EventScheduled eventScheduled) {
        // The event is not stored in eventSchedule, so later full updates and the list sent to
        // entering characters do not include it.
        gameEvents.AddDeliveredOnlyToOne(GameEvent.GameEventType.SCHEDULED_EVENT_ONESHOT_ADD, e).Payload = Data.Serialize(eventScheduled);
    }


    
    protected override void ProcessEntities(IDictionary<int, Entity> entities) {
        if (isDirty) {
            // The flag is cleared before the rebuild, so a change arriving during this pass sets
            // it again and causes another rebuild on the next pass.
            isDirty = false;
            eventSchedule.Events.Clear();
            foreach (var pair in entities) {
                var cEvent = pair.Value.GetComponent<ACScheduledEvent>();
                if (cEvent != null) {
                    // The timestamp is taken from the world clock at rebuild time and stays as it
                    // is until the next rebuild; the Id is the entity's unique id as text.
                    eventSchedule.Events.Add(new EventScheduled {
                        Id = pair.Value.UniqueId.ToString(),
                        TextLong = cEvent.TextLong,
                        HasPosition = cEvent.HasPosition,
                        Position = PositionHelper.GetPosition(pair.Value),
                        TextShort = cEvent.TextShort,
                        Timestamp = cEvent.Timestamp(world.Clock),
                        Type = cEvent.Type
                    });
                }
            }

            // Built without a single receiving entity, unlike the updates sent by SendCurrentList.
            gameEvents.Add(new GameEvent {
                Type = GameEvent.GameEventType.SCHEDULED_EVENTS_UPDATE,
                Payload = Data.Serialize(eventSchedule)
            });
        }

    }



    public void RemoveTemporaryScheduledEvent(Entity receivingEntity, string id) {
        // The removal carries only the id, in Text rather than a serialized payload.
        gameEvents.AddDeliveredOnlyToOne(GameEvent.GameEventType.SCHEDULED_EVENT_ONESHOT_REMOVE, receivingEntity).Text = id;
    }
    
}
