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

[Collection("world")]
public class AiTests
{
    private const string Npc = "[ACCharacter]\nHealthCurrent = 300\nHealthBaseMax = 300\nEnergyCurrent = 300\nEnergyBaseMax = 300\nMoveSpeedBase = 2\n"
        + "CurrentMaxSpeed = 2\nMoveSpeedEffectiveWithoutDirection = 2\nMovementDirectionSectorModifiers = 1,1,0.9,0.9,0.75\n[ACFarseer]\nInitialMass = 1000\n"
        + "InitialRadius = 0.125\nInitialCollisionCategory = CharacterCategory\nInitialCollidesWithCategory = CharacterCollidesWithSoft\n"
        + "[ACMovementDirectional]\n[ACAiControlled]\nInitialSkillIds = 1,2\nMovementJitter = 0\n[ACUtilityAi]\nCombatRange = 1\nCastRange = 1.5\nBehavior = ";

    // The shipped data with free skills: bite (ATTACK) and mend (HEAL).
    private static string Data()
    {
        string data = WorldData.Copy();
        File.WriteAllText(Path.Combine(data, "skills.ini"), "[bite]\nId = 1\nName = Bite\nCastTime = 0\nCooldown = 1\nEnergyCost = 0\nRange = 1.5\n"
            + "AchievesGoal = ATTACK\nOnCast = bite_on_cast\n[mend]\nId = 2\nName = Mend\nCastTime = 0\nCooldown = 1\nEnergyCost = 0\nRange = 5\nAchievesGoal = HEAL\n");
        return data;
    }

    private static List<GameEvent> Run(ServerHost host, int ticks)
    {
        return Enumerable.Range(0, ticks).SelectMany(i => host.Tick()).ToList();
    }

    private static List<Entity> All(ServerHost host, string template)
    {
        return host.World.EntityWorld.EntityManager.ActiveEntities.Where(e => e.GetComponent<ACTemplate>()?.Template == template).ToList();
    }

    private static Entity Place(ServerHost host, string template, float x, float y)
    {
        var e = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, template);
        PositionHelper.TeleportToPosition(e, new Vec2(x, y), 0, host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>());
        return e;
    }

    [Fact]
    public void CampMobsChaseBiteAndAreReplacedWhenDead()
    {
        string data = Data();
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        Run(host, 40);
        var camp = All(host, "MobCamp")[0].GetComponent<ACMobSpawn>();
        var player = All(host, "Character")[0];
        var mobs = All(host, "Gozomb");
        Assert.Equal(camp.SpawnedUniqueIds.OrderBy(u => u), mobs.Select(m => m.UniqueId).OrderBy(u => u));
        Assert.Equal(2, mobs.Count);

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
        Assert.True(PositionHelper.GetPosition(mobs[0]).DistTo(PositionHelper.GetPosition(player)) < 2.5f);
        Assert.True(mobs[0].GetComponent<ACCharacter>().LookAt.DistTo(PositionHelper.GetPosition(player)) <= 1.01f);

        mobs[1].GetComponent<ACCharacter>().HealthCurrent = 0;
        Run(host, 80);
        Assert.Null(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(mobs[1].UniqueId));
        Assert.Equal(2, All(host, "Gozomb").Count);
        Assert.DoesNotContain(mobs[1].UniqueId, camp.SpawnedUniqueIds);
    }

    [Fact]
    public void MobWithoutWatcherFreezesAndGraphMoveWalksTheBackgroundPath()
    {
        string data = Data();
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        host.Map.Graphs = new List<MapGraph> { new MapGraph { Name = "roads" } };
        var walker = Place(host, "Gozomb", 50, 50);
        var ai = walker.GetComponent<ACAiControlled>();
        ai.MovementType = ACAiControlled.AiMovementType.AI_MOVE_GRAPH;
        ai.MovementArea = "roads";
        ai.MovementJitter = 0;
        ai.MovementTargetPosition = new Vec2(60, 55);
        var sleeper = Place(host, "Gozomb", 40, 45);
        // the path comes from a background job; every grid cell counts as watched for the first
        // WatcherTickTimeout ticks
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while ((ai.tmpGraphPath == null || host.World.Clock.Ticks < 20) && clock.ElapsedMilliseconds < 10000)
        {
            host.Tick();
            System.Threading.Thread.Sleep(5);
        }
        var sai = sleeper.GetComponent<ACAiControlled>();
        sai.IsInactiveIfNoPlayerIsAround = true;
        sai.MovementType = ACAiControlled.AiMovementType.AI_MOVE_POSITION;
        sai.MovementTargetPosition = new Vec2(35, 40);
        var frozenAt = PositionHelper.GetPosition(sleeper);

        Run(host, 100);
        Assert.True(PositionHelper.GetPosition(walker).DistTo(new Vec2(60, 55)) < 1.5f);
        Assert.True(PositionHelper.GetPosition(sleeper).DistTo(frozenAt) < 0.1f);

        All(host, "Character")[0].AddComponent(new ACWatcher());
        Run(host, 100);
        Assert.True(PositionHelper.GetPosition(sleeper).DistTo(new Vec2(35, 40)) < 1.5f);
    }

    [Fact]
    public void UtilityAiRunsFileBehavioursAttacksAndHealsAllies()
    {
        string data = Data();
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
        var jailor = Place(host, "Character", 41, 35);
        jailor.GetComponent<ACName>().Name = "JAILOR";
        jailor.GetComponent<ACCharacter>().HealthCurrent = 100;
        var tester = Place(host, "Tester", 20, 20);

        var events = Run(host, 120);
        Assert.Equal(new[] { "combatActions", "movementActions" }, tester.GetComponent<ACUtilityAi>().ActionListExecutors.Select(x => x.Name));
        Assert.Same(player, brute.GetComponent<ACUtilityAi>().AttackTargetEntity);
        Assert.Contains(brute.Id + " Gotcha!", said);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.START_SKILL && e.EntityId == brute.Id && e.SkillId == 1);
        Assert.Same(jailor, healer.GetComponent<ACUtilityAi>().HealingTargetEntity);
        Assert.Contains(healer.Id + " You need healing...", said);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.START_SKILL && e.EntityId == healer.Id && e.SkillId == 2);
    }

    [Fact]
    public void BehaviourParserThrowsOnMalformedLines()
    {
        var map = new Dictionary<string, ASUtilityAi.Behaviour>();
        Assert.Throws<FormatException>(() => BehaviourParser.ParseInto("BEHAVIOUR b\nLIST l soon\n", map));
        Assert.Throws<ArgumentNullException>(() => BehaviourParser.ParseInto("BEHAVIOUR b\nLIST l 5\nACTION ActionNoSuch {}\n", map));
        Assert.Throws<NullReferenceException>(() => BehaviourParser.ParseInto("BEHAVIOUR b\nLIST l 5\nACTION ActionStandStill {}\nSCORER ScorerHasTarget {\"points\": 5}\n", map));
        Assert.True(map.ContainsKey("b"));
    }
}
