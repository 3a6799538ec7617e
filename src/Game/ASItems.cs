/*
 * Keeps a registry of items and item containers for an Artemis entity world and carries out
 * creating, moving, stacking, splitting, merging, consuming and destroying items. Items and
 * containers live in the maps of an ACItemDatabase component, which LoadContent finds or creates.
 * LoadContent also builds definition lookups and the named container rule sets that decide who may
 * open, use, take from and put into each container. Changes made through AddItemIntoContainer,
 * RemoveItemFromContainer, SetItemStacksInContainer and the other setters recompute the owning
 * entity's weight and equipment stats and broadcast per-container events, while creating and
 * destroying items emits tracking counters. Checking a move (CanEntityMoveItemFromTo) is kept
 * apart from doing it (MoveItem), which applies no rule, weight or script check itself. Knockout
 * de-equipping, crafting from blueprints and learning or setting skills at a trainer build on
 * these steps and signal rule failures by throwing GameRuleException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelleMex;
using SelleMex.Data;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using Assets.Code.Common;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Skill;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Utils;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// <para name="Overview">
    /// The item system is used to keep track of the items and there</para>
    /// <para name="OwnsAbout">owner</para>
    /// <para name="Stores">items</para>
    /// <para name="Faciliates">callbacks</para>
    /// <para name="NeedsSystem">Items</para>
    /// </summary>
    [ArtemisEntitySystem(GameLoopType = GameLoopType.Draw, ExecutionType = ExecutionType.Synchronous, Layer = 2)]
    public class ASItems : EntitySystem
    {
        /// <summary>
        /// Shared store of all Item and ItemContainer objects and the next free ids. It is resolved
        /// or created in EnsureItemDatabase, and CheckProcessing waits until it is non-null.
        /// </summary>
        private ACItemDatabase itemDatabase;
        /// <summary>
        /// Runtime world used for entity lookups and script systems. It is set in LoadContent and
        /// read again from the blackboard at the start of every processing pass in Begin.
        /// </summary>
        private WorldRuntime world;
        /// <summary>
        /// Balancing values read in LoadContent. They drive the equipment rule choice, the
        /// overweight tolerance and switch, the de-equip probability, the crafting tolerance and
        /// the weapon and armor skill lists.
        /// </summary>
        private Balancing balancing;
        /// <summary>
        /// Named container rules. Only a fixed-false rule is passed in by the constructor; the
        /// named entries exist only after LoadContent registers them.
        /// </summary>
        private ItemContainerRuleSets ruleSets;
        /// <summary>
        /// Random item generator built in LoadContent from the blackboard's definitions, drop
        /// areas, drop tables and map. It is used only by DropOMatItemsIntoContainer.
        /// </summary>
        private ItemDropOMat dropOMat;
        /// <summary>
        /// Definition lookup by numeric id, rebuilt from the blackboard definitions in LoadContent.
        /// A later definition with the same id replaces an earlier one.
        /// </summary>
        private Dictionary<int, ItemDefinition> itemDefinitionMap = new Dictionary<int, ItemDefinition>();
        /// <summary>
        /// Definition lookup by readable id, filled alongside the numeric map. The cost
        /// dictionaries used for crafting and skill changes are keyed by these strings.
        /// </summary>
        private Dictionary<string, ItemDefinition> itemDefinitionReadableIdMap = new Dictionary<string, ItemDefinition>();
        /// <summary>
        /// Seeded from the current Unix timestamp, so the de-equip rolls in DeEquipAll differ
        /// between runs.
        /// </summary>
        private System.Random random = new System.Random(TimeUtils.UnixTimestamp());
        /// <summary>
        /// Opened in Begin and closed in End, so each processing pass of this system is measured as
        /// one block.
        /// </summary>
        private Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler(1, "ASItems", Artemis.System.EntitySystem.BlackBoard.GetTracking());
        private static readonly ILog log = LogManager.GetLogger(typeof(ASItems));

        /// <summary>
        /// The aspect matches entities that hold an ACItemDatabase. Only a fixed-false rule is
        /// passed in here; the named rule sets are registered later in LoadContent.
        /// </summary>
        public ASItems() : base(Aspect.One(new[] { typeof(ACItemDatabase) })) {
            ruleSets = new ItemContainerRuleSets(
                new ItemContainerRuleFixed(false));
        }

        /// <summary>
        /// Processing is skipped until EnsureItemDatabase has assigned the database, which happens
        /// in LoadContent.
        /// </summary>
        protected override bool CheckProcessing() {
            return itemDatabase != null;
        }

        /// <summary>
        /// Decides whether a move counts as slow. Each side uses its "mine" flag when the mover's
        /// unique id equals the container's owning entity id, and its "other" flag when it does
        /// not. If either side is slow, the whole move is slow, and a null container counts as not
        /// slow. A null mover maps to id 0, so it counts as the owner of any container whose
        /// EntityUniqueId is 0.
        /// </summary>
        public bool IsSlowItemMoveFromTo(Artemis.Entity mover,
            ItemContainer src, ItemContainer dst) {
            var moverUeid = mover?.UniqueId ?? 0;
            var moveFromSlow = (src != null && moverUeid == src.EntityUniqueId) ?
                src.IsSlowMoveFromHereMine : (src?.IsSlowMoveFromHereOther ?? false);
            var moveIntoSlow = (dst != null && moverUeid == dst.EntityUniqueId) ?
                dst.IsSlowMoveIntoHereMine : (dst?.IsSlowMoveIntoHereOther ?? false);
            return moveFromSlow || moveIntoSlow;
        }

        /// <summary>
        /// An explicit RuleSet name on the container wins; a rule is chosen from the container type
        /// only when the name is null or empty. Equipment depends on the balancing switch: if wrong
        /// armor or weapon types are allowed, the plain equipment rule applies, otherwise the
        /// stricter set that also requires a matching type.
        /// </summary>
        private IItemContainerRule GetRuleForItemContainer(ItemContainer itemContainer) {
            if (string.IsNullOrEmpty(itemContainer.RuleSet)) {
                if (itemContainer.Type == ItemContainerType.SECRET_STASH) {
                    return ruleSets.Get("secret_stash_in_distance");
                }
                else if (itemContainer.Type == ItemContainerType.CONSTRUCTION) {
                    return ruleSets.Get("construction");
                } 
                else if (itemContainer.Type == ItemContainerType.EQUIPMENT) {
                    if (balancing.AllowEquipmentOfWrongArmorOrWeaponType) {
                        return ruleSets.Get("equipment");
                    } else {
                        return ruleSets.Get("equipment_no_class_change");
                    }
                }
                else if (itemContainer.Type == ItemContainerType.INVENTORY) {
                    return ruleSets.Get("inventory");
                }
                else if (itemContainer.Type == ItemContainerType.OTHER) {
                    return ruleSets.Get("other");
                }
                else if (itemContainer.Type == ItemContainerType.TRAINER) {
                    return ruleSets.Get("trainer");
                }
                else if (itemContainer.Type == ItemContainerType.SIEGE_TENT) {
                    return ruleSets.Get("siege_tent_slot");
                }
            }
            // Reached by containers with a RuleSet name and by types that have no branch above;
            // for those types the container's null or empty name is passed to the lookup
            // unchanged.
            return ruleSets.Get(itemContainer.RuleSet);
        }

        /// <summary>
        /// Public lookup by name in the same registry, for callers that need a rule not derived
        /// from a container.
        /// </summary>
        public IItemContainerRule GetRuleSet(string ruleset) {
            return ruleSets.Get(ruleset);
        }

        /// <summary>
        /// Order matters here. Balancing and world are read before EnsureItemDatabase, which may
        /// create the database entity through the world's factory, and the definition maps are
        /// filled before the rule sets and the drop generator are built.
        /// </summary>
        public override void LoadContent() {
            log.DebugFormat("{0}", "ASItems");
            this.balancing = Artemis.System.EntitySystem.BlackBoard.GetBalancing();
            this.world = Artemis.System.EntitySystem.BlackBoard.GetWorld();
            this.EnsureItemDatabase();
            // Both maps are cleared before refilling, so a repeated LoadContent keeps no
            // definitions that are gone from the blackboard.
            itemDefinitionMap.Clear();
            itemDefinitionReadableIdMap.Clear();
            foreach (var itDef in Artemis.System.EntitySystem.BlackBoard.GetItemDefinitions().Definitions) {
                itemDefinitionMap[itDef.Id] = itDef;
                itemDefinitionReadableIdMap[itDef.ReadableId] = itDef;
            }
            // Registers the built-in rule sets under the names that GetRuleForItemContainer and
            // container RuleSet strings refer to.
            ruleSets.Clear();
            ruleSets.Set("equipment",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleAssignedOnly())
                    .AddRule(new ItemContainerRuleRequireNotActivelyCasting())
                    .AddRule(new ItemContainerRuleRequiredItemType("Weapon", "Armor"))); // only allow equipment items in the equipment section
            // Built from the equipment set registered just above, so that entry has to be set
            // first. The result includes every equipment check plus the matching armor and weapon
            // rule.
            ruleSets.Set("equipment_no_class_change",
                    new ItemContainerRuleAllTrue()
                    .AddRule(ruleSets.Get("equipment"))
                    .AddRule(new ItemContainerRuleRequireMatchingArmorWeapon())
                    .AddRule(new ItemContainerRuleRequireNotActivelyCasting())); // no armor / weapon changes allowed
            ruleSets.Set("inventory",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleInventory())
                    .AddRule(new ItemContainerRuleNear())); // inventory for items
            ruleSets.Set("trainer",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleTrainer())
                    .AddRule(new ItemContainerRuleNear())); // inventory for items
            ruleSets.Set("other",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))); // no extra features removed
            // Construction and plain distance use the same single distance rule type, as two
            // separate instances.
            ruleSets.Set("construction",
                    new ItemContainerRuleNear()); // only in distance
            ruleSets.Set("distance",
                    new ItemContainerRuleNear()); // only in distance
            ruleSets.Set("owner_in_distance",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleOwnerOnly())); // only in distance and with owner
            ruleSets.Set("secret_stash_in_distance",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleSecretStash())); // only in distance and claimed (or configured anew)
            // The no_item_transfer family differs only in what may be put in: pattern and pigment,
            // those two plus resource, or only the "nothing" tag. The owner_ variants add the
            // owner-only rule and the in_distance_ variants leave it out; all of them block taking
            // out the same five tags.
            ruleSets.Set("owner_in_distance_no_item_transfer_other_than_skills",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("pattern", "pigment"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))
                    .AddRule(new ItemContainerRuleOwnerOnly())); // only in distance, owner based, no change, but only for select items
            ruleSets.Set("owner_in_distance_no_item_transfer_other_than_skills_and_resources",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("pattern", "pigment", "resource"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))
                    .AddRule(new ItemContainerRuleOwnerOnly())); // only in distance, owner based, no change, but only for select items
            ruleSets.Set("owner_in_distance_no_item_transfer",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("nothing"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))
                    .AddRule(new ItemContainerRuleOwnerOnly())); // only in distance, owner based, no change
            ruleSets.Set("owner_in_distance_no_item_transfer",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("nothing"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))
                    .AddRule(new ItemContainerRuleOwnerOnly())); // only in distance, owner based, no change
            ruleSets.Set("in_distance_no_item_transfer_other_than_skills",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("pattern", "pigment"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))); // only in distance, no change, but only for select items
            ruleSets.Set("in_distance_no_item_transfer_other_than_skills_and_resources",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("pattern", "pigment", "resource"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))); // only in distance, no change, but only for select items
            ruleSets.Set("in_distance_no_item_transfer",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("nothing"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))); // only in distance, no change
            // Same take-out restrictions as the transfer family, but only resource items may be
            // put in.
            ruleSets.Set("owner_in_distance_locked_feature_items",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("resource"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))
                    .AddRule(new ItemContainerRuleOwnerOnly())); // only in distance, owner based, no change, but only for select items
            ruleSets.Set("in_distance_locked_feature_items",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("resource"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))); // only in distance, no change, but only for select items
            // Returned by type for SIEGE_TENT containers that have no RuleSet name; unlike the
            // owner_ sets it has no owner rule.
            ruleSets.Set("siege_tent_slot",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("siege"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))
            ); // only siege items and only in distance
            // The only built-in set that also requires the acting entity to have a clan.
            ruleSets.Set("actor_has_clan_in_distance",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleNear())
                    .AddRule(new ItemContainerRuleCanOnlyPutIn("resource"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-weapon"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("change-armor"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("blueprint"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("feature"))
                    .AddRule(new ItemContainerRuleCanNotTakeOut("trainer"))
                    .AddRule(new ItemContainerRuleActorHasClan())
            ); // only resources and when the actor has a clan
            ruleSets.Set("owner",
                    new ItemContainerRuleAllTrue()
                    .AddRule(new ItemContainerRuleOwnerOnly())); // only by owner
            // Constant rule sets that a container's RuleSet string can name directly.
            ruleSets.Set("true",
                    new ItemContainerRuleFixed(true));
            ruleSets.Set("false",
                    new ItemContainerRuleFixed(false));
            // Extra rule sets from the blackboard are merged only after all built-in ones exist,
            // so they can refer to them or share names with them; what happens on a shared name is
            // decided by Merge.
            ItemContainerRuleSets additionalRules = EntitySystem.BlackBoard.GetAdditionaItemContainerRuleSets();
            if (additionalRules != null)
            {
                ruleSets.Merge(additionalRules);
            }
            
            // Recreated on every LoadContent, so it reflects the blackboard data current at that
            // moment.
            dropOMat = new ItemDropOMat() {
                ItemDefinitions = Artemis.System.EntitySystem.BlackBoard.GetItemDefinitions(),
                ItemDropAreas = Artemis.System.EntitySystem.BlackBoard.GetItemDropAreas(),
                ItemDropTables = Artemis.System.EntitySystem.BlackBoard.GetItemDropTables(),
                MapWithAreas = Artemis.System.EntitySystem.BlackBoard.GetMap()
            };
            // Subscriptions come last and are removed in UnloadContent. A second LoadContent
            // without UnloadContent would subscribe the handlers again, and each gear change would
            // then be handled twice.
            this.entityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;
            this.entityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;
        }

        public override void UnloadContent()
        {
            this.entityWorld.EntityManager.AddedComponentEvent -= EntityManager_AddedComponentEvent;
            this.entityWorld.EntityManager.RemovedComponentEvent -= EntityManager_RemovedComponentEvent;
        }
             
        /// <summary>
        /// Only ACGear components matter, because the gear decides the stats that
        /// _UpdateEffectsCausedByItemsOnEntity recomputes; other component types are ignored.
        /// </summary>
        private void EntityManager_AddedComponentEvent(Artemis.Entity entity, Artemis.Interface.IComponent component) {
            if (entity != null && component as ACGear != null) {
                _UpdateEffectsCausedByItemsOnEntity(entity.UniqueId);
            }
        }
        
        /// <summary>
        /// Removing the gear also triggers a recompute, which then resets the gear-derived values
        /// because no gear is found.
        /// </summary>
        private void EntityManager_RemovedComponentEvent(Artemis.Entity entity, Artemis.Interface.IComponent component) {
            if (entity != null && component as ACGear != null) {
                _UpdateEffectsCausedByItemsOnEntity(entity.UniqueId);
            }
        }

        /// <summary>
        /// Takes the first entity that has an ACItemDatabase. If there is none, or it lacks the
        /// component, a new entity is created from the "ItemDatabase" template through this.world,
        /// which is why LoadContent sets world first. Null item or container maps are replaced with
        /// empty dictionaries, so later lookups do not hit a null map; the next-id counters stay as
        /// loaded.
        /// </summary>
        private void EnsureItemDatabase() {
            var itemDatabaseEntity = entityWorld.EntityManager
                    .GetEntities(Aspect.One(typeof(ACItemDatabase))).FirstOrDefault();
            if (itemDatabaseEntity != null) {
                this.itemDatabase = itemDatabaseEntity.GetComponent<ACItemDatabase>();
            }
            if (this.itemDatabase == null || itemDatabaseEntity == null) {
                log.InfoFormat("No item database found -> create one");
                itemDatabaseEntity = this.world.EntityFactory.CreateFromTemplate(
                        this.world.EntityWorld, "ItemDatabase");
                this.itemDatabase = itemDatabaseEntity.GetComponent<ACItemDatabase>();
            }
            if (this.itemDatabase.ItemMap == null) {
                this.itemDatabase.ItemMap = new Dictionary<int, Item>();
            }
            if (this.itemDatabase.ItemContainerMap == null) {
                this.itemDatabase.ItemContainerMap = new Dictionary<int, ItemContainer>();
            }

            log.InfoFormat("{0} definitions", Artemis.System.EntitySystem.BlackBoard.GetItemDefinitions().Definitions.Length);
            log.InfoFormat("{0} items, next id {1}", itemDatabase.ItemMap.Count, itemDatabase.NextItemId);
            log.InfoFormat("{0} containers, next id {1}", itemDatabase.ItemContainerMap.Count, itemDatabase.NextItemContainerId);
        }

        /// <summary>
        /// The world is read again each pass so the lookups that follow use the blackboard's
        /// current world.
        /// </summary>
        protected override void Begin() {
            profiler.Begin();
            this.world = Artemis.System.EntitySystem.BlackBoard.GetWorld();
        }

        protected override void End() {
            profiler.End();
        }

        /// <summary>
        /// Nothing is done per entity; all work happens in the public methods and in the component
        /// event handlers.
        /// </summary>
        protected override void ProcessEntities(IDictionary<int, Entity> entities) {
        }

        /// <summary>
        /// Adopts a container built elsewhere. Its Id is overwritten with the next free container
        /// id and it is registered under that id. The counter only grows, so ids are not handed out
        /// twice.
        /// </summary>
        public void TakeOverItemContainer(ItemContainer itemContainer) {
            var cid = itemDatabase.NextItemContainerId;
            itemDatabase.NextItemContainerId++;
            itemContainer.Id = cid;
            itemDatabase.ItemContainerMap[cid] = itemContainer;
        }

        /// <summary>
        /// Gives the new container the next id, an empty id list, and its owner's unique id, or 0
        /// for a null entity. No RuleSet is assigned here, so rules come from the type unless a
        /// caller sets a name.
        /// </summary>
        public ItemContainer CreateItemContainer(ItemContainerType type, Artemis.Entity e) {
            log.DebugFormat("{0}", "create item container");
            var cont = new ItemContainer();
            cont.Id = itemDatabase.NextItemContainerId;
            itemDatabase.NextItemContainerId++;
            cont.ItemIds = new List<int>();
            cont.EntityUniqueId = e?.UniqueId ?? 0;
            cont.Type = type;
            itemDatabase.ItemContainerMap[cont.Id] = cont;
            return cont;
        }

        /// <summary>
        /// Destroys the entity's inventory and gear containers together with their items. A missing
        /// component gives a null container, which the callee ignores.
        /// </summary>
        public void DestroyAllContainerAndItems(Artemis.Entity e) {
            log.DebugFormat("detroy and remove all container and items of entity {0}", e);
            if (e == null) {
                return;
            }
            this.DestroyItemContainerAndItems(GetContainer(e.GetComponent<ACItemContainer>()));
            this.DestroyItemContainerAndItems(GetContainer(e.GetComponent<ACGear>()));
        }

        /// <summary>
        /// Every item listed in the container is destroyed first, then the container itself. The
        /// enumeration reads ItemIds lazily; DestroyItem only touches the item map, not that list,
        /// so no snapshot is needed. Ids with no resolvable item are skipped by
        /// EnumContainerContent.
        /// </summary>
        public void DestroyItemContainerAndItems(ItemContainer ic) {
            if (ic == null) {
                return;
            }
            foreach (var entry in EnumContainerContent(ic)) {
                DestroyItem(entry.a);
            }
            DestroyItemContainer(ic);
        }

        /// <summary>
        /// Only unregisters the container and broadcasts ITEM_CONTAINER_DIES on its id; the items
        /// it lists stay in the item map.
        /// </summary>
        public void DestroyItemContainer(ItemContainer ic) {
            if (ic == null) {
                return;
            }
            log.DebugFormat("destroy item container {0}", ic);
            itemDatabase.ItemContainerMap.Remove(ic.Id);            
            EventBusId.Broadcast(EventBusIdEvent.ITEM_CONTAINER_DIES, ic.Id, ic);
        }

        /// <summary>
        /// Broadcasts a forced close for listeners on this container id; the container and its
        /// content are left unchanged.
        /// </summary>
        public void EnforceCloseItemContainer(ItemContainer ic) {
            if (ic == null) {
                return;
            }
            log.DebugFormat("force close item container {0}", ic);
            EventBusId.Broadcast(EventBusIdEvent.ITEM_CONTAINER_ENFORCE_CLOSE, ic.Id, ic);
        }
        
        /// <summary>
        /// The item counterpart of TakeOverItemContainer: it assigns the next item id and registers
        /// the item without the creation tracking that CreateItem does.
        /// </summary>
        public void TakeOverItem(Item item) {
            var iid = itemDatabase.NextItemId;
            itemDatabase.NextItemId++;
            item.Id = iid;
            itemDatabase.ItemMap[iid] = item;
        }

        /// <summary>
        /// Registers a new item of the definition under the next id and counts it for tracking; def
        /// must not be null. Stacks of zero or less are tracked as one: CreateItem(def, 0)
        /// broadcasts an increment of 1 while the item holds 0 stacks.
        /// </summary>
        public Item CreateItem(ItemDefinition def, int stacks) {
            log.DebugFormat("create item of type {0} stacks {1}", def, stacks);
            var it = new Item();
            it.Id = itemDatabase.NextItemId;
            itemDatabase.NextItemId++;
            it.DefinitionId = def.Id;
            it.Stacks = stacks;
            itemDatabase.ItemMap[it.Id] = it;
            this.TrackItemChange(def, stacks > 0 ? stacks : 1);
            return it;
        }

        /// <summary>
        /// Overload for callers that only hold a definition id. An unknown id is skipped silently,
        /// so nothing is tracked.
        /// </summary>
        private void TrackItemChange(int itemDefinitionId, int stackIncrement) {
            var def = FindItemDefinition(itemDefinitionId);
            if (def != null) {
                TrackItemChange(def, stackIncrement);
            }
        }
        
        /// <summary>
        /// Turns a stack delta into tracking counters keyed by the definition's IniFileId. A delta
        /// of +3 raises create and amount by 3. A delta of -3 raises destroy by 3 and lowers amount
        /// by 3. A delta of zero sends nothing.
        /// </summary>
        private void TrackItemChange(ItemDefinition def, int stackIncrement) {
            if (stackIncrement > 0)
            {
                EventBus.Broadcast(EventBusEvent.TRACKING_INCREMENT, "item.create." + def.IniFileId, stackIncrement);
                EventBus.Broadcast(EventBusEvent.TRACKING_INCREMENT, "item.amount." + def.IniFileId, stackIncrement);
            }
            else if (stackIncrement < 0)
            {
                EventBus.Broadcast(EventBusEvent.TRACKING_INCREMENT, "item.destroy." + def.IniFileId, -stackIncrement);
                EventBus.Broadcast(EventBusEvent.TRACKING_DECREMENT, "item.amount." + def.IniFileId, -stackIncrement);
            }
        }

        /// <summary>
        /// Removes the item from the database map and tracks its removal. Its id is not taken out
        /// of any container, which is why callers such as MergeItemInto call
        /// RemoveItemFromContainer first.
        /// </summary>
        public void DestroyItem(Item it) {
            if (it == null) {
                return;
            }
            log.DebugFormat("destroy item {0}", it);
            itemDatabase.ItemMap.Remove(it.Id);
            // Mirrors CreateItem: zero or negative stacks are tracked as one item removed.
            this.TrackItemChange(it.DefinitionId, it.Stacks > 0 ? -it.Stacks : -1);
        }

        /// <summary>
        /// Decides whether an acting entity may move an item between two containers; MoveItem does
        /// not call it. Null arguments, a dead acting character or an item not in the source fail
        /// at once, and entity must not be null since its components are read. Next, the source
        /// rule must allow taking out and the destination rule must allow putting in and holding.
        /// These checks short-circuit, so errorMessage carries the text of the first rule that
        /// failed.
        /// </summary>
        public bool CanEntityMoveItemFromTo(WorldRuntime world, 
                Artemis.Entity entity,
                Item item, ItemContainer fromContainer,
                ItemContainer toContainer, int? overrideStacksForOverweightCheck,
                ref string errorMessage) {
            if (item == null) {
                return false;
            }
            if (fromContainer == null) {
                return false;
            }
            if (toContainer == null) {
                return false;
            }
            // begin specific rules that possible can overrule generic rules
            var actingCha = entity.GetComponent<ACCharacter>();
            if (actingCha != null && actingCha.IsDead) {
                // dead entities can not move items
                return false;
            }
            // end specific rules
            if (!fromContainer.Contains(item)) {
                return false;
            }
            var fromRule = this.GetRuleForItemContainer(fromContainer);
            var toRule = this.GetRuleForItemContainer(toContainer);
            var rulesAllowMove = fromRule.CanEntityTakeOutItem(world, entity, item, fromContainer, ref errorMessage)
                && toRule.CanEntityPutInItem(world, entity, item, toContainer, ref errorMessage)
                    && toRule.CanContainerHoldItem(world, item, toContainer, ref errorMessage);
            // The weight check is skipped for moves inside one container, which add no weight, and
            // balancing can switch it off. It runs before the rule result is looked at, so an
            // overweight destination fails without setting errorMessage.
            if (toContainer != fromContainer &&
                    !balancing.IgnoreOverweightCheckOnMoveItem) {
                if (IsOverweighted(toContainer, item, overrideStacksForOverweightCheck)) {
                    return false;
                }
            }
            if (!rulesAllowMove) {
                return false;
            }
            // The owners of both containers may refuse through a script callback. The source is
            // asked before the destination, and a container whose owner has no such script allows
            // the move.
            if (!CheckMoveItemCallbacks(fromContainer, entity,
                        item, fromContainer, toContainer)) {
                return false;
            }
            if (!CheckMoveItemCallbacks(toContainer, entity,
                        item, fromContainer, toContainer)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Containers with a capacity of zero or less have no weight limit. The added weight is the
        /// override stack count, else the item's stacks when its definition is stackable and 1 when
        /// not, times the definition weight. The container is overweight when content plus addition
        /// exceeds capacity by more than the balancing tolerance. Example: capacity 50, content 45
        /// and 3 stacks of weight 2 exceed it by 1, which fails with any tolerance below 1.
        /// </summary>
        public bool IsOverweighted(ItemContainer container, Item additionalItem,
                int? overrideStacks) {
            if (container.MaxCapacityWeight <= 0) {
                return false;
            }
            var additionalWeight = 0f;
            if (additionalItem != null) {
                var additionalItemDef = FindItemDefinition(additionalItem.DefinitionId);
                additionalWeight = (overrideStacks ?? (additionalItemDef.IsStackable ?
                                        additionalItem.Stacks : 1f)) *
                                    additionalItemDef.Weight;
            }
            var contentWeight = CalculateWeightOfContainerContent(container);
            return (additionalWeight + contentWeight - container.MaxCapacityWeight)
                > balancing.ItemContainerOverweightTolerance;
        }

        /// <summary>
        /// Runs the after-move script of the entity that owns scriptContentContainer, if that
        /// entity has an ACScript with a CallbackOnMoveItem name. The scripts system receives both
        /// holders and containers, the moved and target items, the resulting item and the moved
        /// stack count.
        /// </summary>
        private void OnMoveItemCallback(ItemContainer scriptContentContainer,
                Item srcItem, ItemContainer fromContainer,
                ItemContainer toContainer, Item dstItem, Item finalItem,
                int movedStacks, Artemis.Entity moverEntity) {
            var scriptEntity = world.EntityWorld.EntityManager
                .GetEntityByUniqueId(scriptContentContainer.EntityUniqueId);
            var script = scriptEntity?.GetComponent<ACScript>();
            if (script != null && !string.IsNullOrEmpty(script.CallbackOnMoveItem)) {
                log.DebugFormat("OnMoveItemCallbacks {0} {1} {2} {3} {4} {5} {6} {7}",
                            scriptContentContainer, srcItem,
                            fromContainer, toContainer,
                            dstItem, finalItem, movedStacks, moverEntity);
                world.EntityWorld.SystemManager.GetSystem<ASScripts>()
                    .OnMoveItem(scriptEntity, script,
                            this.GetHoldingEntity(fromContainer), fromContainer,
                            this.GetHoldingEntity(toContainer), toContainer,
                            srcItem, dstItem, finalItem, movedStacks, moverEntity);
            }
        }

        /// <summary>
        /// Lets the script of the container's owner refuse an item command. A missing entity,
        /// script or callback name means the command is allowed.
        /// </summary>
        private bool CheckCanUseItemCommands(ItemContainer scriptContentContainer,
                Artemis.Entity interactor,
                Item item,
                string command,
                string parameter) {
            var scriptEntity = world.EntityWorld.EntityManager
                .GetEntityByUniqueId(scriptContentContainer.EntityUniqueId);
            var script = scriptEntity?.GetComponent<ACScript>();
            if (script != null && !string.IsNullOrEmpty(script.CallbackCheckCanUseItemCommand)) {
                log.DebugFormat("CallbackOnCanUseItemCommand {0} {1} {2} {3} {4} {5}",
                            scriptEntity, interactor, scriptContentContainer,
                            item, command);
                return world.EntityWorld.SystemManager.GetSystem<ASScripts>()
                    .CheckCanUseItemCommand(scriptEntity, script,
                            interactor, scriptContentContainer,
                            item,
                            command, parameter);
            }
            return true;
        }

        /// <summary>
        /// Asks the script of the entity owning scriptContentContainer whether the move may happen;
        /// without a script or callback name the move is allowed. CanEntityMoveItemFromTo calls it
        /// once for each side.
        /// </summary>
        private bool CheckMoveItemCallbacks(ItemContainer scriptContentContainer,
                Artemis.Entity interactor,
                Item item,
                ItemContainer fromContainer, ItemContainer toContainer) {
            var scriptEntity = world.EntityWorld.EntityManager
                .GetEntityByUniqueId(scriptContentContainer.EntityUniqueId);
            var script = scriptEntity?.GetComponent<ACScript>();
            if (script != null && !string.IsNullOrEmpty(script.CallbackCheckMoveItem)) {
                log.DebugFormat("CheckMoveItemCallbacks {0} {1} {2} {3} {4}",
                            scriptContentContainer, interactor,
                            item, fromContainer, toContainer);
                return world.EntityWorld.SystemManager.GetSystem<ASScripts>()
                    .CheckMoveItem(scriptEntity, script,
                            interactor,
                            this.GetHoldingEntity(fromContainer), fromContainer,
                            this.GetHoldingEntity(toContainer), toContainer,
                            item);
            }
            return true;
        }

        /// <summary>
        /// Asks the container's rule whether it may hold the item and drops the error text.
        /// DeEquipInvalid uses it to find equipment that no longer fits.
        /// </summary>
        private bool CanContainerHoldItem(Item item, ItemContainer container) {
            string unusedError = null;
            return GetRuleForItemContainer(container).CanContainerHoldItem(
                world, item, container, ref unusedError);
        }

        /// <summary>
        /// Carries out a move with no rule, weight or script check; those belong to
        /// CanEntityMoveItemFromTo. It moves all stacks, or tryStacksToMove when that is smaller.
        /// For stackable definitions it merges into dstItem or into the first item of the same
        /// definition in the destination. A partial move leaves the rest in the source and, with
        /// nothing to merge into, creates a new item for the moved part. A failed precondition
        /// returns false before anything changes.
        /// </summary>
        public bool MoveItem(Artemis.Entity moverEntity, Item it, ItemContainer fromContainer,
                ItemContainer toContainer, Item dstItem = null, int? tryStacksToMove = null) {
            if (toContainer == null || fromContainer == null || it == null) {
                // cant move nothing
                return false;
            }
            // helper to check if there exists an inventory ... ?!
            if (fromContainer.ItemIds == null) {
                // the inventory (fromContainer) had no items ...
                // this means there is nothing to move ...
                return false;
            }
            if (toContainer.ItemIds == null) {
                // inventory (toContainer) has no items so there is nothing that could
                // be stacked or replaced, this does however not mean there is no space
                // for any item, e.g. a bed may have no items assigned but can
                // hold exactly one item.
                toContainer.ItemIds = new List<int>();
            }
            if (dstItem == it) {
                // treat setting it's own stack as not setting it at all ...
                // effectively preventing ourself (it) to be overwritten during
                // stacking or replace and thus reducting stacks afterwards
                dstItem = null;
            }
            // re-check if entities are in inventories ...
            // ... item to be moved is valid
            if (!fromContainer.ItemIds.Contains(it.Id)) {
                // the item (it) at all isn't contained in the container (fromContainer)
                // it should not be able to be moved from there
                return false;
            }
            // ... check if stack destination item is valid
            if (dstItem != null && !toContainer.ItemIds.Contains(dstItem.Id)) {
                // the destination item isnt contained in the other container
                // then nothing can be stacked or replaced ...
                return false;
            }

            // try to stack  or replace if exactly the same item
            var itemDef = FindItemDefinition(it.DefinitionId);
            if (itemDef == null) {
                return false;
            }
            if (dstItem != null) {
                if (dstItem.DefinitionId != it.DefinitionId) {
                    // dont stack different items the player probably dropped an item
                    // on another item without minding the colision detection
                    dstItem = null;
                } else if (!itemDef.IsStackable) {
                    // only stack if the item is stackable, then stack it, or replace
                    // otherwise if there is no stack self.
                    dstItem = null;
                }
            }
            // Inside one container a move only means merging into another stack. After the
            // corrections above, a same-container move without a usable dstItem is refused.
            if (fromContainer == toContainer && dstItem == null) {
                return false;
            }

            // Non-stackable items always count as one stack, whatever their Stacks field holds. A
            // larger request is capped: asking for 15 of 10 moves 10, while 0 or a negative amount
            // ends in the false return below.
            var availableStacks = itemDef.IsStackable ? it.Stacks : 1;
            var stacksToMove = availableStacks;
            if (tryStacksToMove.HasValue) {
                if (tryStacksToMove < availableStacks) {
                    stacksToMove = tryStacksToMove.Value;
                }
            }
            if (stacksToMove <= 0) {
                return false;
            }
            // With no explicit target, a stackable item joins the first item of its definition
            // already in the destination. A same-container move always has dstItem set at this
            // point, so this search never finds the moving item itself.
            var finalItem = dstItem;
            if (finalItem == null && itemDef.IsStackable) {
                var stackable = EnumContainerContent(toContainer).FirstOrDefault(p => p.a.DefinitionId == itemDef.Id);
                if (stackable.a != null) {
                    finalItem = stackable.a;
                }
            }
            // Example: moving 3 of 10 arrows into a container holding 4 arrows sets the source to
            // 7 and the destination stack to 7, and both items remain. Moving all 10 removes the
            // source item, raises the destination to 14 and destroys the moved item.
            var movesWholeItem = stacksToMove >= availableStacks;
            if (movesWholeItem) {
                this.RemoveItemFromContainer(fromContainer, it);
            } else {
                this.SetItemStacksInContainer(it, it.Stacks - stacksToMove, fromContainer);
            }
            // ... add or stack
            if (finalItem == null) {
                if (movesWholeItem) {
                    finalItem = it;
                    this.AddItemIntoContainer(toContainer, it);
                } else {
                    // A partial move with nothing to merge into splits off a new item through
                    // CreateItem. Its creation tracking and the source's negative delta tracked
                    // just above leave the amount counter unchanged overall.
                    finalItem = this.CreateItem(itemDef, stacksToMove);
                    this.AddItemIntoContainer(toContainer, finalItem);
                }
            } else {
                // When a whole item is merged, the destination grows first and the moved item is
                // destroyed afterwards; its id already left the source through
                // RemoveItemFromContainer above.
                this.SetItemStacksInContainer(finalItem,
                        finalItem.Stacks + stacksToMove, toContainer);
                if (movesWholeItem) {
                    this.DestroyItem(it);
                }
            }
            // callbacks
            this.OnMoveItemCallback(fromContainer, it, fromContainer,
                    toContainer, dstItem, finalItem, stacksToMove, moverEntity);
            // This call informs the destination's owner, after the source's owner was informed
            // just before. When both containers belong to one entity, that entity's script runs
            // twice.
            this.OnMoveItemCallback(toContainer, it, fromContainer,
                    toContainer, dstItem, finalItem, stacksToMove, moverEntity);
            // Body-change notices go to each owner entity that can be found; a move within one
            // entity sends just one.
            if (fromContainer.EntityUniqueId != toContainer.EntityUniqueId) {
                // item move to diffrent entity's container notify body
                var fromEntity = world.EntityWorld.EntityManager
                    .GetEntityByUniqueId(fromContainer.EntityUniqueId);
                if (fromEntity != null) {
                    EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, fromEntity);
                }
                var toEntity = world.EntityWorld.EntityManager
                    .GetEntityByUniqueId(toContainer.EntityUniqueId);
                if (toEntity != null) {
                    EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, toEntity);
                }
            } else {
                // in container swap items like bench logic to change activation state
                var fromEntity = world.EntityWorld.EntityManager
                    .GetEntityByUniqueId(fromContainer.EntityUniqueId);
                if (fromEntity != null) {
                    EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, fromEntity);
                }
            }
            return true;
        }

        /// <summary>
        /// Runs before an item's id is appended to an EQUIPMENT container and makes room for it.
        /// Every equipped armor is moved out when the new item is armor, and every equipped weapon
        /// when it is a weapon. The target is the linked container by id, otherwise the owner's
        /// inventory; if neither exists, a warning is logged and nothing moves. The incoming id is
        /// not in the list yet, so it is never moved out itself.
        /// </summary>
        private void PrepareAddItemIntoContainer(ItemContainer toContainer, Item it) {
            if (toContainer.Type == ItemContainerType.EQUIPMENT) {
                var linkedContainer = FindItemContainer(
                            toContainer.LinkedItemContainerId);
                // An unresolved link is only replaced by the owner's inventory when the container
                // has an owner id above 0.
                if (linkedContainer == null && toContainer.EntityUniqueId > 0) {
                    // search in entity
                    var linkedEntity = entityWorld.EntityManager
                        .GetEntityByUniqueId(toContainer.EntityUniqueId);
                    if (linkedEntity != null) {
                        linkedContainer = GetContainer(linkedEntity
                            .GetComponent<ACItemContainer>());
                    }
                }
                if (linkedContainer != null) {
                    var comparingItemDef = FindItemDefinition(it.DefinitionId);
                    // A snapshot is taken because each MoveItem below edits toContainer's id list
                    // during the loop. These nested moves pass no mover and check no rules, so the
                    // old piece goes to the linked container regardless of its weight.
                    var itemsToThrowAway = EnumContainerContent(toContainer).ToList();
                    foreach(var entryToCheck in itemsToThrowAway) {
                        var itemToCheck = entryToCheck.a;
                        var itemDefToCheck = entryToCheck.b;
                        if (itemDefToCheck.IsEquipmentArmor && comparingItemDef.IsEquipmentArmor) {
                            MoveItem(null, itemToCheck, toContainer, linkedContainer, null);
                            log.DebugFormat("deequipping {0}", itemDefToCheck);
                        } else if (itemDefToCheck.IsEquipmentWeapon && comparingItemDef.IsEquipmentWeapon) {
                            MoveItem(null, itemToCheck, toContainer, linkedContainer, null);
                            log.DebugFormat("deequipping {0}", itemDefToCheck);
                        }
                    }
                } else {
                    log.WarnFormat("missing linked container {0} for container {1} and could not find one in entity",
                        toContainer.LinkedItemContainerId, toContainer);
                }
            }
        }


        /// <summary>
        /// Lazily pairs each listed id with its item (a) and definition (b), in list order. Ids
        /// whose item or definition is missing are skipped with a warning and do not stop the loop.
        /// Because it reads the live id list, callers that change the container while looping take
        /// ToList() first; a null container or list yields nothing.
        /// </summary>
        public IEnumerable<UKTuple<Item,ItemDefinition>> EnumContainerContent(ItemContainer container) {
            if (container != null && container.ItemIds != null) {
                foreach (var itemId in container.ItemIds) {
                    var ok = false;
                    var item = FindItem(itemId);
                    if (item != null) {
                        var itemDef = FindItemDefinition(item.DefinitionId);
                        if (itemDef != null) {
                            ok = true;
                            yield return new UKTuple<Item,ItemDefinition>(item, itemDef);
                        }
                    }
                    if (!ok) {
                        log.WarnFormat("broken item {0} in container {1}", itemId, container);
                    }
                }
            }
        }

        /**
         * Updates most timed stats that are caused by what the entity wears or carries.
         */
        public void _UpdateEffectsCausedByItemsOnEntity(long entityUniqueId) {
            // Recomputes everything the entity draws from its items. For a character, the carried
            // weight comes from the inventory (ACItemContainer), not from the gear. With gear, all
            // equipment stat changes are reset and rebuilt from each gear item's definition and
            // instance stats, plus fallback stats for an empty weapon or armor slot, and the
            // character may switch weapon or armor type when balancing allows it. A body-change
            // notice follows when anything changed.
            log.DebugFormat("update item effects for euid {0}", entityUniqueId);
            var entity = world.EntityWorld.EntityManager.GetEntityByUniqueId(entityUniqueId);
            if (entity != null) {
                var gear = entity.GetComponent<ACGear>();
                var linkedItemContainerComponent = entity.GetComponent<ACItemContainer>();
                var cha = entity.GetComponent<ACCharacter>();
                if (cha != null && cha.HackToSuppressEffectsCausedByItems) {
                    // on entity add / remove persistent effect runs are not viable
                    // as turn on / turn off effects may cause serious harm
                    return;
                }
                if (cha != null)
                {
                    // This flag uses no tolerance, unlike IsOverweighted: 50.5 carried against
                    // capacity 50 marks the character overweight, and a capacity of zero or less
                    // never does. Without an inventory all three values are reset to zero or
                    // false.
                    var c = linkedItemContainerComponent != null ? GetContainer(linkedItemContainerComponent) : null;
                    if (c != null) {
                        cha.CurrentWeight = CalculateWeightOfContainerContent(c);
                        cha.TmpMaxCapacityWeight = c.MaxCapacityWeight;
                        cha.IsOverweighted = (c.MaxCapacityWeight > 0) && 
                                (cha.CurrentWeight > c.MaxCapacityWeight);
                    } else {
                        cha.TmpMaxCapacityWeight = 0f;
                        cha.CurrentWeight = 0f;
                        cha.IsOverweighted = false;
                    }
                }
                if (gear != null && cha != null) {
                    // The previous assets are kept so the body notice at the end also fires when
                    // only the look changed.
                    var previousArmorAsset = cha.EquipmentArmorAsset;
                    var previousWeaponAsset = cha.EquipmentWeaponAsset;
                    var body_changed = false;
                    cha.EquipmentArmorAsset = null;
                    cha.EquipmentWeaponAsset = null;
                    // The relative health and energy values are saved here and written back after
                    // the stat rebuild below.
                    var refHealthCurrentRelative = cha.HealthCurrentRelative;
                    var refEnergyCurrentRelative = cha.EnergyCurrentRelative;
                    cha.EquipmentChangeHealthMax = 0.0f;
                    cha.EquipmentChangeEnergyMax = 0.0f;
                    cha.EquipmentChangeRunSpeedRel = 0.0f;
                    cha.EquipmentChangeDetermination = 0.0f;
                    cha.EquipmentChangeCastSpeed = 0.0f;
                    cha.EquipmentChangeRefreshSpeed = 0.0f;
                    cha.EquipmentChangeMentalResistance = 0.0f;
                    cha.EquipmentChangePhysicalResistance = 0.0f;
                    // Tiers start at 0 and stay 0 when no weapon or armor is worn.
                    gear.ArmorTier = 0;
                    gear.WeaponTier = 0;
                    var gearContainer = GetContainer(gear);
                    if (gearContainer != null && gearContainer.ItemIds != null) {
                        ArmorType? armorWeared = null; 
                        WeaponType? weaponWeared = null;
                        // When the gear holds several weapons or armors, the last one in list
                        // order decides the asset, the tier and the worn type, while the stat
                        // changes of every item add up.
                        foreach (var itemId in gearContainer.ItemIds) {
                            var item = FindItem(itemId);
                            if (item != null) {
                                var itemDef = FindItemDefinition(item.DefinitionId);
                                if (itemDef != null) {
                                    if (itemDef.IsEquipmentWeapon) {
                                        weaponWeared = itemDef.EquipmentWeapon;
                                        log.DebugFormat("equip weapon {0} asset {1}",
                                            weaponWeared, itemDef.EquipmentWeaponAsset);
                                        cha.EquipmentWeaponAsset = itemDef.EquipmentWeaponAsset;
                                        gear.WeaponTier = itemDef.Tier;
                                    }
                                    if (itemDef.IsEquipmentArmor) {
                                        armorWeared = itemDef.EquipmentArmor;
                                        log.DebugFormat("equip armor {0} asset {1}",
                                            armorWeared, itemDef.EquipmentArmorAsset);
                                        cha.EquipmentArmorAsset = itemDef.EquipmentArmorAsset;
                                        gear.ArmorTier = itemDef.Tier;
                                    }                                    
                                    cha.EquipmentChangeHealthMax
                                            += itemDef.StatsHpChange;
                                    cha.EquipmentChangeEnergyMax
                                            += itemDef.StatsEnergyChange;
                                    cha.EquipmentChangeRunSpeedRel
                                            += itemDef.StatsSpeedChange;
                                    cha.EquipmentChangeDetermination
                                            += itemDef.StatsDeterminationChange;
                                    cha.EquipmentChangeCastSpeed
                                            += itemDef.StatsChangeCastSpeed;
                                    cha.EquipmentChangeRefreshSpeed
                                            += itemDef.StatsChangeRefreshSpeed;
                                    cha.EquipmentChangeMentalResistance
                                            += itemDef.StatsChangePhysicalResistance; // inverse on purpose it is the same in long term
                                    cha.EquipmentChangePhysicalResistance
                                            += itemDef.StatsChangeMentalResistance;   // inverse on purpose it is the same in long term
                                    // item instance stats
                                    cha.EquipmentChangeHealthMax
                                            += item.StatsHpChange;
                                    cha.EquipmentChangeEnergyMax
                                            += item.StatsEnergyChange;
                                    cha.EquipmentChangeRunSpeedRel
                                            += item.StatsSpeedChange;
                                    cha.EquipmentChangeDetermination
                                            += item.StatsDeterminationChange;
                                    cha.EquipmentChangeCastSpeed
                                            += item.StatsChangeCastSpeed;
                                    cha.EquipmentChangeRefreshSpeed
                                            += item.StatsChangeRefreshSpeed;
                                    cha.EquipmentChangeMentalResistance
                                            += item.StatsChangeMentalResistance;
                                    cha.EquipmentChangePhysicalResistance
                                            += item.StatsChangePhysicalResistance;
                                    // Any gear item with a known definition marks the body as
                                    // changed, so an entity with such gear items always sends the
                                    // notice.
                                    body_changed = true;
                                } else {
                                    log.ErrorFormat("missing definition {1} missing for item id {0}", itemId, item.DefinitionId);
                                }
                            } else {
                                log.ErrorFormat("missing item id {0} for entity {1}", itemId, entity);
                            }
                        }
                        // With no weapon worn but a weapon type set on the character, the
                        // blackboard's empty-slot stats for that type are added instead; armor is
                        // handled the same way below. A missing table or entry adds nothing.
                        if (weaponWeared == null && cha.Weapon != null) {
                            var emptyStats = EntitySystem.BlackBoard.GetEmptyCharacterStats();
                            var statsChanges = emptyStats?.FindByWeapon(cha.Weapon.Value);
                            if (statsChanges != null) {
                                cha.EquipmentChangeHealthMax += statsChanges.HealthMax;
                                cha.EquipmentChangeEnergyMax += statsChanges.EnergyMax;
                                cha.EquipmentChangeCastSpeed += statsChanges.CastSpeed;
                                cha.EquipmentChangeRefreshSpeed += statsChanges.RefreshSpeed;
                                cha.EquipmentChangePhysicalResistance += statsChanges.PhysicalResistance;
                                cha.EquipmentChangeMentalResistance += statsChanges.MentalResistance;
                                cha.EquipmentChangeRunSpeedRel += statsChanges.RunSpeedRel;
                                cha.EquipmentChangeDetermination += statsChanges.Determination;
                                body_changed = true;
                            }
                        }
                        if (armorWeared == null && cha.Armor != null) {
                            var emptyStats = EntitySystem.BlackBoard.GetEmptyCharacterStats();
                            var statsChanges = emptyStats?.FindByArmor(cha.Armor.Value);
                            if (statsChanges != null) {
                                cha.EquipmentChangeHealthMax += statsChanges.HealthMax;
                                cha.EquipmentChangeEnergyMax += statsChanges.EnergyMax;
                                cha.EquipmentChangeCastSpeed += statsChanges.CastSpeed;
                                cha.EquipmentChangeRefreshSpeed += statsChanges.RefreshSpeed;
                                cha.EquipmentChangePhysicalResistance += statsChanges.PhysicalResistance;
                                cha.EquipmentChangeMentalResistance += statsChanges.MentalResistance;
                                cha.EquipmentChangeRunSpeedRel += statsChanges.RunSpeedRel;
                                cha.EquipmentChangeDetermination += statsChanges.Determination;
                                body_changed = true;
                            }
                        }
                        // A mismatch only counts when something is worn, so an empty slot never
                        // changes the character's type.
                        var equipmentWeaponDifferentToWear = weaponWeared != null &&
                            cha.Weapon != weaponWeared;
                        var equipmentArmorDifferentToWear = armorWeared != null &&
                            cha.Armor != armorWeared;
                        // Only when balancing allows wrong types does wearing another type switch
                        // the character's weapon or armor and rebuild the base skill belt for the
                        // new combination.
                        if (balancing.AllowEquipmentOfWrongArmorOrWeaponType &&
                                (equipmentWeaponDifferentToWear || 
                                    equipmentArmorDifferentToWear)) {
                            // item effects / health / energy may be wrong
                            if (equipmentWeaponDifferentToWear) {
                                cha.Weapon = weaponWeared.Value;
                            }
                            if (equipmentArmorDifferentToWear) {
                                cha.Armor = armorWeared.Value;
                            }
                            log.DebugFormat("updating skills for {0} weapon {1} and armor {2}", cha,
                                weaponWeared, armorWeared);
                            SetBaseSkillsByWeaponAndArmor(entity, cha);
                            body_changed = true;
                        }
                        // Written back before ASCharacterEffects.ApplyEffects runs, so that step
                        // starts from the values saved before the rebuild; determination is reset
                        // last.
                        cha.HealthCurrentRelative = refHealthCurrentRelative;
                        cha.EnergyCurrentRelative = refEnergyCurrentRelative;
                        // we need to mod current health energy and run speed manually
                        ASCharacterEffects.ApplyEffects(world, entity, cha);
                        ASCharacterRegs.ResetDetermination(entity);
                    }
                    // this code is a bit more complicated than it should be because of client\server code
                    // and how body changes are detected there
                    if (cha.TryToReEquipOnGetup != null && cha.TryToReEquipOnGetup.Count > 0) {
                        // Assets of items listed for re-equipping on getup are shown while those
                        // items still sit in the inventory; their stats are not added.
                        var inventoryContainer = GetContainer(linkedItemContainerComponent);
                        if (inventoryContainer != null && inventoryContainer.ItemIds != null) {
                            foreach (var itemId in inventoryContainer.ItemIds) {
                                if (cha.TryToReEquipOnGetup.Contains(itemId)) {
                                    var item = FindItem(itemId);
                                    if (item != null) {
                                        var itemDef = FindItemDefinition(item.DefinitionId);
                                        if (itemDef != null) {
                                            if (itemDef.IsEquipmentWeapon) {
                                                cha.EquipmentWeaponAsset = itemDef.EquipmentWeaponAsset;
                                            }
                                            if (itemDef.IsEquipmentArmor) {
                                                cha.EquipmentArmorAsset = itemDef.EquipmentArmorAsset;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Also fires when only an asset changed, such as through the re-equip display
                    // above.
                    if (body_changed || previousArmorAsset != cha.EquipmentArmorAsset || previousWeaponAsset != cha.EquipmentWeaponAsset) {
                        BodyChangeHelper.Notify(world.EntityWorld, entityUniqueId);
                    }
                }
            } else {
                log.WarnFormat("failed updated item effects for euid {0}, entity not found", entityUniqueId);
            }
        }

        /// <summary>
        /// Returns null for unknown ids, which EnumContainerContent and the other callers treat as
        /// a missing item.
        /// </summary>
        public Item FindItem(int id) {
            if (this.itemDatabase.ItemMap.ContainsKey(id)) {
                return itemDatabase.ItemMap[id];
            }
            return null;
        }

        /// <summary>
        /// Returns null for unknown readable ids; crafting and the cost helpers depend on this to
        /// detect invalid references.
        /// </summary>
        public ItemDefinition FindItemDefinitionByReadableId(string id) {
            if (this.itemDefinitionReadableIdMap.ContainsKey(id)) {
                return itemDefinitionReadableIdMap[id];
            }
            return null;
        }

        /// <summary>
        /// Returns null for unknown ids; only definitions loaded in LoadContent are found.
        /// </summary>
        public ItemDefinition FindItemDefinition(int id) {
            if (this.itemDefinitionMap.ContainsKey(id)) {
                return itemDefinitionMap[id];
            }
            return null;
        }

        /// <summary>
        /// Returns null for unknown or destroyed container ids.
        /// </summary>
        public ItemContainer FindItemContainer(int id) {
            if (this.itemDatabase.ItemContainerMap.ContainsKey(id)) {
                return itemDatabase.ItemContainerMap[id];
            }
            return null;
        }

        /// <summary>
        /// Runs in a fixed order: make sure the list exists, make room in equipment through
        /// PrepareAddItemIntoContainer (which may first move other items and fire their events),
        /// append the id, recompute the owner's item effects, then broadcast
        /// ITEM_CONTAINER_ADD_ITEM. No rule or weight check happens here.
        /// </summary>
        public void AddItemIntoContainer(ItemContainer container, Item item) {
            if (container.ItemIds == null) {
                // inventory has no items assigned (nothing in there yet)
                container.ItemIds = new List<int>();
            }
            PrepareAddItemIntoContainer(container, item);
            // append item in container
            container.AddItemId(item.Id);
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_ADD_ITEM, container.Id, container, item);
        }

        /// <summary>
        /// Only takes the id out; the item stays in the database, so callers that want it gone also
        /// call DestroyItem. Effects are recomputed before the removal event is broadcast.
        /// </summary>
        public void RemoveItemFromContainer(ItemContainer container, Item item) {
            container.RemoveItemId(item.Id);
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_REMOVE_ITEM, container.Id, container, item);
        }

        /// <summary>
        /// Tracks the difference between the old and new count: lowering 7 to 4 reports a destroy
        /// of 3, raising 4 to 9 a create of 5, and an equal count reports nothing. The owner's
        /// effects, weight included, are then recomputed and an update event is broadcast. A count
        /// of zero is stored as it is; the item is not removed.
        /// </summary>
        public void SetItemStacksInContainer(Item item, int stacks, ItemContainer container) {
            var before = item.Stacks;
            item.Stacks = stacks;
            this.TrackItemChange(item.DefinitionId, stacks - before);
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        /// <summary>
        /// Like the other setters that follow, changes one item field and then recomputes the
        /// owner's effects and broadcasts ITEM_CONTAINER_UPDATE_ITEM, so listeners see each change
        /// separately.
        /// </summary>
        public void SetItemParamInContainer(Item item, int param, ItemContainer container) {
            item.Param = param;
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        public void SetItemParamFloatInContainer(Item item, float paramFloat, ItemContainer container) {
            item.ParamFloat = paramFloat;
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        public void SetItemParamEntityInContainer(Item item, long entityUniqueId, ItemContainer container) {
            item.ParamEntityUniqueId = entityUniqueId;
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        public void SetItemParamFloat2InContainer(Item item, float paramFloat2, ItemContainer container) {
            item.ParamFloat2 = paramFloat2;
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        public void SetItemNameCreatorInContainer(Item item, string nameCreator, ItemContainer container) {
            item.NameCreator = nameCreator;
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        public void SetItemParamStringInContainer(Item item, string paramString, ItemContainer container)
        {
            item.ParamString = paramString;
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        public void SetItemLevelInContainer(Item item, int level, ItemContainer container)
        {
            item.Level = level;
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        /// <summary>
        /// Sends the same recompute and update event for an item that was changed elsewhere without
        /// one of the setters.
        /// </summary>
        public void NotifyItemUpdateInContainer(Item item, ItemContainer container)
        {
            _UpdateEffectsCausedByItemsOnEntity(container.EntityUniqueId);
            EventBusId.Broadcast<ItemContainer, Item>(EventBusIdEvent.ITEM_CONTAINER_UPDATE_ITEM, container.Id, container, item);
        }

        /// <summary>
        /// The copy gets a new Id from the item counter. It is not put into the item map or any
        /// container, and no creation is tracked.
        /// </summary>
        public Item CopyItemAndAssignNewId(Item item) {
            log.DebugFormat("copy item {0}", item);
            var newIt = Data.Copy(item);
            newIt.Id = itemDatabase.NextItemId;
            itemDatabase.NextItemId++;
            return newIt;
        }

        /// <summary>
        /// Splits stacksToSplit off into a new item in the same container. The original must keep
        /// at least one stack, so splitting 5 from a 5-stack returns null, as does a non-stackable
        /// definition. The tracking evens out: lowering the original reports a destroy of the split
        /// amount, and the explicit call below reports a create of the same amount.
        /// </summary>
        public Item SplitItem(Item item, ItemContainer container, int stacksToSplit) {
            if (item.Stacks <= stacksToSplit) {
                log.WarnFormat("failed to split {0} into {1}, too less stacks",
                        item, stacksToSplit);
                return null;
            }
            if (!FindItemDefinition(item.DefinitionId).IsStackable) {
                log.WarnFormat("failed to split {0} into {1}, not stackable",
                        item, stacksToSplit);
                return null;
            }
            var newitem = CopyItemAndAssignNewId(item);
            // Registered here because CopyItemAndAssignNewId leaves the copy out of the map; its
            // stacks are set before the add, so the add event already carries the split amount.
            itemDatabase.ItemMap[newitem.Id] = newitem;
            newitem.Stacks = stacksToSplit;
            this.AddItemIntoContainer(container, newitem);
            this.SetItemStacksInContainer(item, item.Stacks - stacksToSplit, container);
            this.TrackItemChange(item.DefinitionId, stacksToSplit);
            return newitem;
        }

        /// <summary>
        /// Adds all of mergeThis's stacks to intoItem, removes mergeThis from the container and
        /// destroys it, then returns intoItem. Returns null when intoItem's definition is not
        /// stackable. The stack increase tracks a create and the destroy tracks a destroy of the
        /// same amount, so the amount counter evens out.
        /// </summary>
        public Item MergeItemInto(Item mergeThis, Item intoItem, ItemContainer container) {
            if (!FindItemDefinition(intoItem.DefinitionId).IsStackable) {
                log.WarnFormat("failed to merge {0} into {1}, not stackable",
                        mergeThis, intoItem);
                return null;
            }
            this.SetItemStacksInContainer(intoItem, intoItem.Stacks + mergeThis.Stacks, container);
            this.RemoveItemFromContainer(container, mergeThis);
            this.DestroyItem(mergeThis);
            return intoItem;
        }

        /// <summary>
        /// The character argument is not consulted; only the container's rule decides.
        /// </summary>
        public bool CanCharacterOpenContainer(Artemis.Entity e, ACCharacter cha, ItemContainer container) {
            return GetRuleForItemContainer(container).CanEntityOpen(world, e, container);
        }

        /// <summary>
        /// Also requires a living character, so a null cha means no.
        /// </summary>
        public bool CanCharacterUseItems(Artemis.Entity e, ACCharacter cha, ItemContainer container) {
            return cha != null && !cha.IsDead &&
                GetRuleForItemContainer(container).CanEntityUseItems(world, e, container);
        }

        /// <summary>
        /// Builds a detached view of a container for display. The title is "???" when the owning
        /// entity is not found, otherwise the container type, with the entity's name as subtitle.
        /// Non-empty title and subtitle overrides on the container replace both. Items are copied
        /// with Data.Copy, and ids without an item are skipped.
        /// </summary>
        public ItemContainerSnapshot ContainerSnapshot(ItemContainer container, long inventoryEntityUniqueId) {
            var title = "???";
            string subtitle = null;
            string help = null;
            var containerEntity = entityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);
            if (containerEntity != null) {
                var name = containerEntity.GetComponent<ACName>();
                if (name != null) {
                    title = string.Format("{0}", container.Type);
                    subtitle = string.Format("{0}", name.Name);
                } else {
                    title = string.Format("{0}", container.Type);
                }
            }
            if (!string.IsNullOrEmpty(container.WindowTitleOverride)) {
                title = container.WindowTitleOverride;
            }
            if (!string.IsNullOrEmpty(container.WindowSubtitleOverride)) {
                subtitle = container.WindowSubtitleOverride;
            }
            help = container.Help;
            // EntityId is the entity's Id, not its unique id, and 0 when the owner was not found.
            var model = new ItemContainerSnapshot() { Id = container.Id, Items = new List<Item>(),
                Type = container.Type, Title = title, Subtitle = subtitle, Help = help,
                EntityId = containerEntity?.Id ?? 0, TemplateOverride = container.TemplateOverride,
                TemplateOverrideName = container.TemplateOverrideName, DoesNotOpenInventory = container.DoesNotOpenInventory,
                AdditionalTabs = container.AdditionalTabs, MaxCapacityWeight = container.MaxCapacityWeight,
                MergeInventoryIntoThis = container.MergeInventoryIntoThis };
            if (container.ItemIds != null) {
                foreach(var itemId in container.ItemIds) {
                    var it = FindItem(itemId);
                    if (it != null) {
                        model.Items.Add(Data.Copy(it));
                    }
                }
            }
            // For containers that merge the inventory in, the viewer's inventory items are
            // appended as copies flagged IsMergedFromInventory. An inventoryEntityUniqueId of 0 or
            // less adds nothing.
            if (container.MergeInventoryIntoThis && inventoryEntityUniqueId > 0) {
                var inventoryEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(inventoryEntityUniqueId);
                var backpack = GetContainer(inventoryEntity?.GetComponent<ACItemContainer>());
                if (backpack != null && backpack.ItemIds != null) {
                    foreach(var itemId in backpack.ItemIds) {
                        var it = FindItem(itemId);
                        if (it != null) {
                            var copyOfIt = Data.Copy(it);
                            copyOfIt.IsMergedFromInventory = true;
                            model.Items.Add(copyOfIt);
                        }
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Rebuilds the skill belt from scratch. After clearing it, weapon skills and then armor
        /// skills are placed in their fitting slots with the initial skill points, orphan skills
        /// are added back through SkillPointsHelper, and a body change is broadcast.
        /// </summary>
        public void SetBaseSkillsByWeaponAndArmor(Artemis.Entity e, ACCharacter cha) {
            var skillBelt = cha.SkillBelt;
            var skillDefinitions = EntitySystem.BlackBoard.GetSkillDefinitions();
            skillBelt.Clear();
            if (cha.Weapon != null) {
                foreach(var sk in balancing.SkillsWeapon(cha.Weapon.Value)) {
                    skillBelt.TryToAddSkillWithLevelAtFittingSlot(skillDefinitions.FindById(sk),
                            balancing.SkillsInitialSkillPoints);
                }
            }
            if (cha.Armor != null) {
                foreach(var sk in balancing.SkillsArmor(cha.Armor.Value)) {
                    skillBelt.TryToAddSkillWithLevelAtFittingSlot(skillDefinitions.FindById(sk),
                            balancing.SkillsInitialSkillPoints);
                }
            }
            SkillPointsHelper.TryToAddOrphanSkills(e, cha, balancing);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
        }

        /// <summary>
        /// Resolves the component's container id once and caches the container on the component. A
        /// failed lookup leaves the cache null, so it is tried again next call. A cached container
        /// is returned even after DestroyItemContainer has removed it from the map.
        /// </summary>
        public ItemContainer GetContainer(ACItemContainer ite) {
            if (ite == null) {
                return null;
            }
            if (ite.ItemContainer == null) {
                ite.ItemContainer = FindItemContainer(ite.ItemContainerId);
            }
            return ite.ItemContainer;
        }

        /// <summary>
        /// Sums definition weight times stacks, counting a non-stackable item as one; ids that
        /// resolve to nothing add no weight. Two stacks of 5 at weight 0.5 plus one sword of weight
        /// 3 give 8.
        /// </summary>
        public float CalculateWeightOfContainerContent(ItemContainer container)
        {
            float weight = 0;

            foreach(var entry in EnumContainerContent(container)) {
                var stacks = entry.b.IsStackable ? entry.a.Stacks : 1;
                weight += stacks * entry.b.Weight;
            }

            return weight;
        }

        /// <summary>
        /// Helper method to get the owner of an item container. Currently its only
        /// about an entity, e.g. player itself, which carries a container (inventory) in it's body
        /// or about an entity that has an container interaction eg. a table or a store.
        /// The "holder" is then the entity that carries or uses the container.
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        private Entity GetHoldingEntity(ItemContainer container) {
            if (container == null) {
                return null;
            }
            return world.EntityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);
        }

        /// <summary>
        /// Same caching lookup as the ACItemContainer overload, for the gear container.
        /// </summary>
        public ItemContainer GetContainer(ACGear gea) {
            if (gea == null) {
                return null;
            }
            if (gea.ItemContainer == null) {
                gea.ItemContainer = FindItemContainer(gea.ItemContainerId);
            }
            return gea.ItemContainer;
        }

        /// <summary>
        /// Same caching lookup as the ACItemContainer overload, for the secret stash container.
        /// </summary>
        public ItemContainer GetContainer(ACSecretStashOwner sec) {
            if (sec == null) {
                return null;
            }
            if (sec.ItemContainer == null) {
                sec.ItemContainer = FindItemContainer(sec.ItemContainerId);
            }
            return sec.ItemContainer;
        }

        /// <summary>
        /// A null container counts as having no items.
        /// </summary>
        public bool HasContainerItems(ItemContainer container) {
            if (container == null) {
                return false;
            }
            return !container.IsEmpty;
        }

        /// <summary>
        /// Moves every gear item that the gear container's rule no longer accepts into the linked
        /// container, or into the entity's inventory when no link resolves. The snapshot keeps the
        /// loop stable while MoveItem edits the gear list. Any exception is caught and only its
        /// message is logged, so a failure can leave some items moved and others not.
        /// </summary>
        public void DeEquipInvalid(Artemis.Entity e, ACCharacter cha) {
            try {
                var gear = e.GetComponent<ACGear>();
                if (gear == null) {
                    return;
                }
                var gearContainer = GetContainer(gear);
                if (gearContainer != null) {
                    var backpack = FindItemContainer(gearContainer.LinkedItemContainerId) ?? GetContainer(e.GetComponent<ACItemContainer>());
                    if (backpack != null) {
                        var itemsToDeEquip = EnumContainerContent(gearContainer).ToList();
                        foreach(var it in itemsToDeEquip) {
                            if (!CanContainerHoldItem(it.a, gearContainer)) {
                                MoveItem(e, it.a, gearContainer, backpack, null);
                            }
                        }
                    } else if (log.IsWarnEnabled) {
                        log.WarnFormat("Failed to deequiping invalid item because there is no linked container in entity {0}", e);
                    }
                } else if (log.IsWarnEnabled) {
                    log.WarnFormat("Failed to deequiping invalid item because there is no item container in entity {0}'s gear", e);
                }
            } catch(Exception ex) {
                if (log.IsErrorEnabled) {
                    log.ErrorFormat("Deequip invalid failed: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Chance of dropping an equipped item of the given tier on knockout: the tier modifier
        /// times the tier, minus the death modifier divided by the day's knockout count, clamped to
        /// 0..1. With modifiers 0.2 and 0.3, tier 3 and 2 knockouts it is 0.6 - 0.15 = 0.45; more
        /// knockouts shrink the subtracted part and raise the chance. A count of zero or less gives
        /// 0 without dividing.
        /// </summary>
        public static float DeequipProbability(Balancing balancing, int tier,
                int dailyKoCounter) {
            if (dailyKoCounter <= 0) {
                return 0f;
            }
            return
                Mathf.Min(1f,
                    Mathf.Max(0f,
                        (balancing.EquipDropTierMod * tier
                        - balancing.EquipDropDeathMod / dailyKoCounter)));
        }

        /// <summary>
        /// On knockout, rolls for each equipped item and moves the ones that drop into the linked
        /// container or the inventory, recording their ids in TryToReEquipOnGetup for ReEquipAll.
        /// The list is replaced on every call, so an earlier list is lost.
        /// gear.DoNotDropEquipmentOnKo skips everything, while ignoreDeequipProbability drops every
        /// item without rolling.
        /// </summary>
        public void DeEquipAll(Artemis.Entity e, ACCharacter cha, bool ignoreDeequipProbability = false) {
            try {
                var gear = e.GetComponent<ACGear>();
                var gearContainer = GetContainer(gear);
                if (gearContainer == null) {
                    return;
                }
                if (gear.DoNotDropEquipmentOnKo) {
                    return;
                }
                var backpack = FindItemContainer(gearContainer.LinkedItemContainerId) ?? GetContainer(e.GetComponent<ACItemContainer>());
                cha.TryToReEquipOnGetup = new List<int>();
                var itemsToDeEquip = EnumContainerContent(gearContainer).ToList();
                foreach(var it in itemsToDeEquip) {
                    var prob = DeequipProbability(balancing, it.b.Tier, cha.DailyKoCounter);
                    // NextDouble returns a value below 1, so a probability of 1 always drops and 0
                    // never does; at 0.45 about 45% of rolls drop the item.
                    if (ignoreDeequipProbability || prob > 0f && random.NextDouble() <= prob) {
                        cha.TryToReEquipOnGetup.Add(it.a.Id);
                        MoveItem(e, it.a, gearContainer, backpack, null);
                    } else {
                        log.DebugFormat("skip dropping equipment {0} {1} with prob {2:0.}% at {3}", it.a, it.b, prob * 100f, e);
                    }
                }
            } catch(Exception ex) {
                if (log.IsErrorEnabled) {
                    log.ErrorFormat("Deequip all failed: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Moves back each recorded item that is still in the inventory and skips items that left
        /// it meanwhile. The list is set to null afterwards even when the containers were not
        /// found, so a failed re-equip is not tried again.
        /// </summary>
        public void ReEquipAll(Artemis.Entity e, ACCharacter cha) {
            if (cha.TryToReEquipOnGetup != null && cha.TryToReEquipOnGetup.Count > 0) {
                var gear = e.GetComponent<ACGear>();
                var gearContainer = GetContainer(gear);
                var itemContainer = e.GetComponent<ACItemContainer>();
                var backpack = GetContainer(itemContainer);
                if (backpack != null && gearContainer != null && backpack.ItemIds != null) {
                    foreach(var itId in cha.TryToReEquipOnGetup) {
                        if (backpack.ItemIds.Contains(itId)) {
                            var it = FindItem(itId);
                            MoveItem(e, it, backpack, gearContainer, null);
                        }
                    }
                } else if (log.IsWarnEnabled) {
                    log.WarnFormat("Reequip failed because something was null, backpack {0} equipment {1}", backpack, gearContainer);
                }
                cha.TryToReEquipOnGetup = null;
            }
        }

        /// <summary>
        /// Three checks in order: a living character allowed by the container rule, the owner
        /// script's command check, then that the item really sits in this container.
        /// </summary>
        public bool CanCharacterUseItemCommand(Artemis.Entity e, ACCharacter cha,
                ItemContainer container, Item item,
                string contextCommand, string contextCommandParameter) {
            if (!this.CanCharacterUseItems(e, cha, container)) {
                return false;
            }
            if (!this.CheckCanUseItemCommands(container, e, item, contextCommand,
                        contextCommandParameter)) {
                return false;
            }
            if (!IsItemInContainer(item, container)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Linear scan of the id list; null arguments or a missing list mean not contained.
        /// </summary>
        private bool IsItemInContainer(Item item, ItemContainer container) {
            if (container == null || item == null || container.ItemIds == null) {
                return false;
            }
            for(var i = 0; i < container.ItemIds.Count; i++) {
                if (item.Id == container.ItemIds[i]) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs a context command only if the character may use it and the item's definition lists
        /// the command. A refusal is logged as a warning and no exception is thrown.
        /// </summary>
        public void TryToExecuteItemContextCommand(Artemis.Entity actingEntity,
                ACCharacter cha,
                Item item, ItemContainer container,
                string contextCommand,
                string contextCommandParameter) {
            if (this.CanCharacterUseItemCommand(actingEntity, cha, container,
                        item, contextCommand, contextCommandParameter)) {
                var def = FindItemDefinition(item.DefinitionId);
                // The command must be listed in ContextMenuCommands; the script name itself is
                // taken from OnContextMenuCommands in the next step.
                if (def.ContextMenuCommands != null &&
                        def.ContextMenuCommands.Contains(contextCommand)) {
                    this.ExecuteItemContextCommand(actingEntity, cha, item,
                        container, contextCommand, def, contextCommandParameter);
                } else {
                    if (log.IsWarnEnabled) {
                        log.WarnFormat("Item {0} of type {1} does not have a command {2}",
                                item, def, contextCommand);
                    }
                }
            } else {
                if (log.IsWarnEnabled) {
                    log.WarnFormat("Execute item command in container {0} not allowed by character {1}", container, cha);
                }
            }
        }

        /// <summary>
        /// Maps the command to a script name through the definition's OnContextMenuCommands and
        /// passes it to the world's item system with the acting entity and the container's owner.
        /// If either entity is being deleted, the call is skipped with a warning. The owner is null
        /// when no entity has the container's owner id.
        /// </summary>
        private void ExecuteItemContextCommand(Artemis.Entity actingEntity,
                ACCharacter cha,
                Item item, ItemContainer container,
                string contextCommand, ItemDefinition def, 
                string contextCommandParameter) {
            var scriptName = def.OnContextMenuCommands[contextCommand];
            var scriptEntity = entityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);
            var actingEntityDying = actingEntity.DeletingState;
            var scriptEntityDying = scriptEntity != null && scriptEntity.DeletingState;
            if (actingEntityDying || scriptEntityDying) {
                if (log.IsWarnEnabled) {
                    log.WarnFormat("Failed calling item method {0} because someone got deleted: actor {1} holder {2}",
                            contextCommand, actingEntityDying, scriptEntityDying);
                }
            } else {
                world.ItemSystem.TryToExecuteItemFunction(scriptName, actingEntity,
                         scriptEntity, container, item, def, contextCommandParameter);
            }
        }

        /// <summary>
        /// A missing inventory gives false, so an entity without one is not reported as empty.
        /// </summary>
        public bool IsContainerEmtpy(Artemis.Entity entity) {
            var container = GetContainer(entity.GetComponent<ACItemContainer>());
            return container != null && container.IsEmpty;
        }

        /// <summary>
        /// True only when the inventory exists, has the given type and lists at least one id; the
        /// ids are not resolved, so unresolvable ones still count.
        /// </summary>
        public bool HasItemsInContainerOfType(ItemContainerType itemContainerType, Artemis.Entity entity) {
            var container = GetContainer(entity.GetComponent<ACItemContainer>());
            return container != null && container.Type == itemContainerType && container.ItemIds != null && container.ItemIds.Count > 0;
        }

        /// <summary>
        /// Matches by definition reference, summing stacks for stackable definitions and counting
        /// items otherwise; a request for 0 or fewer stacks is always met. Stacks of 3 and 4
        /// satisfy a request for 7 but not for 8.
        /// </summary>
        public bool HasContainerItemsOfType(ItemContainer container, ItemDefinition def, int stacks) {
            var has = 0;
            foreach(var itemContent in this.EnumContainerContent(container)) {
                if (itemContent.b == def) {
                    if (def.IsStackable) {
                        has += itemContent.a.Stacks;
                    } else {
                        has++;
                    }
                }
            }
            return has >= stacks;
        }

        /// <summary>
        /// Receives the item, its definition and its effective stack count, which is 1 for
        /// non-stackable items.
        /// </summary>
        public delegate bool ItemConditionCallback(Item item, ItemDefinition def, int stacks);

        /// <summary>
        /// Consumes up to the requested number of matching stacks in list order and returns how
        /// many were removed, which is less than requested when too few match; nothing is undone in
        /// that case. Whole items are removed and destroyed and the last one may only be reduced:
        /// asking for 5 from matching stacks of 3 and 4 destroys the 3-stack, leaves the other at 2
        /// and returns 5. The content is snapshotted because removals edit the list.
        /// </summary>
        public int RemoveAndDeleteItemsOfConditionFromContainer(ItemContainer container, int stacks, ItemConditionCallback condition) {
            var removed = 0;
            var itemContents = this.EnumContainerContent(container).ToList();
            foreach(var itemContent in itemContents) {
                var deltaStacks = stacks - removed;
                if (deltaStacks <= 0) {
                    break;
                }
                var itemStacks = itemContent.b.IsStackable ? itemContent.a.Stacks : 1;
                if (condition(itemContent.a, itemContent.b, itemStacks)) {
                    // deltaStacks is the amount still missing; a stackable item holding more than
                    // that is reduced rather than removed.
                    if (deltaStacks < itemStacks) {
                        if (itemContent.b.IsStackable) {
                            this.SetItemStacksInContainer(itemContent.a,
                                    itemStacks - deltaStacks, container);
                        } else {
                            this.RemoveItemFromContainer(container, itemContent.a);
                            this.DestroyItem(itemContent.a);
                        }
                        removed += deltaStacks;
                    } else {
                        removed += itemStacks;
                        this.RemoveItemFromContainer(container, itemContent.a);
                        this.DestroyItem(itemContent.a);
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// Remove and deletes amount stacks of the given items from container,
        /// stacking the item multiple times if needed. This method does nothing
        /// if there are not enough items in the container. It deletes the items but
        /// still notifies the item database. If the item is no longer needed then
        /// better use RemoveItemFromContainer, e.g. for recipes.
        /// This effectively consumes the items (and fails if there are not enough of this type).
        /// </summary>
        /// <returns>removed stack count</returns>
        /// <param name="container"></param>
        /// <param name="def"></param>
        /// <param name="stacks"></param>
        public int RemoveAndDeleteItemsOfTypeFromContainer(ItemContainer container, ItemDefinition def, int stacks) {
            // Matches by definition id, so the partial removal of the condition overload applies
            // here too and the return value tells how much was actually taken.
            return RemoveAndDeleteItemsOfConditionFromContainer(container,
                    stacks, (item, itDef, itStacks) => def.Id == itDef.Id);
        }

        /// <summary>
        /// Counts all stacks of items that are of the specified type.
        /// </summary>
        /// <returns>stack count</returns>
        /// <param name="container"></param>
        /// <param name="itemDef"></param>
        public int CountStacks(ItemContainer container, ItemDefinition itemDef) {
            // Matches by definition id, whereas HasContainerItemsOfType compares definition
            // references.
            var stacks = 0;
            foreach (var entry in EnumContainerContent(container)) {
                if (entry.b.Id == itemDef.Id) {
                    stacks += entry.b.IsStackable ? entry.a.Stacks : 1;
                }
            }
            return stacks;
        }

        /// <summary>
        /// Merges item into the container with the action of the item and thus allows callbacks to react on it.
        /// This is required for job items that need to tell the client the job has started or ended and what it does be assigned to and who's doing it.
        /// </summary>
        /// <param name="toContainer"></param>
        /// <param name="item"></param>
        public void MergeItemIntoContainer(ItemContainer toContainer, Item item) {
            // The item is first added on its own, so the add event and effects see it. For
            // stackable definitions it is then merged into the first other item of the same
            // definition, which removes and destroys the added item and grows the existing one.
            // The loop ends at the first merge because merging edits the list the lazy enumeration
            // reads; a non-stackable item just stays added.
            var itemDef = FindItemDefinition(item.DefinitionId);
            AddItemIntoContainer(toContainer, item);
            if (itemDef.IsStackable) {
                foreach(var itemContent in this.EnumContainerContent(toContainer)) {
                    if (itemContent.b.Id == itemDef.Id && itemContent.a.Id != item.Id) {
                        this.MergeItemInto(item, itemContent.a, toContainer);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Move all items from the given container to the current container.
        /// This method makes no attempt on testing the stack weights beforehand.
        /// </summary>
        /// <remarks>
        /// This method checks if items can be moved to avoid moving wrong items.
        /// </remarks>
        public void MoveAllItems(ItemContainer holdingContainer, ItemContainer destinationContainer) {
            // Each move passes no mover and goes through MoveItem, which checks containment and
            // stacking but no container rules or weight. The ToList snapshot is needed because
            // every move removes an id from the holding container.
            foreach (var contentEntry in this.EnumContainerContent(holdingContainer).ToList()) {
                this.MoveItem(null, contentEntry.a, holdingContainer, destinationContainer, null);
            }
        }

        /// <summary>
        /// Move all items from the given container to the current container.
        /// This method makes no attempt on testing the stack weights beforehand.
        /// </summary>
        /// <remarks>
        /// This method checks if items can be moved to avoid moving wrong items.
        /// </remarks>
        public void MoveAllItemsWhere(ItemContainer holdingContainer, ItemContainer destinationContainer, Func<Item,ItemDefinition,bool> where) {
            // Same as MoveAllItems, but only for items the predicate accepts, given the item and
            // its definition.
            foreach (var contentEntry in this.EnumContainerContent(holdingContainer).ToList()) {
                if (where(contentEntry.a, contentEntry.b)) {
                    this.MoveItem(null, contentEntry.a, holdingContainer, destinationContainer, null);
                }
            }
        }

        /// <summary>
        /// Move all items from the given container to the current container.
        /// This method makes an attempt on testing the stack weights beforehand.
        /// </summary>
        /// <remarks>
        /// This method checks if items can be moved to avoid moving wrong items.
        /// </remarks>
        public void MoveAllItemsIfPossible(ItemContainer holdingContainer, ItemContainer destinationContainer) {
            // The weight check is repeated for each item against the destination's current
            // content, so items stop fitting once it fills up, while a later, lighter item may
            // still go in.
            foreach (var contentEntry in this.EnumContainerContent(holdingContainer).ToList()) {
                if (!this.IsOverweighted(destinationContainer, contentEntry.a, null)) {
                    this.MoveItem(null, contentEntry.a, holdingContainer, destinationContainer, null);
                }
            }
        }

        /// <summary>
        /// Direct lookup in the blackboard's recipe table.
        /// </summary>
        public ItemRecipe FindItemRecipeById(int recipeId) {
            return EntitySystem.BlackBoard.GetItemRecipes().FindById(recipeId);
        }

        /// <summary>
        /// Takes an 'item' and merges it with a 'recipe'.
        /// This is for providing the ability to merge items in the items window.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="cha"> The character we are talking about.</param>
        /// <param name="itemContainer"></param>
        /// <param name="blueprintItemDefinitionId"> The id of the ItemDefinition we want to mix with the blueprint. </param>
        /// <param name="recipeConfigurationRelValMap"> A additinial recipe configuration. </param>
        /// <param name="itemName"> Item name give by the player .</param>
        /// <param name="targetContainer"> The ItemContainer that receives the crafted item.</param>
        /// <exception cref="GameRuleException"></exception>
        public void TryToCraftItemWithRecipe(Artemis.Entity e, ACCharacter cha,
                ItemContainer itemContainer, int blueprintItemDefinitionId,
                Dictionary<string, float> recipeConfigurationRelValMap, string itemName,
                ItemContainer targetContainer) {
            // All validation runs before anything is consumed: container access, the blueprint
            // definition and its presence, a valid provided definition, the linked recipe and the
            // balance check. Any failure throws GameRuleException.
            if (!this.CanCharacterOpenContainer(e, cha, itemContainer)) {
                throw new GameRuleException("Can't open container.");
            }
            var blueprintItemDef = this.FindItemDefinition(blueprintItemDefinitionId);
            if (blueprintItemDef == null) {
                throw new GameRuleException("Blueprint id not found.");
            }
            if (!this.HasContainerItemsOfType(itemContainer, blueprintItemDef, 1)) {
                throw new GameRuleException("Blueprint id not found in this container.");
            }
            var providedItemDef = this.FindItemDefinitionByReadableId(blueprintItemDef.Provides);
            if (providedItemDef == null) {
                throw new GameRuleException("Blueprint does not provide a valid item.");
            }
            var recipe = this.FindItemRecipeById(blueprintItemDef.LinkedRecipeId);
            if (recipe == null) {
                throw new GameRuleException("Blueprint has no connected recipe or the recipe id is wrong.");
            }

            // The recipe's balance value is scaled by the tolerance factor and rounded; anything
            // other than 0 rejects the configuration. With a factor of 1, 0.3 rounds to 0 and
            // passes, while 0.7 rounds to 1 and fails.
            if (Mathf.RoundToInt(recipe.CalculateBalancing(recipeConfigurationRelValMap).a
                        * balancing.RecipeCraftingBalancingToleranceFactor) != 0) {
                throw new GameRuleException("Item is not balanced.");
            }

            // Costs are keyed by definition id, and the blueprint's own costs are added to the
            // recipe's. The blueprint item has to be present but is consumed only when its own id
            // appears among these costs.
            var costsDefId = recipe.CalculateCosts(recipeConfigurationRelValMap);
            foreach (var pair in blueprintItemDef.Costs) {
                // the blueprint's own costs are added to the recipe costs
                var costId = FindItemDefinitionByReadableId(pair.Key).Id;
                costsDefId.Increment(costId, pair.Value);
            }

            // Merged containers pay from the inventory first and then from the container, so the
            // costs are converted to readable ids for the shared helpers.
            if (itemContainer.MergeInventoryIntoThis) { // container moves into inventory
                var costsReadableIdQty = new Dictionary<string, int>();
                foreach ( var kv in costsDefId) {
                    // The costs are keyed by definition id, so each one is translated back to its
                    // readable id through the id map.
                    costsReadableIdQty[itemDefinitionMap[kv.Key].ReadableId] = kv.Value;
                }
                if (!HasInventoryOrContainerCosts(e, itemContainer, costsReadableIdQty)) {
                    throw new GameRuleException("Not enough resources in container or inventory.");
                }
                this.RemoveCostsInventoryOrContainer(e, itemContainer, costsReadableIdQty);
            } else {
                // Every cost is checked before any is removed, so a shortfall throws with nothing
                // consumed; zero or negative amounts are skipped.
                foreach(var defIdQty in costsDefId) {
                    if (defIdQty.Value > 0 && !this.HasContainerItemsOfType(itemContainer,
                            this.FindItemDefinition(defIdQty.Key), defIdQty.Value)) {
                        throw new GameRuleException("Not enough resources.");
                    }
                }
                foreach(var defIdQty in costsDefId) {
                    if (defIdQty.Value > 0) {
                        this.RemoveAndDeleteItemsOfTypeFromContainer(itemContainer,
                                this.FindItemDefinition(defIdQty.Key), defIdQty.Value);
                    }
                }
            }
            // The crafted item is created with one stack and takes its stats from the recipe
            // values computed for this configuration.
            var craftedItem = this.CreateItem(providedItemDef, 1);
            var valueMap = recipe.CalculateValues(recipeConfigurationRelValMap);
            craftedItem.StatsChangeCastSpeed = valueMap.Get("cast_speed");
            craftedItem.StatsChangeRefreshSpeed = valueMap.Get("refresh_speed");
            craftedItem.StatsHpChange = valueMap.Get("health_max");
            craftedItem.StatsEnergyChange = valueMap.Get("energy_max");
            craftedItem.StatsDeterminationChange = valueMap.Get("determination");
            craftedItem.StatsSpeedChange = valueMap.Get("run_speed");
            craftedItem.StatsChangePhysicalResistance = valueMap.Get("physical_resistance");
            craftedItem.StatsChangeMentalResistance = valueMap.Get("mental_resistance");
            // A blank or whitespace-only name leaves NameItem unset.
            if (!string.IsNullOrEmpty(itemName) && itemName.Trim().Length > 0) {
                craftedItem.NameItem = itemName;
            }
            craftedItem.CreatorUniqueEntityId = e.UniqueId;
            craftedItem.NameCreator = NameHelper.GetName(world, e.UniqueId, "???");
            craftedItem.CraftedWithRecipeId = blueprintItemDef.LinkedRecipeId;
            // Goes into targetContainer, which may differ from the container the costs were taken
            // from.
            this.AddItemIntoContainer(targetContainer, craftedItem);
            ASOpportunity.NotifySolved(e, recipe.OpportunitySolved);
            ChallengeCounterHelper.IncCraftItem(blueprintItemDef, 1, e);
        }

        /// <summary>
        /// Takes an Item-ID and a Skill-ID and combines those together.
        /// This will allow the given Character to use the ability.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="cha"></param>
        /// <param name="itemContainer"></param>
        /// <param name="patternItemDefinitionId">The Item-ID given by the player.</param>
        /// <exception cref="GameRuleException"></exception>
        public void TryToLearnSkillFromPatternItem(Artemis.Entity e, ACCharacter cha,
                ItemContainer itemContainer, int patternItemDefinitionId) {
            // Checks access, a trainer container, the pattern definition and its presence
            // (counting the inventory for merged containers), then the skill it provides, which
            // must not be hidden, the belt capacity and that the skill is not yet known. The
            // pattern is consumed only after all checks pass.
            if (!this.CanCharacterOpenContainer(e, cha, itemContainer)) {
                throw new GameRuleException("Can't open container.");
            }
            if (itemContainer.Type != ItemContainerType.TRAINER) {
                throw new GameRuleException("You need a dojo to learn abilities.");
            }
            var patternItemDef = this.FindItemDefinition(patternItemDefinitionId);
            if (patternItemDef == null) {
                throw new GameRuleException("Pattern id not found.");
            }
            if (itemContainer.MergeInventoryIntoThis) {
                var patternCosts = new Dictionary<string, int>() { {
                        patternItemDef.ReadableId, 1
                    }
                };
                if (!HasInventoryOrContainerCosts(e, itemContainer, patternCosts)) {
                    throw new GameRuleException("Pattern id not found in this container or inventory.");
                }
            } else {
                if (!this.HasContainerItemsOfType(itemContainer, patternItemDef, 1)) {
                    throw new GameRuleException("Pattern id not found in this container.");
                }
            }
            var skillToLearn = EntitySystem.BlackBoard.GetSkillDefinitions().FindByReadableId(patternItemDef.Provides);
            if (skillToLearn == null) {
                throw new GameRuleException("Pattern does not provide a valid item.");
            }
            if (skillToLearn.IsHidden) {
                throw new GameRuleException("You can't learn a hidden ability.");
            }
            var skillBelt = cha.SkillBelt;
            if (skillBelt == null) {
                throw new GameRuleException("You can't learn abilities without a ability bar.");
            }
            // Capacity is checked before the already-known test, so a full belt reports the
            // capacity message even for a known skill.
            if (skillBelt.NumberOfKnownSkills >= skillBelt.MaxNumberOfKnownSkills) {
                throw new GameRuleException("You can't learn more ability patterns right now.");
            }
            if (skillBelt.GetKnownSkillLevel(skillToLearn.Id) != null) {
                throw new GameRuleException("You already know that ability.");
            }
            if (itemContainer.MergeInventoryIntoThis) {
                var patternCosts = new Dictionary<string, int>() { {
                        patternItemDef.ReadableId, 1
                    }
                };
                this.RemoveCostsInventoryOrContainer(e, itemContainer,
                    patternCosts);
            } else {
                this.RemoveAndDeleteItemsOfTypeFromContainer(itemContainer, patternItemDef, 1);
            }
            // A newly learned skill starts at level 0.
            skillBelt.SetKnownSkillLevel(skillToLearn.Id, 0);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
            ASOpportunity.NotifySolved(e, balancing.OpportunityTriggerLearnSkill);
            ChallengeCounterHelper.Inc(e, "learn_abilities", 1);
        }

        /// <summary>
        /// A skill missing from the definition table does not prevent forgetting; only a found
        /// definition marked impossible to forget does. Invalid skills are cleared before the
        /// removal and orphan skills are added back after it.
        /// </summary>
        public void TryToForgetSkill(Artemis.Entity e, ACCharacter cha,
                ItemContainer itemContainer, int skillDefinitionId) {
            if (!this.CanCharacterOpenContainer(e, cha, itemContainer)) {
                throw new GameRuleException("Can't open container.");
            }
            if (itemContainer.Type != ItemContainerType.TRAINER) {
                throw new GameRuleException("You need a dojo to forget abilities.");
            }
            var skillBelt = cha.SkillBelt;
            if (skillBelt == null) {
                throw new GameRuleException("You can't learn abilities without a ability bar.");
            }
            if (skillBelt.GetKnownSkillLevel(skillDefinitionId) == null) {
                throw new GameRuleException("You don't know that ability.");
            }
            var skillToForget = EntitySystem.BlackBoard.GetSkillDefinitions().FindById(skillDefinitionId);
            if (skillToForget != null && skillToForget.IsImpossibleToForget) {
                throw new GameRuleException("You can not forget this skill.");
            }
            SkillPointsHelper.ClearInvalidSkillsFromSkillBelt(e, cha);
            skillBelt.RemoveKnownSkill(skillDefinitionId);
            SkillPointsHelper.TryToAddOrphanSkills(e, cha, balancing);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
        }

        /// <summary>
        /// Validates the setup against the trainer level derived from the trainer container's
        /// content, charges its pigment costs and then applies it. cha.Armor and cha.Weapon must
        /// both be set, because their values are read to compute the costs.
        /// </summary>
        public void TryToSetSkillSetup(Artemis.Entity e, ACCharacter cha,
                ItemContainer itemContainer,
                SkillBarSetup skillBarSetup) {
            if (!this.CanCharacterOpenContainer(e, cha, itemContainer)) {
                throw new GameRuleException("Can't open container.");
            }
            if (itemContainer.Type != ItemContainerType.TRAINER) {
                throw new GameRuleException("You need a dojo to learn abilities.");
            }
            var skillBelt = cha.SkillBelt;
            if (skillBelt == null) {
                throw new GameRuleException("You can't learn abilities without a ability bar.");
            }
            var skillDefinitions = EntitySystem.BlackBoard.GetSkillDefinitions();
            var trainerLevel =
                SkillPointsHelper.GetTrainerLevelFromTrainer(this.EnumContainerContent(itemContainer));
            string error = null;
            if (!skillBarSetup.IsValid(out error, trainerLevel,
                    skillBelt, skillDefinitions)) {
                throw new GameRuleException(error);
            }
            var resourceCost = skillBarSetup.CalculateCosts(cha.Armor.Value,
                cha.Weapon.Value,
                skillBelt, skillDefinitions, EntitySystem.BlackBoard.GetWeaponArmorThings());
            // As in crafting, the path for non-merged containers checks every cost before removing
            // any.
            if (itemContainer.MergeInventoryIntoThis) {
                if (!HasInventoryOrContainerCosts(e, itemContainer, resourceCost)) {
                    throw new GameRuleException("You need more pigments to change your ability loadout.");
                }
                this.RemoveCostsInventoryOrContainer(e, itemContainer, resourceCost);
            } else {
                foreach(var readableIdQty in resourceCost) {
                    if (readableIdQty.Value > 0 && !this.HasContainerItemsOfType(itemContainer,
                            this.FindItemDefinitionByReadableId(readableIdQty.Key), readableIdQty.Value)) {
                        throw new GameRuleException("You need more pigments to change your ability loadout.");
                    }
                }
                foreach(var readableIdQty in resourceCost) {
                    if (readableIdQty.Value > 0) {
                        this.RemoveAndDeleteItemsOfTypeFromContainer(itemContainer,
                                this.FindItemDefinitionByReadableId(readableIdQty.Key), readableIdQty.Value);
                    }
                }
            }
            // Running casts, channelings and effect links are ended before the skill levels are
            // rewritten.
            var skillSystem = entityWorld.SystemManager.GetSystem<ASCharacterCast>();
            skillSystem.InterruptCast(e, cha, world, true);
            skillSystem.StopAllChannelings(e, cha);
            entityWorld.SystemManager.GetSystem<Engine.Logic.Systems.Logic.ASEffectLink>().BreakAllLinksFrom(e);
            for(var slot = 0; slot < skillBarSetup.SlotCount; slot++) {
                var skillIdSP = skillBarSetup.GetSlotSkillIdSkillPoints(slot);
                skillBelt.SetKnownSkillLevel(skillIdSP.a, skillIdSP.b);
            }
            // Reads balancing again from the blackboard into a local that shadows the field for
            // the rest of the method.
            var balancing = EntitySystem.BlackBoard.GetBalancing();
            SkillPointsHelper.SetSkillBarFromSetup(e, cha, skillBarSetup, this, balancing);
            ASOpportunity.NotifySolved(e, balancing.OpportunityTriggerUpgradeSkill);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
        }

        /// <summary>
        /// Upper bound of stacks that fit by weight. It is the whole item for moves inside one
        /// container, for destinations without a limit and for weightless items; otherwise it is
        /// the free capacity divided by the unit weight, rounded down. With capacity 20, content 14
        /// and unit weight 4 the result is the smaller of the stack count and 1. An already
        /// overfull destination gives a negative number, and no tolerance is applied.
        /// </summary>
        public int CalculateMaxStacksOfItemThatCouldFitIn(ItemContainer srcContainer,
                ItemContainer dstContainer, Item item) {
            if (srcContainer == null || dstContainer == null) {
                return 0;
            }
            var def = FindItemDefinition(item.DefinitionId);
            var maxStacks = def.IsStackable ? item.Stacks : 1;
            if (srcContainer == dstContainer) {
                return maxStacks;
            }
            if (dstContainer.MaxCapacityWeight <= 0f) {
                return maxStacks;
            }
            if (def.Weight <= 0) {
                return maxStacks;
            }
            var weight = this.CalculateWeightOfContainerContent(dstContainer);
            var maxStacksBasedWeight = Mathf.FloorToInt((dstContainer.MaxCapacityWeight - weight) / def.Weight);
            return Mathf.Min(maxStacks, maxStacksBasedWeight);
        }

        /// <summary>
        /// Candidates are collected first because removal edits the list being enumerated; removed
        /// items are not destroyed.
        /// </summary>
        public void RemoveItemFromContainerWhere(ItemContainer container, Func<Item,ItemDefinition,bool> where) {
            if (where == null || container == null) {
                return;
            }
            var itemsToRemove = new List<Item>();
            foreach(var it in EnumContainerContent(container)) {
                if (where(it.a, it.b)) {
                    itemsToRemove.Add(it.a);
                }
            }
            foreach(var it in itemsToRemove) {
                RemoveItemFromContainer(container, it);
            }
        }

        /// <summary>
        /// Draws entries from the drop generator for the query at the position and creates one item
        /// per entry with that entry's amount. Returns the number of entries, not stacks; a null
        /// container gives 0 with a warning.
        /// </summary>
        public int DropOMatItemsIntoContainer(string spawnOMatQuery, int amount,
                Vec2 position, ItemContainer container) {
            if (container == null) {
                if (log.IsWarnEnabled) {
                    log.Warn("cant drop-o-mat into a null container");
                }
                return 0;
            }
            var counter = 0;
            foreach(var item in dropOMat.Draw(position, spawnOMatQuery, amount)) {
                var def = this.FindItemDefinition(item.ItemDefinitionId);
                var qtyItem = this.CreateItem(def, item.Amount);
                AddItemIntoContainer(container, qtyItem);
                counter++;
            }
            return counter;
        }

        /// <summary>
        /// Lazily yields every registered item, whether or not it sits in a container; yields
        /// nothing while the database is not ready.
        /// </summary>
        public IEnumerable<Item> EnumAllItems() {
            if (itemDatabase != null && itemDatabase.ItemMap != null) {
                foreach (var it in itemDatabase.ItemMap) {
                    yield return it.Value;
                }
            }
        }

        /// <summary>
        /// Removes the resources from the acting entity's inventory and the container itself.
        /// </summary>
        /// <remarks>The remaining costs are either filled from the actor's container and the 'container'.</remarks>
        /// <param name="actingEntity">The entity that started the interaction, e.g. a player.</param>
        /// <param name="container">The item container that was inside the holding entity.</param>
        /// <param name="costs">The costs to remove.</param>
        public void RemoveCostsInventoryOrContainer(Artemis.Entity actingEntity, ItemContainer container,
                Dictionary<string, int> costs) {
            // Pays each cost from the acting entity's inventory first and the given container
            // second: a cost of 5 with 3 in the inventory and 4 in the container removes 3 and
            // then 2. Unknown readable ids are skipped with a warning, and any shortfall is left
            // unpaid without error, which is why the callers in this class check
            // HasInventoryOrContainerCosts first.
            var actingEntityContainer = GetContainer(actingEntity?.GetComponent<ACItemContainer>());
            if (actingEntityContainer == null) {
                if (log.IsWarnEnabled) {
                    log.WarnFormat("remove costs from acting entity and container failed, acting entity {0} has no inventory", actingEntity);
                }
                return;
            }
            foreach (var cost in costs) {
                // ContainsKey guards the lookup, so an invalid cost is skipped instead of failing
                // the whole payment.
                if (!itemDefinitionReadableIdMap.ContainsKey(cost.Key)) {
                    if (log.IsWarnEnabled) {
                        log.WarnFormat("remove costs from acting entity and container contains invalid costs {0} acting entity {1}",
                            cost.Key, actingEntity);
                    }
                    continue;
                }
                var remainingStacks = cost.Value;
                var itemDef = itemDefinitionReadableIdMap[cost.Key];
                // fill the amount from the inventory first
                if (remainingStacks > 0) {
                    // The condition compares definitions by reference, so only items that resolve
                    // to this same definition object are taken.
                    var remove = Mathf.Min(CountStacks(actingEntityContainer, itemDef), remainingStacks);
                    if (remove > 0) {
                        this.RemoveAndDeleteItemsOfConditionFromContainer(actingEntityContainer,
                                remove, (item, def, c) => def == itemDef);
                    }
                    remainingStacks -= remove;
                }
                // if there are still costs to pay it must in the container, remove this amount also
                if (remainingStacks > 0) {
                    var remove = Mathf.Min(CountStacks(container, itemDef), remainingStacks);
                    if (remove > 0) {
                        this.RemoveAndDeleteItemsOfConditionFromContainer(container,
                                remove, (item, def, c) => def == itemDef);
                    }
                    remainingStacks -= remove;
                }
            }
        }

        /// <summary>
        /// Tests the acting entity's inventory and the container table item container
        /// whether it has all the total amounts specified in the costs in its containers.
        /// </summary>
        public bool HasInventoryOrContainerCosts(Artemis.Entity actingEntity,
                ItemContainer container, Dictionary<string, int> costs) {
            // Copies the costs, subtracts every matching stack found in the inventory and the
            // container, then passes when the Total over entries still above zero is not positive.
            // A cost of 5 against 3 in the inventory and 4 in the container ends at -2 and passes.
            // Any exception, such as from a null acting entity, counts as not affordable.
            try {
                var actingEntityContainer = this.GetContainer(actingEntity.GetComponent<ACItemContainer>());
                var remainingCosts = new Dictionary<string, int>();
                foreach (var cost in costs) {
                    remainingCosts[cost.Key] = cost.Value;
                }
                var allItems = EnumContainerContent(actingEntityContainer)
                    .Union(EnumContainerContent(container));
                foreach (var itemEntry in allItems) {
                    var stacks = itemEntry.b.IsStackable ? itemEntry.a.Stacks : 1;
                    if (remainingCosts.ContainsKey(itemEntry.b.ReadableId)) {
                        remainingCosts.Increment(itemEntry.b.ReadableId, -stacks);
                    }
                }
                return remainingCosts.Total((id, count) => count > 0) <= 0;
            } catch {
                // exceptions in this code mean to ignore this costs
                return false;
            }
        }

    }
}
