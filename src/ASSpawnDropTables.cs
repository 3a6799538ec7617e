/*
 * Fills an entity's item container once, from the drop tables and drop-o-mat lists named on its
 * ACDropTableSpawner. Begin fetches the item system and the drop tables each update. Process
 * checks both of them and the Spawned flag, then adds table drops first and drop-o-mat drops
 * second into the same container.
 */
using UnityEngine;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Assets.Code.Common;
using Artemis.System;
using log4net;
using SelleMex.Data.Item;
using SelleMex.Game;
using SelleMex.Game.Helpers;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, Layer = 10, ExecutionType = ExecutionType.Synchronous)]
public class ASSpawnDropTables : EntityProcessingSystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASSpawnDropTables));

    private ASItems items;
    private ItemDropTables tables;

    private Profiler profiler = new Profiler(1, "ASSpawnDropTables",
        BlackBoard.GetTracking());

    public ASSpawnDropTables() : base(Aspect.All(typeof(ACDropTableSpawner)))
    {
    }

    protected override void Begin()
    {
        // Looked up anew every update. If either lookup returns nothing, Process skips every
        // entity and leaves Spawned unset, so the drop happens on a later update.
        items = entityWorld.SystemManager.GetSystem<ASItems>();
        tables = BlackBoard.GetItemDropTables();
        profiler.Begin(null);
    }

    protected override void End()
    {
        profiler.End();
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled)
            log.Debug("ASSpawnDropTables");
    }

    public override void Process(Artemis.Entity entity)
    {
        if (items == null || tables == null)
            return;

        var dro = entity.GetComponent<ACDropTableSpawner>();
        var ite = entity.GetComponent<ACItemContainer>();

        // An entity without an item container is left untouched and retried each update. Spawned
        // is set before drawing, so the spawn happens only once even if drawing fails partway
        // through.
        if (ite != null && !dro.Spawned)
        {
            dro.Spawned = true;

            DrawFromDropTable(entity, dro, ite);
            DropFromDropOMat(entity, dro, ite);
        }
    }

    private void DropFromDropOMat(Artemis.Entity entity, ACDropTableSpawner dro, ACItemContainer ite)
    {
        if (dro.DrawFromDropOMats != null)
        {
            var pos = PositionHelper.GetPosition(entity);
            var container = items.GetContainer(ite);
            // Each parsed line carries an id in Text plus optional Count and Chance parameters.
            // When a parameter is missing, the line drops once at full chance.
            var lines = StringUtil.CannonicalSplitWithParameters(dro.DrawFromDropOMats);
            if (lines != null)
            {
                foreach (var sw in lines)
                {
                    var dropOMatId = sw.Text;
                    var count = 1;
                    // A failed TryParse logs a warning but leaves count at 0, and that value is
                    // still passed on to the drop.
                    if (sw.Parameters != null && sw.Parameters.ContainsKey("Count") && !int.TryParse(sw.Parameters["Count"], out count))
                    {
                        if (log.IsWarnEnabled)
                            log.WarnFormat("failed to parse drop-o-mat list: {0}", dro.DrawFromDropOMats);
                    }

                    var chance = 1.0f;
                    // Parsed with the invariant culture, so a decimal point is expected whatever
                    // the locale. An unparsable value likewise logs a warning and leaves chance at
                    // 0.
                    if (sw.Parameters != null && sw.Parameters.ContainsKey("Chance") &&
                        !float.TryParse(sw.Parameters["Chance"],
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture.NumberFormat,
                            out chance))
                    {
                        if (log.IsWarnEnabled) log.WarnFormat("invalid chance format in line: {0}", dro.DrawFromDropOMats);
                    }

                    // Random.value lies between 0 and 1 inclusive, so a chance of 1 always passes
                    // and a chance of 0.25 passes about a quarter of the time.
                    if (UnityEngine.Random.value <= chance)
                    {
                        items.DropOMatItemsIntoContainer(dropOMatId, count, pos, container);
                    }
                }
            }
        }
    }

    private void DrawFromDropTable(Artemis.Entity entity, ACDropTableSpawner dro, ACItemContainer ite)
    {
        if (dro.DrawFromDropTableIds != null)
        {
            // Each listed id draws once from its table; an empty draw adds nothing.
            foreach (var tableId in dro.DrawFromDropTableIds)
            {
                var drop = tables.GetById(tableId).Draw();
                if (log.IsInfoEnabled)
                    log.InfoFormat("draw from table {0} for entity {1} -> {2}", tableId, entity, drop);
                if (!drop.IsEmpty)
                {
                    var itemDefinition = items.FindItemDefinition(drop.ItemDefinitionId);
                    // A stackable definition becomes one item holding the whole amount. Any other
                    // definition becomes Amount separate items of one each, so an amount of 3
                    // yields three items.
                    if (itemDefinition.IsStackable)
                    {
                        var item = items.CreateItem(itemDefinition, drop.Amount);
                        items.AddItemIntoContainer(items.GetContainer(ite), item);
                    }
                    else
                    {
                        for (var i = 0; i < drop.Amount; i++)
                        {
                            var item = items.CreateItem(itemDefinition, 1);
                            items.AddItemIntoContainer(items.GetContainer(ite), item);
                        }
                    }
                }
            }
        }
    }
}
