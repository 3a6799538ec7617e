/*
 * Turns ACMapMarker components into MapMarker messages on the EventBus: create when the component
 * is added, update when it changes, and destroy when it is removed. The added-component handler
 * only queues the entity, and Begin announces it on the next pass, so the marker is built from the
 * component's state at that point. If a still-queued entity loses the component, it is simply
 * dropped from the queue, and listeners see neither a create nor a destroy. The static
 * CreateMarkerFromComponent overloads do the component-to-message mapping.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using SelleMex.Data;
using SelleMex.Data.Map;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex;
using Assets.Code.Common;
using Artemis.Utils;
using log4net;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 0)]
public class ASMapMarkers : EntitySystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASMapMarkers));

    private WorldRuntime world;
    private Profiler profiler = new Profiler(1, typeof(ASMapMarkers).Name, EntitySystem.BlackBoard.GetTracking());
    /// <summary>
    /// Entities whose ACMapMarker was added since the last Begin; filled by
    /// EntityManager_AddedComponentEvent, drained and cleared in Begin, and pruned by
    /// EntityManager_RemovedComponentEvent.
    /// </summary>
    private Bag<Entity> newlyCreatedMarkerEntities = new Bag<Entity>(16);

    public ASMapMarkers()
        : base(Aspect.All(typeof(ACMapMarker)))
    {
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled) log.Debug("ASMapMarkers");
        // UnloadContent unsubscribes these handlers using the same delegates, so the two lists
        // must stay in step.
        entityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;
        entityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;
        EventBus.AddListener<Entity, ACMapMarker>(EventBusEvent.NOTIFY_CHANGE_ANY_COMPONENT, OnMapMarkerChange);
    }

    public override void UnloadContent()
    {
        entityWorld.EntityManager.RemovedComponentEvent -= EntityManager_RemovedComponentEvent;
        entityWorld.EntityManager.AddedComponentEvent -= EntityManager_AddedComponentEvent;
        EventBus.RemoveListener<Entity, ACMapMarker>(EventBusEvent.NOTIFY_CHANGE_ANY_COMPONENT, OnMapMarkerChange);
    }

    protected override void Begin()
    {
        profiler.Begin();
        // world is refreshed on every pass, and OnMapMarkerChange also builds its markers with the
        // value stored here.
        world = EntitySystem.BlackBoard.GetWorld();
        if (newlyCreatedMarkerEntities.Count > 0)
        {
            foreach (var entity in (IEnumerable<Entity>)newlyCreatedMarkerEntities)
            {
                // Entities that are already being deleted, or that no longer carry the component
                // by now, are skipped without any broadcast.
                if (!entity.DeletingState)
                {
                    var mapMarkerComponent = entity.GetComponent<ACMapMarker>();
                    if (mapMarkerComponent != null)
                    {
                        if (log.IsInfoEnabled) log.InfoFormat("create marker {0}", entity.Id);
                        EventBus.Broadcast(EventBusEvent.MAP_MARKER_CREATE, entity.Id, CreateMarkerFromComponent(entity, mapMarkerComponent, world));
                    }
                }
            }
        }
        // Cleared after the loop, so entities announced in this pass are not announced again in
        // the next one.
        newlyCreatedMarkerEntities.Clear();
    }

    /// <summary>
    /// Copies the display fields from the component and takes the position from the entity. Owner
    /// fields are filled only when the entity has an ACOwner. OwnerEntityId is the runtime Id of
    /// the entity found by the owner's unique id, or 0 when there is no unique id or no entity has
    /// it; OwnerClanId is copied either way.
    /// </summary>
    public static MapMarker CreateMarkerFromComponent(Entity entity, ACMapMarker mapMarker, WorldRuntime world)
    {
        var acOwner = entity.GetComponent<ACOwner>();
        MapMarker marker = new MapMarker
        {
            Id = entity.Id,
            Image = mapMarker.Image,
            IsBlinking = mapMarker.IsBlinking,
            Position = PositionHelper.GetPosition(entity),
            Text = mapMarker.Text,
            IsForcedInRange = mapMarker.IsForcedInRange,
            IsHiddenWithinRange = mapMarker.IsHiddenWithinRange,
            OpportunityShowed = mapMarker.OpportunityShowed,
        };
        if (acOwner != null)
        {
            var owner = acOwner.UniqueEntityId.HasValue ? world.EntityWorld.EntityManager.GetEntityByUniqueId(acOwner.UniqueEntityId.Value) : null;
            marker.TextOwnerClan = mapMarker.TextOwnerClan;
            marker.TextOwnerEntity = mapMarker.TextOwnerEntity;
            marker.OwnerClanId = acOwner.ClanId;
            marker.OwnerEntityId = owner != null ? owner.Id : 0;
            marker.ImageSuffixOwnerEntity = mapMarker.ImageSuffixOwnerEntity;
            marker.ImageSuffixOwnerClan = mapMarker.ImageSuffixOwnerClan;
        }
        return marker;
    }

    /// <summary>
    /// Field for field the same mapping as the ACMapMarker overload, but read from an
    /// ACMapMarkerLocal component.
    /// </summary>
    public static MapMarker CreateMarkerFromComponent(Entity entity, ACMapMarkerLocal mapMarker, WorldRuntime world)
    {
        var acOwner = entity.GetComponent<ACOwner>();
        MapMarker marker = new MapMarker
        {
            Id = entity.Id,
            Image = mapMarker.Image,
            IsBlinking = mapMarker.IsBlinking,
            Position = PositionHelper.GetPosition(entity),
            Text = mapMarker.Text,
            IsForcedInRange = mapMarker.IsForcedInRange,
            IsHiddenWithinRange = mapMarker.IsHiddenWithinRange,
            OpportunityShowed = mapMarker.OpportunityShowed,
        };
        if (acOwner != null)
        {
            var owner = acOwner.UniqueEntityId.HasValue ? world.EntityWorld.EntityManager.GetEntityByUniqueId(acOwner.UniqueEntityId.Value) : null;
            marker.TextOwnerClan = mapMarker.TextOwnerClan;
            marker.TextOwnerEntity = mapMarker.TextOwnerEntity;
            marker.OwnerClanId = acOwner.ClanId;
            marker.OwnerEntityId = owner != null ? owner.Id : 0;
            marker.ImageSuffixOwnerEntity = mapMarker.ImageSuffixOwnerEntity;
            marker.ImageSuffixOwnerClan = mapMarker.ImageSuffixOwnerClan;
        }
        return marker;
    }

    protected override void End()
    {
        profiler.End();
    }

    void OnMapMarkerChange(Entity entity, ACMapMarker marker)
    {
        if (marker != null && entity != null)
        {
            if (log.IsInfoEnabled) log.InfoFormat("update marker {0}", entity.Id);
            EventBus.Broadcast(EventBusEvent.MAP_MARKER_UPDATE, entity.Id, CreateMarkerFromComponent(entity, marker, world));
        }
    }

    void EntityManager_AddedComponentEvent(Entity entity, IComponent component)
    {
        if (component is ACMapMarker)
        {
            if (log.IsInfoEnabled) log.InfoFormat("create marker {0} queued", entity.Id);
            newlyCreatedMarkerEntities.Add(entity);
        }
    }

    void EntityManager_RemovedComponentEvent(Entity entity, IComponent component)
    {
        if (component is ACMapMarker)
        {
            // A marker that was never announced is only taken out of the queue; sending destroy
            // for it would reach listeners that never received a create.
            if (newlyCreatedMarkerEntities.Contains(entity))
            {
                if (log.IsInfoEnabled) log.InfoFormat("destroy queued marker {0}", entity.Id);
                newlyCreatedMarkerEntities.Remove(entity);
            }
            else
            {
                if (log.IsInfoEnabled) log.InfoFormat("destroy marker {0}", entity.Id);
                EventBus.Broadcast(EventBusEvent.MAP_MARKER_DESTROY, entity.Id);
            }
        }
    }
}
