/*
 * Drives the server's AI on a copy of the shipped data whose skills.ini holds two free, instant
 * skills, bite (id 1) and mend (id 2). Each test builds a ServerHost over that copy, finds
 * entities by template with All or creates them at a position with Place, and sets AI fields
 * directly or through behaviour text and templates written before the host is constructed. Run,
 * from the statically imported WorldData, then advances the world, and the tests check positions,
 * chat lines and the START_SKILL events that Run returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Game.UtilityAi;
using Xunit;
using static WorldData;

/// <summary>
/// xUnit runs the classes of one named collection one after another, so these tests and ItemTests
/// never tick worlds at the same time while they touch static state such as EventBus listeners and
/// the BlackBoard.
/// </summary>
[Collection("world")]
public class AiTests
{
    /// <summary>
    /// Template prefix for a test NPC with 300 health and energy, speed 2, a physics body,
    /// directional movement and skills 1 and 2. It ends at "Behavior = ", so each template appends
    /// a behaviour name and a newline.
    /// </summary>
    private const string Npc = "[ACCharacter]\nHealthCurrent = 300\nHealthBaseMax = 300\nEnergyCurrent = 300\nEnergyBaseMax = 300\nMoveSpeedBase = 2\n"
        + "CurrentMaxSpeed = 2\nMoveSpeedEffectiveWithoutDirection = 2\nMovementDirectionSectorModifiers = 1,1,0.9,0.9,0.75\n[ACFarseer]\nInitialMass = 1000\n"
        + "InitialRadius = 0.125\nInitialCollisionCategory = CharacterCategory\nInitialCollidesWithCategory = CharacterCollidesWithSoft\n"
        + "[ACMovementDirectional]\n[ACAiControlled]\nInitialSkillIds = 1,2\nMovementJitter = 0\n[ACUtilityAi]\nCombatRange = 1\nCastRange = 1.5\nBehavior = ";

    // The shipped data with free skills: bite (ATTACK) and mend (HEAL).
    private static string Data()
    {
        string data = WorldData.Copy();
        // WriteAllText replaces the shipped file, so these two skills are all it holds until a
        // test appends more, as the utility action test does with ids 3 to 5.
        File.WriteAllText(Path.Combine(data, "skills.ini"), "[bite]\nId = 1\nName = Bite\nCastTime = 0\nCooldown = 1\nEnergyCost = 0\nRange = 1.5\n"
            + "AchievesGoal = ATTACK\nOnCast = bite_on_cast\n[mend]\nId = 2\nName = Mend\nCastTime = 0\nCooldown = 1\nEnergyCost = 0\nRange = 5\nAchievesGoal = HEAL\n");
        return data;
    }

    private static List<Entity> All(ServerHost host, string template)
    {
        // The ?. skips entities without an ACTemplate. Tests read All(host, "Character")[0] as the
        // player before they place more Character entities.
        return host.World.EntityWorld.EntityManager.ActiveEntities.Where(e => e.GetComponent<ACTemplate>()?.Template == template).ToList();
    }

    private static Entity Place(ServerHost host, string template, float x, float y)
    {
        var e = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, template);
        // The body is moved through the ASFarseer system with rotation 0.
        PositionHelper.TeleportToPosition(e, new Vec2(x, y), 0, host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>());
        return e;
    }

    [Fact]
    public void CampMobsChaseBiteAndAreReplacedWhenDead()
    {
        string data = Data();
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        // Forty ticks let the shipped camp spawn; its SpawnedUniqueIds must equal the ids of the
        // living Gozombs, two of them.
        Run(host, 40);
        var camp = All(host, "MobCamp")[0].GetComponent<ACMobSpawn>();
        var player = All(host, "Character")[0];
        var mobs = All(host, "Gozomb");
        Assert.Equal(camp.SpawnedUniqueIds.OrderBy(u => u), mobs.Select(m => m.UniqueId).OrderBy(u => u));
        Assert.Equal(2, mobs.Count);

        // The first mob is set to walk to within 1 of the player and to cast bite (skill 1) once
        // the player is within 1.5.
        var ai = mobs[0].GetComponent<ACAiControlled>();
        ai.MovementType = ACAiControlled.AiMovementType.AI_MOVE_INRANGE;
        ai.MovementTargetEntityUniqueId = ai.CastTargetEntityUniqueId = player.UniqueId;
        ai.MovementInRange = 1;
        ai.MovementJitter = 0;
        ai.CastType = ACAiControlled.AiCastType.AI_CAST_INRANGE;
        ai.CastRange = 1.5f;
        ai.CastPrioSkillIds = new List<int> { 1 };
        var events = Run(host, 100);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.START_SKILL && e.EntityId == mobs[0].Id && e.SkillId == 1);
        // After 100 ticks it must have started bite, stand within 2.5 of the player and look at a
        // point within 1.01 of it.
        Assert.True(PositionHelper.GetPosition(mobs[0]).DistTo(PositionHelper.GetPosition(player)) < 2.5f);
        Assert.True(mobs[0].GetComponent<ACCharacter>().LookAt.DistTo(PositionHelper.GetPosition(player)) <= 1.01f);

        // Zero health kills the second mob; 80 ticks later it is gone, the camp is back at two
        // mobs and the dead id has left its list.
        mobs[1].GetComponent<ACCharacter>().HealthCurrent = 0;
        Run(host, 80);
        Assert.Null(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(mobs[1].UniqueId));
        Assert.Equal(2, All(host, "Gozomb").Count);
        Assert.DoesNotContain(mobs[1].UniqueId, camp.SpawnedUniqueIds);

        // a camp without spawn timeout whose only spot is taken (by the player) tries once a tick
        camp.MaxEntities = 3;
        camp.SpawnTimeout = 0;
        camp.SpawnRadius = 0;
        camp.Position = PositionHelper.GetPosition(player);
        // Forty ticks run on another task and must end within 10 seconds, so a camp that retried
        // without end fails the test instead of hanging it; the taken spot keeps the count at two
        // although MaxEntities is 3.
        Assert.True(System.Threading.Tasks.Task.Run(() => Run(host, 40)).Wait(10000));
        Assert.Equal(2, All(host, "Gozomb").Count);
    }

    [Fact]
    public void MobWithoutWatcherFreezesAndGraphMoveWalksTheBackgroundPath()
    {
        string data = Data();
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        // The map gets a single graph named "roads" with no nodes or edges set.
        host.Map.Graphs = new List<MapGraph> { new MapGraph { Name = "roads" } };
        var walker = Place(host, "Gozomb", 50, 50);
        var ai = walker.GetComponent<ACAiControlled>();
        ai.MovementType = ACAiControlled.AiMovementType.AI_MOVE_GRAPH;
        ai.MovementArea = "roads";
        ai.MovementJitter = 0;
        ai.MovementTargetPosition = new Vec2(60, 55);
        // The sleeper may only move while a player is around and is told to walk to (35, 40).
        var sleeper = Place(host, "Gozomb", 40, 45);
        var sai = sleeper.GetComponent<ACAiControlled>();
        sai.IsInactiveIfNoPlayerIsAround = true;
        sai.MovementType = ACAiControlled.AiMovementType.AI_MOVE_POSITION;
        sai.MovementTargetPosition = new Vec2(35, 40);
        var frozenAt = PositionHelper.GetPosition(sleeper);
        // the path comes from a background job; no cell counts as watched before a watcher marks
        // it, from the first tick on
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Ticks with 5 ms pauses, for at most 10 seconds, until the background job has filled the
        // walker's path.
        while (ai.tmpGraphPath == null && clock.ElapsedMilliseconds < 10000)
        {
            host.Tick();
            System.Threading.Thread.Sleep(5);
        }

        Run(host, 100);
        Assert.True(PositionHelper.GetPosition(walker).DistTo(new Vec2(60, 55)) < 1.5f);
        // The walker arrives within 1.5 of (60, 55) while the sleeper moves less than 0.1.
        Assert.True(PositionHelper.GetPosition(sleeper).DistTo(frozenAt) < 0.1f);

        // Giving the player a watcher wakes the sleeper, which then reaches its target.
        All(host, "Character")[0].AddComponent(new ACWatcher());
        Run(host, 100);
        Assert.True(PositionHelper.GetPosition(sleeper).DistTo(new Vec2(35, 40)) < 1.5f);
    }

    [Fact]
    public void UtilityAiRunsFileBehavioursAttacksAndHealsAllies()
    {
        string data = Data();
        // Appends a healer behaviour with one list: a search for a healing target within 10,
        // scored by fixed points, then a heal scored by the target's health.
        File.AppendAllText(Path.Combine(data, "utility_ai_behaviour.txt"), "BEHAVIOUR healer\nLIST heal 5\n"
            + "ACTION SearchForPotentialHealingTarget {\"range\": 10}\nSCORER ScorerDefaultPoint {\"maxValue\": 100, \"steepness\": 1, \"points\": 10}\n"
            + "ACTION ActionHealAlly {}\nSCORER ScorerHealingTargetHealth {\"maxValue\": 100, \"steepness\": 1}\n");
        File.WriteAllText(Path.Combine(data, "templates", "Brute.ini"), Npc + "brute\n");
        File.WriteAllText(Path.Combine(data, "templates", "Healer.ini"), Npc + "healer\n[ACName]\nName = Medic\n");
        File.WriteAllText(Path.Combine(data, "templates", "Tester.ini"), Npc + "test\n");
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        var said = new List<string>();
        EventBus.AddListener<int, Entity, string>(EventBusEvent.SEND_LOCAL_CHAT, (d, e, text) => said.Add(e.Id + " " + text));
        var player = All(host, "Character")[0];
        var brute = Place(host, "Brute", 40, 50);
        var healer = Place(host, "Healer", 40, 35);
        // A second Character at 100 health stands 1 away from the healer; the tester is placed far
        // off at (20, 20).
        var jailor = Place(host, "Character", 41, 35);
        jailor.GetComponent<ACName>().Name = "JAILOR";
        jailor.GetComponent<ACCharacter>().HealthCurrent = 100;
        var tester = Place(host, "Tester", 20, 20);

        var events = Run(host, 120);
        // The tester's behaviour, from the shipped file, yields the lists combatActions and
        // movementActions in that order.
        Assert.Equal(new[] { "combatActions", "movementActions" }, tester.GetComponent<ACUtilityAi>().ActionListExecutors.Select(x => x.Name));
        Assert.Same(player, brute.GetComponent<ACUtilityAi>().AttackTargetEntity);
        Assert.Contains(brute.Id + " Gotcha!", said);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.START_SKILL && e.EntityId == brute.Id && e.SkillId == 1);
        Assert.Same(jailor, healer.GetComponent<ACUtilityAi>().HealingTargetEntity);
        Assert.Contains(healer.Id + " You need healing...", said);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.START_SKILL && e.EntityId == healer.Id && e.SkillId == 2);

        // a castable skill found by name scores on the same curve as the other scorers
        var byName = new ScorerCanCastByName();
        // The tester knows Bite, so with points 50 out of maxValue 100 and steepness 1 the score
        // must be 0.5.
        byName.Init("{\"maxValue\": 100, \"steepness\": 1, \"tag\": \"Bite\", \"points\": 50, \"isDisabler\": false}");
        Assert.Equal(0.5f, byName.GetScore(host.World, new SelleMex.Game.Skills.SkillGameInterface(host.World, host.Map), tester));
    }

    [Fact]
    public void BehaviourParserThrowsOnMalformedLines()
    {
        // One map serves every call, so behaviours from earlier parses stay in it.
        var map = new Dictionary<string, ASUtilityAi.Behaviour>();
        // "soon" stands where the list's number belongs, which gives a FormatException; an unknown
        // action name gives an ArgumentNullException and a ScorerHasTarget with only points a
        // NullReferenceException.
        Assert.Throws<FormatException>(() => BehaviourParser.ParseInto("BEHAVIOUR b\nLIST l soon\n", map));
        Assert.Throws<ArgumentNullException>(() => BehaviourParser.ParseInto("BEHAVIOUR b\nLIST l 5\nACTION ActionNoSuch {}\n", map));
        Assert.Throws<NullReferenceException>(() => BehaviourParser.ParseInto("BEHAVIOUR b\nLIST l 5\nACTION ActionStandStill {}\nSCORER ScorerHasTarget {\"points\": 5}\n", map));
        // A failed parse keeps the behaviour it had begun, so "b" is in the map.
        Assert.True(map.ContainsKey("b"));

        // an ACTION line without parameters still takes the SCORER after it
        BehaviourParser.ParseInto("BEHAVIOUR bare\nLIST l 5\nACTION ActionStandStill\nSCORER ScorerDefaultPoint {\"maxValue\": 100, \"steepness\": 1, \"points\": 10}\n", map);
        Assert.Single(map["bare"].ActionListAndTimeouts[0].a._actions);
    }

    private static MapArea Square(string name, string type, float x, float y)
    {
        // A named area of the given type whose outline is the 4 by 4 square with its low corner at
        // (x, y).
        return new MapArea { Name = name, Type = type, Bounds = new Rect2(x, y, x + 4, y + 4),
            Points = new List<Vec2> { new Vec2(x, y), new Vec2(x + 4, y), new Vec2(x + 4, y + 4), new Vec2(x, y + 4) } };
    }

    [Fact]
    public void MobsWalkAreasSpheresPathsAndBackOffWhenStuck()
    {
        string data = Data();
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        host.Map.Areas = new List<MapArea> { Square("pen", "x", 20, 70), Square("m1", "meadow", 60, 80), Square("m2", "meadow", 10, 10) };
        host.Map.Paths = new List<MapPath> { new MapPath { Name = "lane", Points = new List<Vec2> { new Vec2(30, 30), new Vec2(36, 30), new Vec2(36, 36) } } };
        // Each mob targets (x + 10, y) with range 1 and gets the name in its area, area type and
        // path fields, so each movement mode finds the one it reads.
        Entity Mob(float x, float y, ACAiControlled.AiMovementType type, string name = null)
        {
            var e = Place(host, "Gozomb", x, y);
            var ai = e.GetComponent<ACAiControlled>();
            ai.MovementType = type;
            ai.MovementJitter = 0;
            ai.MovementTargetPosition = new Vec2(x + 10, y);
            ai.MovementInRange = 1;
            ai.MovementArea = ai.MovementAreaType = ai.MovementPath = name;
            return e;
        }
        // The mob starts outside the pen (x 20 to 24, y 70 to 74) and must end near its middle,
        // (22, 72).
        var area = Mob(30, 72, ACAiControlled.AiMovementType.AI_MOVE_AREA, "pen");
        // outside every "meadow" the mob heads for the nearest one
        var type = Mob(55, 80, ACAiControlled.AiMovementType.AI_MOVE_AREA_TYPE, "meadow");
        // The sphere mob must end near its target position, 10 east of where it started.
        var sphere = Mob(65, 20, ACAiControlled.AiMovementType.AI_MOVE_SPHERE);
        // The path mob must end on the lane's last point, (36, 36).
        var path = Mob(29, 30, ACAiControlled.AiMovementType.AI_MOVE_PATH, "lane");
        var stuck = Mob(80, 60, ACAiControlled.AiMovementType.AI_MOVE_POSITION);
        Run(host, 20);
        // walking east (+x) it gets stuck: with one unstuck try it backs off AiUnstuckDistance (3) west, then idles
        var stuckAt = PositionHelper.GetPosition(stuck);
        // Twenty ticks of walking toward (90, 60) come first; the stuck flag and an idle order
        // follow.
        stuck.GetComponent<ACMovementDirectional>().IsStuck = true;
        stuck.GetComponent<ACAiControlled>().MovementType = ACAiControlled.AiMovementType.AI_MOVE_IDLE;

        Run(host, 130);
        Assert.True(PositionHelper.GetPosition(area).DistTo(new Vec2(22, 72)) < 3);
        Assert.True(PositionHelper.GetPosition(type).DistTo(new Vec2(62, 82)) < 3);
        Assert.True(PositionHelper.GetPosition(sphere).DistTo(new Vec2(75, 20)) < 1.5f);
        Assert.True(PositionHelper.GetPosition(path).DistTo(new Vec2(36, 36)) < 0.5f);
        Assert.True(PositionHelper.GetPosition(stuck).DistTo(stuckAt - new Vec2(3, 0)) < 0.5f);
    }

    [Fact]
    public void UtilityActionsFleeKeepRangeStandBuffDebuffHealAndPickRangedTargets()
    {
        string data = Data();
        File.AppendAllText(Path.Combine(data, "skills.ini"), "[rage]\nId = 3\nName = Rage\nCastTime = 0\nCooldown = 1\nEnergyCost = 0\nRange = 5\nAchievesGoal = POSBUFF\n"
            + "[curse]\nId = 4\nName = Curse\nCastTime = 0\nCooldown = 1\nEnergyCost = 0\nRange = 5\nAchievesGoal = NEGBUFF\n"
            + "[maul]\nId = 5\nName = Maul\nCastTime = 0\nCooldown = 1\nEnergyCost = 0\nRange = 1.5\nAchievesGoal = MAXDPS\n");
        // Prefix for the fighting behaviours: list s searches a target within 12, and a new list m
        // then receives the action that follows.
        string search = "ACTION ActionSearchForTarget {\"range\": 12}\nSCORER ScorerDefaultPoint {\"maxValue\": 100, \"steepness\": 1, \"points\": 10}\nLIST m 5\n";
        var behaviours = new Dictionary<string, string> {
            ["flee"] = search + "ACTION ActionFlee {}", ["keep"] = search + "ACTION ActionKeepRange {\"targetRange\": 4}",
            ["still"] = search + "ACTION ActionStandStill {}", ["debuff"] = search + "ACTION ActionDebuffTarget {}",
            ["dps"] = search + "ACTION ActionMaximizeDPS {}", ["spike"] = search + "ACTION ActionDamageSpike {\"range\": 2}",
            ["buff"] = "ACTION ActionBuffSelf {}", ["heal"] = "ACTION ActionHealSelf {}", ["ranged"] = "ACTION ActionSearchForRangedTarget {\"range\": 10}",
        };
        File.AppendAllText(Path.Combine(data, "utility_ai_behaviour.txt"), string.Concat(behaviours.Select(b => "BEHAVIOUR " + b.Key + "\nLIST s 5\n" + b.Value
            + "\nSCORER ScorerDefaultPoint {\"maxValue\": 100, \"steepness\": 1, \"points\": 10}\n")));
        foreach (string b in behaviours.Keys)
        {
            // "*" replaces the skill list 1,2, and the casts checked below include ids 3 to 5.
            File.WriteAllText(Path.Combine(data, "templates", "U" + b + ".ini"), Npc.Replace("1,2", "*") + b + "\n");
        }
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        var said = new List<string>();
        EventBus.AddListener<int, Entity, string>(EventBusEvent.SEND_LOCAL_CHAT, (d, e, text) => said.Add(e.Id + " " + text));
        var player = All(host, "Character")[0];
        var p = PositionHelper.GetPosition(player);
        // The units stand around the player: flee 3 east, keep 8 west, still 6 north, debuff 3
        // south, dps and spike diagonally next to it, and the others far away.
        var u = new Dictionary<string, Entity> {
            ["flee"] = Place(host, "Uflee", p.X + 3, p.Y), ["keep"] = Place(host, "Ukeep", p.X - 8, p.Y), ["still"] = Place(host, "Ustill", p.X, p.Y + 6),
            ["debuff"] = Place(host, "Udebuff", p.X, p.Y - 3), ["dps"] = Place(host, "Udps", p.X + 1, p.Y + 1), ["spike"] = Place(host, "Uspike", p.X - 1, p.Y - 1),
            ["buff"] = Place(host, "Ubuff", 20, 20), ["heal"] = Place(host, "Uheal", 20, 25), ["ranged"] = Place(host, "Uranged", 20, 80),
        };
        u["heal"].GetComponent<ACCharacter>().HealthCurrent = 100;
        // A plain character stands 1 from the ranged unit and a bow-armed one 4 away; the search
        // must choose the archer.
        Place(host, "Character", 21, 80);
        var archer = Place(host, "Character", 24, 80);
        archer.GetComponent<ACCharacter>().Weapon = WeaponType.BOW;

        var events = Run(host, 120);
        float Dist(string b) => PositionHelper.GetPosition(u[b]).DistTo(p);
        // The flee unit must end beyond 10 from the player, keep at 4 ± 0.5, still unmoved at 6
        // and spike within 2.2.
        Assert.True(Dist("flee") > 10);
        Assert.True(Math.Abs(Dist("keep") - 4) < 0.5f);
        Assert.True(Math.Abs(Dist("still") - 6) < 0.1f);
        Assert.True(Dist("spike") < 2.2f);
        // Each unit listed must have started exactly one distinct skill: buff rage (3), debuff
        // curse (4), heal mend (2), dps maul (5) and spike bite (1).
        var casts = new Dictionary<string, int> { ["buff"] = 3, ["debuff"] = 4, ["heal"] = 2, ["dps"] = 5, ["spike"] = 1 };
        foreach (var c in casts)
        {
            Assert.Equal(new[] { c.Value }, events.Where(e => e.Type == GameEvent.GameEventType.START_SKILL && e.EntityId == u[c.Key].Id).Select(e => e.SkillId).Distinct());
        }
        Assert.Contains(u["debuff"].Id + " Debuffs!", said);
        Assert.Contains(u["heal"].Id + " I need healing...", said);
        Assert.Contains(u["dps"].Id + " Gotcha!", said);
        Assert.Same(archer, u["ranged"].GetComponent<ACUtilityAi>().AttackTargetEntity);
    }
}
