/*
 * Runs server world simulations on a copy of the shipped data, with extra template, skill or
 * script text appended for each test. The tests cover knock-outs and lives, effects and casting,
 * thirst, the sand storm, object health, decay and lifetimes, XP and party sharing, playtime
 * ranks, respawn, and life recharge. Each test builds its own ServerHost with Start, places
 * entities with Place, then advances ticks with Run from WorldData and inspects the returned game
 * events and the components. Components are changed directly between runs to force the state that
 * each step needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis;
using Assets.Code.Systems;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Skill;
using SelleMex.Game.Helpers;
using Xunit;
using T = SelleMex.Data.GameEvent.GameEventType;
using static WorldData;

[Collection("world")]
public class CharacterTests
{
    /// <summary>A world on a copy of the shipped data with (file, text) pairs appended, e.g. templates.</summary>
    private static ServerHost Start(params string[] files)
    {
        string data = WorldData.Copy();
        // Arguments come in (file, text) pairs; a trailing file name without text is skipped by
        // the i + 1 bound.
        for (int i = 0; i + 1 < files.Length; i += 2)
        {
            File.AppendAllText(Path.Combine(data, files[i]), files[i + 1]);
        }
        // The save path lies inside the per-test copy, next to the appended data.
        return new ServerHost(data, Path.Combine(data, "world.sav"));
    }

    private static Entity Place(ServerHost host, string template, float x, float y)
    {
        var e = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, template);
        // Position is set through PositionHelper with the world's tick count and its ASFarseer
        // system, the same helper the tests use to read positions back.
        PositionHelper.TeleportToPosition(e, new Vec2(x, y), host.World.TicksSinceLastRestart,
            host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>(), false, true);
        return e;
    }

    private static bool Has(List<GameEvent> events, T type, Entity e)
    {
        // Matches on entity id as well, so the same event type for another entity does not count.
        return events.Any(ev => ev.Type == type && ev.EntityId == e.Id);
    }

    [Fact]
    public void KnockOutTakesALifeAndGetsUpOnlyWithLivesLeft()
    {
        // The Lua callbacks only mark the script context, so Context.Has shows which of them ran.
        var host = Start("scripts.lua", "function on_dead(killer) context.dead = true end\nfunction on_up(ko) context.ko = ko end\n");
        var e = Place(host, "Character", 20, 20);
        var script = new ACScript { CallbackOnDead = "on_dead", CallbackOnGettingUp = "on_up" };
        e.AddComponent(script);
        var cha = e.GetComponent<ACCharacter>();
        cha.HasLimitedLives = true;
        cha.LivesLeft = 1;
        cha.ReviveTime = 0.2f;
        // With one life left and health at 0, the next ticks knock the character out and spend
        // that life.
        cha.HealthCurrent = 0;

        var events = Run(host, 3);
        Assert.True(Has(events, T.KO_CHARACTER, e));
        Assert.True(cha.IsDead);
        Assert.Equal(0, cha.LivesLeft);
        Assert.Equal(1, cha.DailyKoCounter);
        Assert.Equal(0, cha.HealthCurrent);
        Assert.True(script.Context.Has("dead"));
        // With LivesLeft at 0, Resurrect does not bring the character back.
        host.World.EntityWorld.SystemManager.GetSystem<ASCharacterRegs>().Resurrect(host.World.EntityWorld, e, cha, host.World);
        Assert.True(cha.IsDead);

        // Giving a life back lets the 0.2 s ReviveTime pass within three ticks, so the character
        // gets up and on_up runs.
        cha.LivesLeft = 1;
        events = Run(host, 3);
        Assert.True(Has(events, T.GET_UP_CHARACTER, e));
        Assert.False(cha.IsDead);
        Assert.True(cha.IsGettingUp);
        Assert.True(script.Context.Has("ko"));
    }

    [Fact]
    public void EffectChangesStatsUntilItExpiresAndStunInterruptsACast()
    {
        // Skill 2 has a 5 s cast and no energy cost, so a cast started below is still running
        // after one tick.
        var host = Start("skills.ini", "[brew]\nId = 2\nName = Brew\nCastTime = 5\nCooldown = 1\nEnergyCost = 0\n");
        var e = Place(host, "Character", 20, 20);
        var cha = e.GetComponent<ACCharacter>();
        var gameEvents = host.World.EntityWorld.SystemManager.GetSystem<ASGameEvent>();
        float speed = cha.MoveSpeedEffectiveWithoutDirection;

        // The snare ends 0.3 s after the current clock time, and its speed cut shows immediately,
        // before any tick.
        ASCharacterEffects.AddEffect(host.World, e, cha, EffectType.SNARE, host.World.Clock.Time + 0.3, 0.5f, null, null, gameEvents);
        Assert.Equal(1, ASCharacterEffects.CountEffects(host.World, e, cha, EffectType.SNARE));
        Assert.True(cha.MoveSpeedEffectiveWithoutDirection < speed);
        // Five ticks of 0.1 s outlast the 0.3 s snare, so both the add and remove events appear
        // and speed is back to the value read before.
        var events = Run(host, 5);
        Assert.True(Has(events, T.ADD_EFECT, e));
        Assert.True(Has(events, T.REMOVE_EFFECT, e));
        Assert.Equal(speed, cha.MoveSpeedEffectiveWithoutDirection);
        Assert.Equal(0, ASCharacterEffects.CountEffects(host.World, e, cha, EffectType.SNARE));

        cha.RequestCastStart(2, host.World.TicksSinceLastRestart, new SkillTargetInfo { IsSelf = true });
        Run(host, 1);
        Assert.True(cha.IsCasting);
        // The stun ends the cast at once, but the interrupt event is only emitted on the following
        // tick.
        ASCharacterEffects.AddEffect(host.World, e, cha, EffectType.STUN, host.World.Clock.Time + 1, 1, null, null, gameEvents);
        Assert.False(cha.IsCasting);
        Assert.True(Has(Run(host, 1), T.INTERRUPT_SKILL, e));
    }

    [Fact]
    public void ThirstComesWhenTheTimerRunsOutAndGoesWhenRefilled()
    {
        var host = Start();
        // The single Traveller in the shipped world is the character whose ACThirst is tested.
        var e = host.World.EntityWorld.EntityManager.ActiveEntities.Single(it => it.GetComponent<ACTemplate>()?.Template == "Traveller");
        var cha = e.GetComponent<ACCharacter>();
        var thirst = e.GetComponent<ACThirst>();

        // Over 25 ticks the thirst timer runs out and the THIRST effect is added, which makes
        // health degenerate.
        var events = Run(host, 25);
        Assert.True(Has(events, T.ADD_EFECT, e));
        Assert.Equal(1, ASCharacterEffects.CountEffects(host.World, e, cha, EffectType.THIRST));
        Assert.True(cha.HealthDeregModByEffect < 0);

        // Refilling the timer removes the effect on the next tick.
        thirst.TimeLeft = thirst.TimeMax;
        events = Run(host, 1);
        Assert.Contains(events, ev => ev.Type == T.REMOVE_EFFECT && ev.Effect == EffectType.THIRST);
        Assert.Equal(0, ASCharacterEffects.CountEffects(host.World, e, cha, EffectType.THIRST));

        // Over five ticks at 0 health the character ends dead or getting up, and its thirst timer
        // stays at TimeMax.
        cha.HealthCurrent = 0;
        Run(host, 5);
        Assert.True(cha.IsDeadOrGettingUp);
        Assert.Equal(thirst.TimeMax, thirst.TimeLeft);
    }

    [Fact]
    public void SandStormShrinksTheSafeAreaAndHitsWhatIsOutside()
    {
        // The storm closes from the 0..100 square toward 40..60 over Duration 4. Ruin is deleted
        // when the storm reaches it, while Shrine only loses its bind point.
        var host = Start("templates/Storm.ini", "[ACSandStorm]\nSafeAreaMax = 0,0,100,100\nSafeAreaMin = 40,40,60,60\nDuration = 4\nEffectFactor = 5\n",
            "templates/Ruin.ini", "[ACReactToSandStorm]\nDeleteWhenInStorm = true\n[ACFarseer]\nInitialRadius = 0.5\n",
            "templates/Shrine.ini", "[ACReactToSandStorm]\nDeleteComponentBindPoint = true\n[ACBindPoint]\n[ACFarseer]\nInitialRadius = 0.5\n");
        host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "Storm");
        // (10,12) lies outside the shrinking box and gets the storm effect; (50,45) stays inside
        // 40..60 and does not.
        var outside = Place(host, "Character", 10, 12);
        var inside = Place(host, "Character", 50, 45);
        // Ruin and Shrine sit near opposite corners, which the storm has passed after 25 ticks.
        var ruin = Place(host, "Ruin", 5, 95);
        var shrine = Place(host, "Shrine", 95, 5);

        var events = Run(host, 25);
        Assert.Contains(events, ev => ev.Type == T.ADD_EFECT && ev.Effect == EffectType.WORLD_END_STORM && ev.EntityId == outside.Id);
        Assert.DoesNotContain(events, ev => ev.Type == T.ADD_EFECT && ev.Effect == EffectType.WORLD_END_STORM && ev.EntityId == inside.Id);
        // Lookup by unique id returns null once the entity has been deleted.
        Assert.Null(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(ruin.UniqueId));
        Assert.False(shrine.HasComponent<ACBindPoint>());
        var storm = host.World.EntityWorld.EntityManager.ActiveEntities.Single(it => it.HasComponent<ACSandStorm>()).GetComponent<ACSandStorm>();
        // Both edges have moved part of their 40-unit path: left from 0 toward 40 and top from 100
        // toward 60.
        Assert.InRange(storm.tmpLastCalculatedStormLeft, 15, 25);
        Assert.InRange(storm.tmpLastCalculatedStormTop, 75, 85);
    }

    [Fact]
    public void ObjectHealthDiesAtZeroAndRevivesAtItsPercentage()
    {
        var host = Start("templates/Crate.ini", "[ACHealth]\nHealthMax = 100\nHealthCurrent = 100\nReviveAtPercentageHp = 0.5\n[ACFarseer]\nInitialRadius = 0.5\n");
        var e = Place(host, "Crate", 30, 30);
        var health = e.GetComponent<ACHealth>();

        // Health below zero is clamped to 0 when the knock-out is processed.
        health.HealthCurrent = -20;
        var events = Run(host, 1);
        Assert.True(Has(events, T.KO_HEALTH, e));
        Assert.True(health.IsDead);
        Assert.Equal(0, health.HealthCurrent);

        // ReviveAtPercentageHp 0.5 of HealthMax 100 is 50, so setting 60 revives the object on the
        // next tick.
        health.HealthCurrent = 60;
        events = Run(host, 1);
        Assert.True(Has(events, T.GET_UP_HEALTH, e));
        Assert.False(health.IsDead);
    }

    [Fact]
    public void DecayLifetimeEnforcedLivesAndColourChange()
    {
        // Bones decay 0.3 after becoming empty and Spark lives for 0.3. Rules enforces three
        // lives, and Lamp fades toward a destination colour.
        var host = Start("templates/Bones.ini", "[ACDecay]\nDeathAgeEmpty = 0.3\n[ACFarseer]\nInitialRadius = 0.5\n",
            "templates/Spark.ini", "[ACLifetime]\nTimeLeft = 0.3\n",
            "templates/Rules.ini", "[ACEnforceCharacterSettings]\nEnforceLivesMax = true\nLivesMax = 3\n",
            "templates/Lamp.ini", "[ACColor]\n[ACDestinationColor]\n[ACFarseer]\nInitialRadius = 0.5\n");
        var bones = Place(host, "Bones", 30, 30);
        var spark = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "Spark");
        host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "Rules");
        var player = Place(host, "Character", 20, 20);
        // The character is marked as a player before the first tick, after which the enforced
        // lives of Rules are checked.
        player.GetComponent<ACCharacter>().IsPlayerCharacter = true;
        var lamp = Place(host, "Lamp", 25, 25);
        lamp.GetComponent<ACDestinationColor>().DestinationColor = new Col4(1, 0.5f, 0);

        // Counts entities that have a colour but no destination colour, which leaves the lamp
        // itself out.
        int Particles() => host.World.EntityWorld.EntityManager.ActiveEntities.Count(e => e.HasComponent<ACColor>() && !e.HasComponent<ACDestinationColor>());
        Run(host, 1);
        // a tick of 0.1 s moves the colour 0.01 toward its target
        var color = lamp.GetComponent<ACColor>().Color;
        Assert.InRange(color.R, 0.008f, 0.01f);
        Assert.InRange(color.G, 0.004f, 0.005f);
        Assert.True(player.GetComponent<ACCharacter>().HasLimitedLives);
        Assert.Equal(3, player.GetComponent<ACCharacter>().LivesLeft);

        // Five more ticks pass the 0.3 lifetimes, so the bones and the spark are gone.
        Run(host, 5);
        Assert.Null(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(bones.UniqueId));
        Assert.Null(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(spark.UniqueId));
        // no fade has completed yet, so no particle; one that completes spawns one
        Assert.Equal(0, Particles());
        lamp.GetComponent<ACDestinationColor>().DestinationColor = lamp.GetComponent<ACColor>().Color;
        Run(host, 1);
        Assert.Equal(1, Particles());
    }

    /// <summary>
    /// Mob is a 100-health character that grants XP for damage and for the last hit and records its
    /// damage sources.
    /// </summary>
    private const string Mob = "[ACCharacter]\nHealthBaseMax = 100\nHealthCurrent = 100\n[ACXpGain]\nXpPerDamageFactor = 1\nXpPerLastHit = 30\n[ACDamageStats]\n[ACFarseer]\nInitialRadius = 0.5\n";

    [Fact]
    public void DamageAndKillGiveXpLevelUpAndShareWithTheParty()
    {
        var host = Start("templates/Mob.ini", Mob);
        var progression = host.World.EntityWorld.SystemManager.GetSystem<ASProgression>();
        var player = Place(host, "Character", 20, 20);
        var friend = Place(host, "Character", 22, 20);
        var stranger = Place(host, "Character", 20, 22);
        var mob = Place(host, "Mob", 21, 21);
        Run(host, 1);
        var party = host.World.EntityWorld.SystemManager.GetSystem<ASParty>();
        // The player creates a party and the friend joins it; the stranger stays outside and must
        // gain nothing.
        party.PartyEnter(friend, friend.GetComponent<ACCharacter>(), party.PartyCreate(player, player.GetComponent<ACCharacter>()));

        // Reporting 60 damage from the player credits XP at once, 100 to 120 in total, but the
        // level-up event only comes with the next tick.
        progression.NotifyDamage(mob, mob.GetComponent<ACCharacter>(), 60, player.UniqueId);
        var exp = player.GetComponent<ACExperience>();
        Assert.InRange(exp.XpTotal, 100, 120);
        var events = Run(host, 1);
        Assert.True(Has(events, T.LEVELUP, player));
        Assert.Equal(2, exp.Level);
        var info = SelleMex.Data.Data.Deserialize<LevelUpInfo>(events.First(ev => ev.Type == T.LEVELUP).Payload);
        Assert.Equal(2, info.Level);

        // Naming the player as the last damage source and zeroing health makes the next tick a
        // kill. The player gains 30 to 60 more XP and the party member gets a share too.
        mob.GetComponent<ACDamageStats>().LastDamageSourceEntityUniqueId = player.UniqueId;
        mob.GetComponent<ACCharacter>().HealthCurrent = 0;
        float before = exp.XpTotal;
        events = Run(host, 1);
        Assert.True(Has(events, T.KO_CHARACTER, mob));
        Assert.True(Has(events, T.EXPERIENCE, friend));
        Assert.InRange(exp.XpTotal - before, 30, 60);
        Assert.InRange(friend.GetComponent<ACExperience>().XpTotal, 30, 60);
        Assert.Equal(0, stranger.GetComponent<ACExperience>().XpTotal);

        // the last level (3) is reached, and XP gained after it keeps the last level's window
        progression.GainXp(player, exp, ASProgression.XpType.ACTIVITIES, 200);
        Assert.True(Has(Run(host, 1), T.LEVELUP, player));
        Assert.Equal(3, exp.Level);
        progression.GainXp(player, exp, ASProgression.XpType.ACTIVITIES, 50);
        Run(host, 1);
        Assert.Equal(3, exp.Level);
        Assert.Equal(300, exp.XpNextLevelTmp);
    }

    [Fact]
    public void PlaytimeCountsMinutesAndRankOrdersPlayers()
    {
        var host = Start();
        // Three players with playtime totals of 20000, 10000 and 100 are placed side by side.
        var players = new[] { 20000, 10000, 100 }.Select((playtime, i) =>
        {
            var e = Place(host, "Character", 20 + 2 * i, 20);
            e.AddComponent(new ACAccount { PlaytimeTotal = playtime });
            e.AddComponent(new ACRank());
            return e;
        }).ToList();

        // 600 ticks of 0.1 s add 60 to each total and to the per-character count.
        Run(host, 600);
        Assert.Equal(20060, players[0].GetComponent<ACAccount>().PlaytimeTotal);
        Assert.Equal(60, players[2].GetComponent<ACAccount>().PlaytimeCharacter);
        // Ranks follow playtime order: RANK_APP for the highest, then RANK_A, and RANK_C with
        // IsForceC for the lowest.
        Assert.Equal(new[] { ACRank.RankType.RANK_APP, ACRank.RankType.RANK_A, ACRank.RankType.RANK_C },
            players.Select(e => e.GetComponent<ACRank>().Rank));
        Assert.True(players[2].GetComponent<ACRank>().IsForceC);
    }

    [Fact]
    public void RespawnLeavesLeftoversAvoidsACampedBindPointAndFallsBackToSpawnPoints()
    {
        // Packer leaves a Sack as leftovers and starts with water in its inventory. Shrine is a
        // bind point and Gate a spawn point.
        var host = Start("templates/Shrine.ini", "[ACBindPoint]\n[ACFarseer]\nInitialRadius = 0.5\n",
            "templates/Gate.ini", "[ACSpawnPoint]\n[ACFarseer]\nInitialRadius = 0.5\n",
            "templates/Sack.ini", "[ACItemContainer]\nInitialItemContainerType = OTHER\n[ACFarseer]\nInitialRadius = 0.5\n",
            "templates/Packer.ini", "[ACCharacter]\nHealthBaseMax = 300\nLeftoversTemplate = Sack\n[ACFarseer]\nInitialRadius = 0.125\n"
                + "[ACItemContainer]\nInitialItemContainerType = INVENTORY\nInitialContentItemIds = water\n");
        var camped = Place(host, "Shrine", 80, 80);
        var other = Place(host, "Shrine", 20, 80);
        var e = Place(host, "Packer", 81, 80);
        var cha = e.GetComponent<ACCharacter>();
        // The character is bound to the shrine it stands next to, (81,80) beside (80,80), so that
        // shrine counts as camped.
        cha.RespawnBoundToEntityUniqueId = camped.UniqueId;
        cha.HealthCurrent = 0;
        Run(host, 1);

        // Respawn moves the character near the other shrine at (20,80), leaves a Sack with the
        // water where it died, restores full health and keeps the binding.
        host.World.EntityWorld.SystemManager.GetSystem<ASCharacterRegs>().Respawn(e, cha, host.World, true, false, false);
        Assert.True(PositionHelper.GetPosition(e).DistTo(new Vec2(20, 80)) < 3);
        var sack = host.World.EntityWorld.EntityManager.ActiveEntities.Single(it => it.GetComponent<ACTemplate>()?.Template == "Sack");
        Assert.True(PositionHelper.GetPosition(sack).DistTo(new Vec2(81, 80)) < 1);
        var items = host.World.EntityWorld.SystemManager.GetSystem<Game.ASItems>();
        Assert.Equal("water", Assert.Single(items.EnumContainerContent(items.GetContainer(sack.GetComponent<ACItemContainer>()))).b.IniFileId);
        Assert.Equal(cha.HealthMax, cha.HealthCurrent);
        Assert.Equal(camped.UniqueId, cha.RespawnBoundToEntityUniqueId);

        // With no bind points left, respawn falls back to the Gate spawn point placed at (50,20).
        camped.RemoveComponent<ACBindPoint>();
        other.RemoveComponent<ACBindPoint>();
        Place(host, "Gate", 50, 20);
        Run(host, 1);
        host.World.EntityWorld.SystemManager.GetSystem<ASCharacterRegs>().Respawn(e, cha, host.World, false, false, false);
        Assert.True(PositionHelper.GetPosition(e).DistTo(new Vec2(50, 20)) < 3);
    }

    [Fact]
    public void LivesRechargeUpToTheCapOfTheAccountProfile()
    {
        var host = Start();
        var e = Place(host, "Character", 20, 20);
        var account = new ACAccount { PlaytimeTotal = 0 };
        e.AddComponent(account);
        // Below 100 playtime the noob profile applies: at most 2 lives, with one back after a
        // timeout of 1. At 100 or more the normal profile allows 5, with a timeout of 1000.
        e.AddComponent(new ACLimitedLives { NoobAccountPlaytimeThreshold = 100, NoobLivesMax = 2, NoobLivesLeftRecharge = 1, NoobLivesLeftRechargeTimeout = 1,
            NormalLivesMax = 5, NormalLivesLeftRecharge = 1, NormalLivesLeftRechargeTimeout = 1000 });
        var cha = e.GetComponent<ACCharacter>();
        cha.HasLimitedLives = true;

        // After 35 ticks the lives stand at the cap of 2, with one system message sent for each
        // life.
        var events = Run(host, 35);
        Assert.Equal(2, cha.LivesMax);
        Assert.Equal(2, cha.LivesLeft);
        Assert.Equal(2, events.Count(ev => ev.Type == T.SYSMSG_TO_ENTITY));

        // Switching to the normal profile raises the cap to 5 at once, but with a 1000 timeout no
        // life is added in one tick.
        account.PlaytimeTotal = 100;
        Run(host, 1);
        Assert.Equal(5, cha.LivesMax);
        Assert.Equal(2, cha.LivesLeft);
    }
}
