/*
 * Every interval passed to the base class, rebuilds the list of stash positions for each player
 * character among entities with ACCharacter and ACFarseer. A stash is listed when it maps that
 * character to an item container holding at least one item. LoadContent must run first so the
 * ASItems lookup is set. Begin then fetches the current stash entities for the pass.
 * ProcessEntities skips the whole pass when ASItems or stashes are missing, and Process clears and
 * refills each character's tmpPrivateStashLocations.
 */
using System.Collections.Generic;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.Utils;
using Assets.Code.Common;
using log4net;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Game.Constants;
using SelleMex.Game.Helpers;

namespace Assets.Code.GameControlers.Diplomacy.ArtemisSystemProcessing
{
    [ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous, GameLoopType = GameLoopType.Update, Layer = (int)SystemLayers.Layer1)]
    public class ASCharacterStashes : GameTimeIntervalEntitySystem
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ASCharacterStashes));

        private const float TIMEOUT = 10; //10 seconds

        Bag<Entity> stashes;
        ASItems items;
        Profiler profiler = new Profiler((int)SystemLayers.Layer1, "ASCharacterStashes", BlackBoard.GetTracking());

        public ASCharacterStashes()
            : base(TIMEOUT, Aspect.All(typeof(ACCharacter), typeof(ACFarseer)))
        {
        }

        public override void LoadContent()
        {
            if (log.IsDebugEnabled) { log.Debug("ASCharacterStashes"); }
            items = EntityWorld.SystemManager.GetSystem<ASItems>();
        }

        protected override void Begin()
        {
            profiler.Begin(null);
            // Re-queried on every pass so that stashes created or removed since the last pass are
            // picked up. Aspect.One with a single type matches any entity carrying
            // ACSecretStashMulti.
            stashes = EntityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACSecretStashMulti)));
        }

        protected override void End()
        {
            profiler.End();
        }

        protected override void ProcessEntities(IDictionary<int, Entity> entities)
        {
            // When this check fails, no character is touched, so each tmpPrivateStashLocations
            // keeps whatever the previous pass wrote.
            if (items != null && stashes != null && stashes.Count > 0)
            {
                foreach (var entity in entities.Values)
                {
                    Process(entity);
                }
            }
        }

        private void Process(Entity entity)
        {
            var character = entity.GetComponent<ACCharacter>();
            if (character != null && character.IsPlayerCharacter)
            {
                if (character.tmpPrivateStashLocations == null)
                {
                    character.tmpPrivateStashLocations = new List<Vec2>();
                }
                // Cleared on each pass so that a stash that was emptied, or no longer maps this
                // character, drops out of the list.
                character.tmpPrivateStashLocations.Clear();

                foreach (var stashEntity in stashes)
                {
                    var stashComponent = stashEntity.GetComponent<ACSecretStashMulti>();

                    int itemContainerId = 0;
                    // The map is keyed by the character entity's UniqueId, so a character with no
                    // entry in this stash is skipped. For example, a map of {42 → 7} gives an
                    // entity with UniqueId 42 container 7.
                    if (stashComponent.EntityUidToItemContainerIdMap != null && stashComponent.EntityUidToItemContainerIdMap.TryGetValue(entity.UniqueId, out itemContainerId))
                    {
                        var ic = items.FindItemContainer(itemContainerId);
                        if (ic != null)
                        {
                            if (ic.ItemIds != null && ic.ItemIds.Count > 0)
                            {
                                // Only a container with at least one item id adds the stash's
                                // position; a mapped but empty container is left out.
                                character.tmpPrivateStashLocations.Add(PositionHelper.GetPosition(stashEntity));
                            }
                        }
                    }
                }
            }
        }
    }
}
