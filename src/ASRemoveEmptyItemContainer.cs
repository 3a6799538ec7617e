/*
 * Deletes entities marked with ACRemoveEmptyItemContainer once ASItems reports their container
 * empty, after first destroying the container and any items it still holds.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 10)]
public class ASRemoveEmptyItemContainer : EntityProcessingSystem {
    private static readonly ILog log = LogManager.GetLogger(typeof(ASRemoveEmptyItemContainer));

    private ASItems items;

    private Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler(1, "ASRemoveEmptyItemContainer", BlackBoardExtension.GetTracking(EntitySystem.BlackBoard));

    public ASRemoveEmptyItemContainer() : base(Aspect.All(typeof(ACRemoveEmptyItemContainer))) {
    }

    public override void LoadContent() {
        if (log.IsDebugEnabled) log.Debug("ASRemoveEmptyItemContainer");
        items = entityWorld.SystemManager.GetSystem<ASItems>();
    }

    protected override void Begin() {
        profiler.Begin();
    }

    protected override void End() {
        profiler.End();
    }

    public override void Process(Entity entity) {
        // Contents are destroyed through ASItems before the entity is deleted. A container that is
        // not empty is left untouched until a later update finds it empty.
        if (items.IsContainerEmtpy(entity)) {
            if (log.IsInfoEnabled) log.InfoFormat("remove empty container {0}", entity);
            items.DestroyAllContainerAndItems(entity);
            entity.Delete();
        }
    }
}
