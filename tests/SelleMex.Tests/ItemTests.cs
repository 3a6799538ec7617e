/*
 * Covers item containers, moves, crafting, equipment, drop tables and training on a copy of the
 * shipped data that Start extends with this class's items and templates and with text each test
 * passes. Start builds the ServerHost, keeps its ASItems and ticks once; Make places a template on
 * the line y = 30, so its x values set the distances between actors and containers. Inv, Find and
 * Stacks read containers through ASItems, and Run gathers the events of a number of ticks. A test
 * that sets prepare before Start edits the copied data before the host reads it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis;
using Game;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using Xunit;

/// <summary>
/// Shares the "world" collection with AiTests, so the two never run at the same time; both touch
/// static state such as the BlackBoard.
/// </summary>
[Collection("world")]
public class ItemTests
{
    /// <summary>
    /// Appended to items.ini: stackable stones of weight 1, a spear of weight 11, a banner of type
    /// feature, a blueprint for the spear tied to recipe 1, a bag with an "open" command, a
    /// trainer, a pattern for the thrust skill and stackable pigment.
    /// </summary>
    const string Items = @"
[stone]
Id = 2
Name = Stone
Type = resource
IsStackable = true
Weight = 1
[spear]
Id = 3
Name = Spear
Type = Weapon
IsEquipmentWeapon = true
EquipmentWeapon = SPEAR
StatsHpChange = 50
Tier = 5
Weight = 11
[banner]
Id = 4
Name = Banner
Type = feature
[spear_plan]
Id = 5
Name = Spear plan
Type = blueprint
Provides = spear
LinkedRecipeId = 1
[bag]
Id = 6
Name = Bag
ContextMenuCommands = open
[master]
Id = 7
Name = Master
Type = trainer
[thrust_pattern]
Id = 8
Name = Thrust pattern
Type = pattern
Provides = thrust
[pigment]
Id = 9
Name = Pigment
Type = pigment
IsStackable = true
";
    const string Body = @"
[ACFarseer]
InitialMass = 1000
InitialRadius = 0.125
InitialCollisionCategory = CharacterCategory
InitialCollidesWithCategory = CharacterCollidesWithSoft
";
    /// <summary>
    /// A player character with a sword and leather armour, a gear slot, a move queue and an
    /// inventory capped at weight 20 that starts with 5 stones.
    /// </summary>
    const string Carrier = @"
[ACCharacter]
HealthCurrent = 300
HealthBaseMax = 300
ReviveAtPercentageHp = 0.75
EnergyCurrent = 300
EnergyBaseMax = 300
MoveSpeedBase = 5
CurrentMaxSpeed = 5
MoveSpeedEffectiveWithoutDirection = 5
MovementDirectionSectorModifiers = 1,1,0.9,0.9,0.75
InitialSkillBelt = 1
IsPlayerCharacter = true
Weapon = SWORD
Armor = LEATHER
[ACMovementStepped]
[ACItemContainer]
InitialItemContainerType = INVENTORY
InitialMaxCapacityWeight = 20
InitialContentItemIds = stone[Stacks=5]
[ACGear]
[ACMoveItemQueue]
" + Body;
    /// <summary>
    /// A container with 30 stones, a spear and a banner; it sets no container type.
    /// </summary>
    const string Chest = @"
[ACItemContainer]
InitialContentItemIds = stone[Stacks=30], spear, banner
" + Body;

    ServerHost host;
    ASItems items;
    /// <summary>
    /// xUnit makes a new instance for every test, so prepare is null unless the running test set
    /// it.
    /// </summary>
    System.Action<string> prepare;

    // A world on a copy of the shipped data with the test's items and templates, and text added to
    // (or files made in) the copy.
    void Start(params string[] nameAndText)
    {
        string data = WorldData.Copy();
        File.AppendAllText(Path.Combine(data, "items.ini"), Items);
        File.WriteAllText(Path.Combine(data, "templates", "Carrier.ini"), Carrier);
        File.WriteAllText(Path.Combine(data, "templates", "Chest.ini"), Chest);
        // The arguments come in pairs of a path in the data copy and text; AppendAllText creates a
        // file that does not yet exist.
        for (int i = 0; i < nameAndText.Length; i += 2)
        {
            File.AppendAllText(Path.Combine(data, nameAndText[i]), nameAndText[i + 1]);
        }
        // Runs after the text is written and before the host is built.
        prepare?.Invoke(data);
        host = new ServerHost(data, Path.Combine(data, "world.sav"));
        items = host.World.EntityWorld.SystemManager.GetSystem<ASItems>();
        host.Tick();
    }

    Entity Make(string template, float x)
    {
        var e = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, template);
        PositionHelper.TeleportToPosition(e, new Vec2(x, 30), 0, host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>(), false, true);
        return e;
    }

    ItemContainer Inv(Entity e) => items.GetContainer(e.GetComponent<ACItemContainer>());

    /// <summary>
    /// Pairs hold the item in a and its definition in b; it returns null when no item matches,
    /// which tests use to show that an item is gone.
    /// </summary>
    Item Find(ItemContainer c, string id) => items.EnumContainerContent(c).Where(p => p.b.IniFileId == id).Select(p => p.a).FirstOrDefault();

    int Stacks(ItemContainer c, string id) => items.CountStacks(c, items.FindItemDefinitionByReadableId(id));

    List<GameEvent> Run(int ticks) => Enumerable.Range(0, ticks).SelectMany(i => host.Tick()).ToList();

    [Fact]
    public void ContainersFromTemplatesMoveItemsNowAndOverTime()
    {
        Start();
        // The world holds exactly one item database entity.
        Assert.Single(host.World.EntityWorld.EntityManager.ActiveEntities, e => e.GetComponent<ACItemDatabase>() != null);
        var carrier = Make("Carrier", 30);
        var chest = Make("Chest", 30.5f);
        ItemContainer inv = Inv(carrier), box = Inv(chest);
        Assert.Equal(ItemContainerType.INVENTORY, inv.Type);
        Assert.Equal(30, Stacks(box, "stone"));

        // four stones split off the chest's stack and merge into the carrier's one; the other 26
        // would pass the inventory's weight limit of 20
        Assert.True(items.MoveItem(carrier, Find(box, "stone"), box, inv, null, 4));
        Assert.Equal(26, Stacks(box, "stone"));
        Assert.Equal(9, Find(inv, "stone").Stacks);
        Assert.Single(inv.ItemIds);
        // The check fills error through ref, so it needs a starting value.
        string error = null;
        Assert.False(items.CanEntityMoveItemFromTo(host.World, carrier, Find(box, "stone"), box, inv, null, ref error));

        // the spear (weight 11) is moved in a step of one second; the stones queued after it no
        // longer fit and are dropped, and the finished move is not run again
        var queue = host.World.EntityWorld.SystemManager.GetSystem<ASMoveItemQueue>();
        var miq = carrier.GetComponent<ACMoveItemQueue>();
        var spear = Find(box, "spear");
        queue.QueueMoveAction(carrier, miq, spear, box, inv, null);
        queue.QueueMoveAction(carrier, miq, Find(box, "stone"), box, inv, null);
        var events = Run(15);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.MOVE_ITEM_OVER_TIME && e.ItemId == spear.Id);
        // The dropped stone move yields no end event, so one end event, a successful one, is all
        // there is.
        var end = Assert.Single(events, e => e.Type == GameEvent.GameEventType.MOVE_ITEM_OVER_TIME_END);
        Assert.True(end.Bool);
        Assert.True(inv.Contains(spear));
        Assert.Equal(26, Stacks(box, "stone"));
        Assert.Null(miq.ActiveAction);

        // all the carrier's stones go back onto the chest's stack, and their item is gone
        var stones = Find(inv, "stone");
        Assert.True(items.MoveItem(carrier, stones, inv, box));
        // 26 + 9 = 35 stones on the chest.
        Assert.Equal(35, Stacks(box, "stone"));
        Assert.Null(items.FindItem(stones.Id));
    }

    [Fact]
    public void EquipmentKoCraftingAndItemCommands()
    {
        // The extra files give the sword 10 and the leather 20 maximum health, define recipe 1
        // with a stone cost from 2 to 10, add two Lua item commands and a bench that merges the
        // inventory into itself.
        Start("balancing.ini", "EquipDropTierMod = 1\n",
            "empty_character_stats.json", "{\"WeaponMap\":{\"SWORD\":{\"HealthMax\":10}},\"ArmorMap\":{\"LEATHER\":{\"HealthMax\":20}}}",
            "recipes.json", "{\"Recipes\":[{\"Id\":1,\"VariableParts\":[{\"Name\":\"health_max\",\"Value\":{\"Min\":0,\"Max\":100},"
                + "\"Costs\":{\"Min\":2,\"Max\":10},\"Balancing\":{\"Min\":0,\"Max\":0},\"CostsItemDefinitionId\":2}]}]}",
            "items.lua", "function open_bag(actor, holder, container, item, stacks, id, param)\n"
                + "  CreateItem('stone', tonumber(param), container)\n  DestroyItem(item, container)\nend\n"
                + "function pay_half(actor, holder, container, item, stacks, id, param)\n"
                + "  if HasInventoryOrContainerCosts(actor, container, 'spear_plan', 0.5) then RemoveCostFromInventoryOrContainer(actor, container, 'spear_plan', 0.5) end\nend\n",
            "templates/Bench.ini", "[ACItemContainer]\nInitialMergeInventoryIntoThis = true\nInitialContentItemIds = spear_plan, stone[Stacks=3], bag\n" + Body);
        var carrier = Make("Carrier", 30);
        var bench = Make("Bench", 30.5f);
        var cha = carrier.GetComponent<ACCharacter>();
        ItemContainer inv = Inv(carrier), gear = items.GetContainer(carrier.GetComponent<ACGear>()), table = Inv(bench);

        // crafting: 6 stones by the recipe and 1 by the blueprint, paid from the inventory first
        items.FindItemDefinitionByReadableId("spear_plan").Costs = new Dictionary<string, int> { { "stone", 1 } };
        // A 0.5 choice puts the recipe's cost halfway between 2 and 10, 6 stones, and the
        // blueprint adds 1: the inventory's 5 go first and the bench's 3 fall to 1.
        items.TryToCraftItemWithRecipe(carrier, cha, table, 5, new Dictionary<string, float> { { "health_max", 0.5f } }, "Pike", inv);
        var spear = Find(inv, "spear");
        Assert.Equal(75, spear.StatsHpChange);
        Assert.Equal(0, Stacks(inv, "stone"));
        Assert.Equal(1, Stacks(table, "stone"));

        // equipping a spear turns the sword fighter into a spear fighter with the spear's health
        Assert.True(items.MoveItem(carrier, spear, inv, gear));
        Assert.Equal(WeaponType.SPEAR, cha.Weapon);
        Assert.Equal(50 + 75 + 20, cha.EquipmentChangeHealthMax);

        // knocked out, the spear drops into the inventory; getting up puts it back on
        cha.HealthCurrent = 0;
        // Two ticks at zero health knock the carrier out, the spear goes to the inventory and only
        // the leather's 20 stays.
        var events = Run(2);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.KO_CHARACTER);
        Assert.True(inv.Contains(spear));
        Assert.Equal(20, cha.EquipmentChangeHealthMax);
        cha.HealthCurrent = cha.HealthMax;
        // Full health brings the carrier up again, and the spear returns to the gear.
        events = Run(2);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.GET_UP_CHARACTER);
        Assert.True(gear.Contains(spear));

        // the bag's context command runs its Lua: the bag becomes four stones
        var bag = Find(table, "bag");
        items.FindItemDefinitionByReadableId("bag").OnContextMenuCommands = new Dictionary<string, string> { { "open", "open_bag" } };
        // open_bag reads "4" with tonumber, creates four stones in the bench and destroys the bag:
        // 1 stone becomes 5.
        items.TryToExecuteItemContextCommand(carrier, cha, bag, table, "open", "4");
        Assert.Null(Find(table, "bag"));
        Assert.Equal(5, Stacks(table, "stone"));

        // a stone's command pays half the plan's cost of four stones
        items.FindItemDefinitionByReadableId("spear_plan").Costs = new Dictionary<string, int> { { "stone", 4 } };
        var stone = items.FindItemDefinitionByReadableId("stone");
        stone.ContextMenuCommands = new List<string> { "pay" };
        stone.OnContextMenuCommands = new Dictionary<string, string> { { "pay", "pay_half" } };
        // pay_half checks and removes half of the 4 stone cost, 2 stones; the inventory holds none
        // after crafting, so the bench goes from 5 to 3.
        items.TryToExecuteItemContextCommand(carrier, cha, Find(table, "stone"), table, "pay", "");
        Assert.Equal(3, Stacks(table, "stone"));
    }

    [Fact]
    public void DropTablesResourcesEmptyContainersAndStashes()
    {
        // The loot table holds 7 stones; the crate draws that table once and the drop-o-mats two
        // spears and the table again, the rock grows stones, the sack removes itself when empty
        // and the stash holds hidden items for several owners.
        Start("drop_tables.csv", "Id;Item;Amount;Weight\nloot;stone;7;1\n",
            "templates/Crate.ini", "[ACItemContainer]\n[ACDropTableSpawner]\nDrawFromDropTableIds = loot\n"
                + "DrawFromDropOMats = spear[Count=2], table:loot[Chance=1]\n" + Body,
            "templates/Rock.ini", "[ACItemContainer]\n[ACResources]\nItemDefinitionReadableId = stone\n"
                + "StacksPerTimeout = 2\nTimeout = 0.5\nMaxStacks = 5\n" + Body,
            "templates/Sack.ini", "[ACItemContainer]\nInitialContentItemIds = stone\n[ACRemoveEmptyItemContainer]\n" + Body,
            "templates/Stash.ini", "[ACSecretStashMulti]\n" + Body);
        var carrier = Make("Carrier", 30);
        var crate = Make("Crate", 31);
        var rock = Make("Rock", 32);
        var sack = Make("Sack", 30.5f);
        var stash = Make("Stash", 40);
        // The hidden container holds a banner and is mapped to the carrier's unique id.
        var hidden = items.CreateItemContainer(ItemContainerType.SECRET_STASH, stash);
        items.AddItemIntoContainer(hidden, items.CreateItem(items.FindItemDefinitionByReadableId("banner"), 1));
        stash.GetComponent<ACSecretStashMulti>().EntityUidToItemContainerIdMap = new Dictionary<long, int> { { carrier.UniqueId, hidden.Id } };
        Run(5);

        // the crate is filled once: 7 stones from the table, the drop-o-mat's 2 spears and 7 more stones
        Assert.Equal(14, Stacks(Inv(crate), "stone"));
        Assert.Equal(2, Find(Inv(crate), "spear").Stacks);
        // the sack keeps its stone until it is taken out, then goes with its container
        Assert.NotNull(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(sack.UniqueId));
        var sackContainer = Inv(sack);
        // The sack's only stone leaves, and a hundred ticks later the sack and its container are
        // gone while the crate still holds 14, so it was not filled again.
        Assert.True(items.MoveItem(carrier, Find(sackContainer, "stone"), sackContainer, Inv(carrier)));
        Run(100);
        Assert.Equal(14, Stacks(Inv(crate), "stone"));
        Assert.Null(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(sack.UniqueId));
        Assert.Null(items.FindItemContainer(sackContainer.Id));
        // the rock grows 2 stones each half second up to 5
        Assert.Equal(5, Stacks(Inv(rock), "stone"));
        // the carrier is told where its hidden items lie
        Assert.Equal(new Vec2(40, 30), Assert.Single(carrier.GetComponent<ACCharacter>().tmpPrivateStashLocations));
    }

    [Fact]
    public void ContainerRulesDecideWhoMovesWhat()
    {
        Start("scripts.lua", "function keep(...) return false end\n",
            "templates/Vault.ini", "[ACItemContainer]\nInitialContentItemIds = stone\n[ACScript]\nCallbackCheckMoveItem = keep\n" + Body,
            "templates/Hider.ini", Carrier + "[ACSecretStashOwner]\n");
        var carrier = Make("Carrier", 30);
        var other = Make("Carrier", 31);
        var chest = Make("Chest", 30.5f);
        var far = Make("Chest", 50);
        var vault = Make("Vault", 29.5f);
        ItemContainer inv = Inv(carrier), box = Inv(chest), gear = items.GetContainer(carrier.GetComponent<ACGear>());
        var cha = carrier.GetComponent<ACCharacter>();
        string error = null;
        // All checks share error, which each call overwrites through ref.
        bool Can(Entity mover, Item item, ItemContainer from, ItemContainer to) => items.CanEntityMoveItemFromTo(host.World, mover, item, from, to, null, ref error);

        // a chest (rule set "other" by its type): only near, and its feature items stay in
        Assert.True(Can(carrier, Find(box, "spear"), box, inv));
        // The far chest stands 20 away instead of 0.5, and the banner is of type feature.
        Assert.False(Can(carrier, Find(Inv(far), "spear"), Inv(far), inv));
        Assert.False(Can(carrier, Find(box, "banner"), box, inv));
        // a script on the container can refuse a move the rules allow
        Assert.False(Can(carrier, Find(Inv(vault), "stone"), Inv(vault), inv));
        // another's inventory is looted only while its owner is knocked out; the knocked out move nothing
        var loot = Find(Inv(other), "stone");
        Assert.False(Can(carrier, loot, Inv(other), inv));
        // IsDead marks the owner as knocked out.
        other.GetComponent<ACCharacter>().IsDead = true;
        Assert.True(Can(carrier, loot, Inv(other), inv));
        Assert.False(Can(other, loot, Inv(other), inv));
        // a secret stash is open only to the one who hid it
        var hider = Make("Hider", 30.2f);
        var hidden = items.GetContainer(hider.GetComponent<ACSecretStashOwner>());
        // The hider stands 0.2 away from its own stash container.
        Assert.True(Can(hider, Find(Inv(hider), "stone"), Inv(hider), hidden));
        Assert.False(Can(carrier, Find(inv, "stone"), inv, hidden));
        // equipment: only its owner, only weapons and armour, not while a skill is active, and of
        // the character's class when the balancing forbids class changes
        other.GetComponent<ACCharacter>().IsDead = false;
        var spear = Find(box, "spear");
        Assert.False(Can(other, spear, box, gear));
        // The spear goes to the inventory first, so the later checks equip it from there.
        Assert.True(items.MoveItem(carrier, spear, box, inv));
        Assert.True(Can(carrier, spear, inv, gear));
        Assert.False(Can(carrier, Find(inv, "stone"), inv, gear));
        // A cooldown 5 seconds ahead on the first belt skill counts as a skill in use.
        cha.SkillBelt.Skills[0].CooldownUntilGameTime = host.World.Clock.Time + 5;
        Assert.False(Can(carrier, spear, inv, gear));
        cha.SkillBelt.Skills[0].CooldownUntilGameTime = 0;
        // This writes to the shared balancing from the BlackBoard; the carrier is a sword fighter
        // and the spear is of another type.
        Artemis.System.EntitySystem.BlackBoard.GetBalancing().AllowEquipmentOfWrongArmorOrWeaponType = false;
        Assert.False(Can(carrier, spear, inv, gear));
    }

    [Fact]
    public void TimedMoveIsCancelledByMovement()
    {
        Start();
        var carrier = Make("Carrier", 30);
        var chest = Make("Chest", 30.5f);
        var spear = Find(Inv(chest), "spear");
        host.World.EntityWorld.SystemManager.GetSystem<ASMoveItemQueue>().QueueMoveAction(carrier, carrier.GetComponent<ACMoveItemQueue>(), spear, Inv(chest), Inv(carrier), null);
        // One step of 0.1 along x is queued behind the timed move of the spear.
        carrier.GetComponent<ACMovementStepped>().UnprocessedMovementCommands.Enqueue(new BodyMovement { SeqNr = 1, PositionChange = new Vec2(0.1f, 0) });
        // The move ends unsuccessfully and the spear stays in the chest.
        var end = Assert.Single(Run(15), e => e.Type == GameEvent.GameEventType.MOVE_ITEM_OVER_TIME_END);
        Assert.False(end.Bool);
        Assert.True(Inv(chest).Contains(spear));
    }

    [Fact]
    public void DojoSkillsAndSkillBarSetupAreCheckedAndPaid()
    {
        // Adds a spear skill with id 2, a switch to the spear that costs 2 pigments, a student
        // with experience and a trainer container with a level 3 master, the thrust pattern and 10
        // pigments.
        Start("skills.ini", "[thrust]\nId = 2\nName = Thrust\nFamily = WEAPON\nFamilyWeapon = SPEAR\n",
            "weapon_armor_things.json", "{\"Things\":[{\"Id\":\"spear\",\"Family\":\"WEAPON\",\"WeaponType\":\"SPEAR\",\"SwitchCosts\":{\"pigment\":2}}]}",
            "templates/Student.ini", Carrier + "[ACExperience]\n",
            "templates/Dojo.ini", "[ACItemContainer]\nInitialItemContainerType = TRAINER\n"
                + "InitialContentItemIds = master[Level=3], thrust_pattern, pigment[Stacks=10]\n" + Body);
        var student = Make("Student", 30);
        var dojo = Inv(Make("Dojo", 30.5f));
        Run(1);
        var cha = student.GetComponent<ACCharacter>();
        var skills = Artemis.System.EntitySystem.BlackBoard.GetSkillDefinitions();
        skills.FindByReadableId("thrust").SkillpointIncreaseCosts = new Dictionary<string, int> { { "pigment", 1 } };

        // Learning from item definition 8, the pattern, makes the skill known at level 0 and uses
        // the pattern up.
        items.TryToLearnSkillFromPatternItem(student, cha, dojo, 8);
        Assert.Equal(0, cha.SkillBelt.GetKnownSkillLevel(2));
        Assert.Null(Find(dojo, "thrust_pattern"));

        // two points are more than this level allows; one point costs a pigment and the change to
        // the spear two more
        var setup = new SelleMex.Data.Skill.SkillBarSetup { Weapon = WeaponType.SPEAR, Armor = ArmorType.LEATHER,
            SkillDefinitionIdSlots = new List<int> { 2 }, SkillPointSlots = new List<int> { 2 } };
        Assert.Throws<GameRuleException>(() => items.TryToSetSkillSetup(student, cha, dojo, setup));
        // The refused setup paid nothing: all 10 pigments remain.
        Assert.Equal(10, Stacks(dojo, "pigment"));
        setup.SkillPointSlots[0] = 1;
        items.TryToSetSkillSetup(student, cha, dojo, setup);
        // 10 pigments, less 1 for the point and 2 for the switch, leave 7.
        Assert.Equal(7, Stacks(dojo, "pigment"));
        Assert.Equal(WeaponType.SPEAR, cha.Weapon);
        Assert.Equal(2, cha.SkillBelt.Skills[0].Id);
        // points set directly are held to the master's level 3 as well
        var exp = student.GetComponent<ACExperience>();
        exp.SkillPointsAvailable = 10;
        // Reads the level from the master[Level=3] item in the dojo.
        int trainerLevel = SkillPointsHelper.GetTrainerLevelFromTrainer(items.EnumContainerContent(dojo));
        foreach (int points in new[] { 3, 5 })
            SkillPointsHelper.TryToSetSkillPoints(skills, trainerLevel, student, cha, exp, new Dictionary<int, int> { { 2, points } }, 1e6, Artemis.System.EntitySystem.BlackBoard.GetBalancing());
        // Setting 3 points succeeds, 5 is refused, so 3 stay spent.
        Assert.Equal(3, cha.SkillBelt.Skills[0].SkillPointsSpent);

        items.TryToForgetSkill(student, cha, dojo, 2);
        Assert.Null(cha.SkillBelt.GetKnownSkillLevel(2));
    }

    [Fact]
    public void NamedRuleSetsAndStacksMovedInSteps()
    {
        // Clan 7 is a special clan and moves over time go in steps of weight 10; the templates
        // name rule sets, and the trap's Lua interrupts whoever moves from it.
        Start("balancing.ini", "SpecialClanIds = 7\nSpecialClanNames = Foxes\nItemMoveQueueStepWeight = 10\n",
            "templates/Member.ini", Carrier + "[ACOwner]\nClanId = 7\n",
            "templates/Locker.ini", "[ACItemContainer]\nInitialRuleSet = owner_in_distance\nInitialContentItemIds = stone\n[ACOwner]\nClanId = 7\n" + Body,
            "templates/ClanBox.ini", "[ACItemContainer]\nInitialRuleSet = actor_has_clan_in_distance\nInitialContentItemIds = stone\n" + Body,
            "templates/Heap.ini", "[ACItemContainer]\nInitialContentItemIds = stone[Stacks=25]\n" + Body,
            "templates/Shelf.ini", "[ACItemContainer]\nInitialRuleSet = read_only\nInitialContentItemIds = stone\n" + Body,
            "templates/Vault.ini", "[ACItemContainer]\nInitialRuleSet = clan_leader_or_access_items\nInitialContentItemIds = stone\n[ACOwner]\nClanId = 7\n" + Body,
            "templates/Trap.ini", "[ACItemContainer]\nInitialContentItemIds = stone[Stacks=25]\n[ACScript]\nCallbackOnMoveItem = trap_moved\n" + Body,
            "scripts.lua", "function trap_moved(e, from, fromc, to, toc, src, dst, final, stacks, mover) InterruptCast(mover) end\n");
        var carrier = Make("Carrier", 30);
        var member = Make("Member", 30.2f);
        ItemContainer locker = Inv(Make("Locker", 30.4f)), clanBox = Inv(Make("ClanBox", 30.3f)), heap = Inv(Make("Heap", 30.1f));
        ItemContainer shelf = Inv(Make("Shelf", 30.6f)), vault = Inv(Make("Vault", 30.7f));
        string error = null;
        bool Can(Entity mover, Item item, ItemContainer from, ItemContainer to) => items.CanEntityMoveItemFromTo(host.World, mover, item, from, to, null, ref error);

        // rule sets named by the templates: the owning clan opens the locker, any clan the clan
        // box, which takes in only resources
        Assert.True(Can(member, Find(locker, "stone"), locker, Inv(member)));
        Assert.False(Can(carrier, Find(locker, "stone"), locker, Inv(carrier)));
        Assert.True(Can(member, Find(clanBox, "stone"), clanBox, Inv(member)));
        Assert.False(Can(carrier, Find(clanBox, "stone"), clanBox, Inv(carrier)));
        var banner = items.CreateItem(items.FindItemDefinitionByReadableId("banner"), 1);
        items.AddItemIntoContainer(Inv(member), banner);
        // The banner is of type feature, so the clan box refuses it.
        Assert.False(Can(member, banner, Inv(member), clanBox));

        // rule sets of the shipped container_rules.ini: a read-only shelf is opened and its items
        // used, but nothing goes in or out; the clan vault opens to its clan's leader alone
        var cha = carrier.GetComponent<ACCharacter>();
        Assert.True(items.CanCharacterOpenContainer(carrier, cha, shelf));
        Assert.True(items.CanCharacterUseItems(carrier, cha, shelf));
        Assert.False(Can(carrier, Find(shelf, "stone"), shelf, Inv(carrier)));
        Assert.False(Can(carrier, Find(Inv(carrier), "stone"), Inv(carrier), shelf));
        host.World.EntityWorld.SystemManager.GetSystem<ASClans>().FindClan(7).LeaderUniqueId = member.UniqueId;
        Assert.True(Can(member, Find(vault, "stone"), vault, Inv(member)));
        Assert.False(Can(carrier, Find(vault, "stone"), vault, Inv(carrier)));

        // 25 stones are moved 10 a step (the step weight) into the carrier's stack up to its weight
        // limit of 20; the step that finds no room ends the move as failed
        var miq = carrier.GetComponent<ACMoveItemQueue>();
        host.World.EntityWorld.SystemManager.GetSystem<ASMoveItemQueue>().QueueMoveAction(carrier, miq, Find(heap, "stone"), heap, Inv(carrier), null);
        var events = Run(60);
        // Each step reports the heap's stack before it: 25, then 15 after 10 moved, then 10 after
        // 5 more filled the carrier to 20; the third step finds no room and ends false.
        Assert.Equal(new[] { 25, 15, 10 }, events.Where(e => e.Type == GameEvent.GameEventType.MOVE_ITEM_OVER_TIME).Select(e => e.Count));
        Assert.Equal(new[] { true, true, false }, events.Where(e => e.Type == GameEvent.GameEventType.MOVE_ITEM_OVER_TIME_END).Select(e => e.Bool));
        Assert.Equal(20, Find(Inv(carrier), "stone").Stacks);
        Assert.Single(Inv(carrier).ItemIds);
        Assert.Equal(10, Stacks(heap, "stone"));
        Assert.Null(miq.ActiveAction);

        // a trap's script interrupts the mover during the first step, which ends the move there
        var trap = Inv(Make("Trap", 30.5f));
        var memberQueue = member.GetComponent<ACMoveItemQueue>();
        host.World.EntityWorld.SystemManager.GetSystem<ASMoveItemQueue>().QueueMoveAction(member, memberQueue, Find(trap, "stone"), trap, Inv(member), null);
        Run(20);
        // The first step moves 10 of 25 stones, leaving 15, and the interruption ends the queue.
        Assert.Equal(15, Stacks(trap, "stone"));
        Assert.Null(memberQueue.ActiveAction);
    }

    [Fact]
    public void AreaDropOMatFillsOnlyContainersInsideTheArea()
    {
        prepare = data =>
        {
            // Before the host loads it, the copied map gets one area, quarry1 of type quarry,
            // outlined from (30, 29) to (32, 31).
            string file = Path.Combine(data, "map.bin");
            var map = SelleMex.Data.Data.Deserialize<SelleMex.Data.Map.Map>(File.ReadAllBytes(file));
            map.Areas = new List<SelleMex.Data.Map.MapArea> { new SelleMex.Data.Map.MapArea { Name = "quarry1", Type = "quarry",
                Bounds = new Rect2(new Vec2(31, 30), new Vec2(1, 1)), Points = new List<Vec2> { new Vec2(30, 29), new Vec2(32, 29), new Vec2(32, 31), new Vec2(30, 31) } } };
            File.WriteAllBytes(file, SelleMex.Data.Data.Serialize(map));
        };
        Start("drop_areas.csv", "Area;DropOMat;Amount\nquarry1;stone;3\nquarry1;spear[Count=2];1\n",
            "templates/QuarryCrate.ini", "[ACItemContainer]\n[ACDropTableSpawner]\nDrawFromDropOMats = area:quarry\n" + Body);
        // Only the crate at x 31 stands inside the outline; the one at x 35 must stay empty.
        ItemContainer inside = Inv(Make("QuarryCrate", 31)), outside = Inv(Make("QuarryCrate", 35));
        Run(5);
        Assert.Equal(3, Stacks(inside, "stone"));
        Assert.Equal(2, Find(inside, "spear").Stacks);
        Assert.Empty(outside.ItemIds);
    }
}
