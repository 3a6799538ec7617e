/*
 * Checks skill casting and the Lua scripting around it. Each test appends skill definitions and
 * Lua to a copy of the shipped data through Start, spawns Fighter entities, and starts casts,
 * interactions or item commands. It then runs the host and compares what the Lua hooks said with
 * the expected order; the texts are collected into said by a SEND_LOCAL_CHAT listener. The
 * optional prepare callback lets a test add templates or rewrite map.bin before ServerHost reads
 * the data. Most assertions check the exact sequence of hook texts, so any change in when or in
 * what order hooks fire shows up as a list mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis;
using Artemis.System;
using Game;
using SelleMex.Data;
using SelleMex.Data.Item;
using SelleMex.Data.Skill;
using SelleMex.Data.Core;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;
using Xunit;
using static WorldData;

[Collection("world")]
public class SkillTests
{
    // A world on a copy of the shipped data with the given skills and Lua added.
    static ServerHost Start(string skillsIni, string skillsLua, List<string> said, string scriptsLua = "", string itemsLua = "", Action<string> prepare = null)
    {
        // skills.ini and skills.lua are appended to, so shipped skills such as Id 1 stay
        // available. scripts.lua and items.lua are replaced by the given text, which is empty by
        // default.
        string data = WorldData.Copy();
        File.AppendAllText(Path.Combine(data, "skills.ini"), skillsIni);
        File.AppendAllText(Path.Combine(data, "skills.lua"), skillsLua);
        File.WriteAllText(Path.Combine(data, "scripts.lua"), scriptsLua);
        File.WriteAllText(Path.Combine(data, "items.lua"), itemsLua);
        // a traveller that spatial queries find; its body categories are set as fields, since the
        // Initial* keys are applied by CreatePostProcess after the body is made
        File.WriteAllText(Path.Combine(data, "templates", "Fighter.ini"),
            File.ReadAllText(Path.Combine(data, "templates", "Traveller.ini"))
            .Replace("InitialCollisionCategory = CharacterCategory", "CollisionCategory = 24")
            .Replace("InitialCollidesWithCategory = CharacterCollidesWithSoft", "CollidesWithCategory = 39") + "\n[ACSpatialGridDynamic]\n");
        // prepare runs after all writes and before the host reads the data, so it may add
        // templates or rewrite map.bin.
        prepare?.Invoke(data);
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        // Registered after the host is built. Every local chat text, whoever says it, lands in
        // said in broadcast order.
        EventBus.AddListener<int, Entity, string>(EventBusEvent.SEND_LOCAL_CHAT, (d, e, text) => said.Add(text));
        return host;
    }

    /// <summary>
    /// Places a template entity at (x, y), passing tick 0 and false as the first flag to the
    /// teleport.
    /// </summary>
    static Entity Spawn(ServerHost host, string template, float x, float y)
    {
        var e = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, template);
        PositionHelper.TeleportToPosition(e, new Vec2(x, y), 0, host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>(), false, true);
        return e;
    }

    [Fact]
    public void CastRunsLuaHooksThatActOnTheWorld()
    {
        var said = new List<string>();
        // Zap (Id 2) has a 0.5 s cast time and costs 20 energy. Aura (Id 3) is a channel whose
        // toggle hook ends it by calling StopChanneling.
        var host = Start(@"
[zap]
Id = 2
Name = Zap
CastTime = 0.5
Cooldown = 3
EnergyCost = 20
CauseGlobalCooldown = 2
OnCastStart = zap_start
OnCast = zap_cast
OnCastCancel = zap_cancel
OnCastInterrupt = zap_interrupt
[aura]
Id = 3
Name = Aura
IsChannelingSkill = true
EnergyCost = 0
OnCast = aura_cast
OnChannelingToggled = aura_toggle
", @"
function zap_start(pos, target) Say(caster, 'start') end
function zap_cast(pos)
    for _, hit in ipairs(QueryEntitySphere(pos, 0.5)) do Damage(hit[1], 40) end
    Say(caster, 'cast')
end
function zap_cancel(pos) Say(caster, 'cancel') end
function zap_interrupt(pos) Say(caster, 'interrupt') end
function aura_cast(pos) Say(caster, 'channel') end
function aura_toggle(pos) Say(caster, 'toggle'); StopChanneling() end
", said);
        var cast = host.World.EntityWorld.SystemManager.GetSystem<ASCharacterCast>();
        var a = Spawn(host, "Fighter", 20, 20);
        var b = Spawn(host, "Fighter", 22, 20);
        var ca = a.GetComponent<ACCharacter>();
        // Belt order matters: the cooldown checks read index 0 for Id 2 and index 1 for Id 3.
        ca.SkillBelt.Skills.Add(new SkillCastStatus { Id = 2 });
        ca.SkillBelt.Skills.Add(new SkillCastStatus { Id = 3 });
        var cb = b.GetComponent<ACCharacter>();
        cb.SkillBelt.Skills.Add(new SkillCastStatus { Id = 2 });
        Run(host, 2);

        // channel: cast, then a toggle runs its hook, which stops the channel
        cast.RequestCastStart(a, 3, 0, new SkillTargetInfo());
        Run(host, 1);
        // IsChanneling must be set after one run and cleared after the toggle's run, which shows
        // that the StopChanneling in aura_toggle took effect.
        Assert.True(ca.IsChanneling);
        cast.RequestCastToggle(a, 3);
        Run(host, 1);
        Assert.False(ca.IsChanneling);

        // cast at b: energy paid at start, damage at the look-at point after the cast time, cooldowns
        ca.LookAt = PositionHelper.GetPosition(b);
        cast.RequestCastStart(a, 2, 0, new SkillTargetInfo());
        var events = Run(host, 1);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.START_SKILL && e.SkillId == 2);
        // 300 − 20 = 280: the energy is paid when the cast starts, while b's health is still
        // untouched at 300.
        Assert.Equal(280, ca.EnergyCurrent);
        Assert.Equal(300, cb.HealthCurrent);
        events = Run(host, 5);
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.FINISH_SKILL && e.SkillId == 2);
        // After the cast time, the hook deals 40 to b: 300 − 40 = 260.
        Assert.Equal(260, cb.HealthCurrent);
        double now = host.World.Clock.Time;
        Assert.InRange(ca.SkillBelt.Skills[0].CooldownUntilGameTime - now, 1.5, 2);
        Assert.InRange(ca.SkillBelt.Skills[1].CooldownUntilGameTime - now, 2.5, 3);

        // b cancels (energy back, short cooldown), then the AI path starts a cast that is interrupted
        cast.RequestCastStart(b, 2, 0, new SkillTargetInfo());
        Run(host, 1);
        cast.RequestCastCancel(b, 2);
        Run(host, 1);
        Assert.False(cb.IsCasting);
        // Energy above 295, after b paid 20 at the start, shows the refund on cancel.
        Assert.True(cb.EnergyCurrent > 295);
        Run(host, 7);
        // This is the character's own RequestCastStart, not the system's. InterruptCast must then
        // run zap_interrupt rather than zap_cancel.
        cb.RequestCastStart(2, 0, new SkillTargetInfo());
        Run(host, 1);
        cast.InterruptCast(b, cb, host.World);
        Run(host, 6);
        // The full order: both aura hooks, a's start and cast, b's start and cancel, then b's
        // start and interrupt.
        Assert.Equal(new[] { "channel", "toggle", "start", "cast", "start", "cancel", "start", "interrupt" }, said);
    }

    [Fact]
    public void ProjectileTickerInvokeLaterAndTriggerCallBack()
    {
        var said = new List<string>();
        // volley_cast spawns four things at once: a projectile toward pos, a ticker of 3 calls 0.2
        // s apart, a delayed call after 0.5 s and a trigger of radius 1 at pos.
        var host = Start(@"
[volley]
Id = 2
Name = Volley
EnergyCost = 0
OnCast = volley_cast
", @"
function volley_cast(pos)
    SpawnProjectile(false, 0.1, 'dart', {caster_pos[1] + 0.5, caster_pos[2]}, pos, 4, 8, 'volley_hit', 1)
    SpawnTicker(caster_pos, nil, 3, 0.2, 'volley_tick')
    InvokeLater(caster_pos, nil, 0.5, 'volley_later')
    SpawnTrigger(pos, 1, 1, 'volley_enter')
end
function volley_hit(pos, target) Damage(target, 10); Say(caster, 'hit') end
function volley_tick(pos) Say(caster, 'tick') end
function volley_later(pos) Say(caster, 'later') end
function volley_enter(pos, who) Say(caster, 'enter') end
", said);
        var cast = host.World.EntityWorld.SystemManager.GetSystem<ASCharacterCast>();
        var a = Spawn(host, "Fighter", 20, 20);
        var b = Spawn(host, "Fighter", 23, 20);
        var ca = a.GetComponent<ACCharacter>();
        ca.SkillBelt.Skills.Add(new SkillCastStatus { Id = 2 });
        Run(host, 2);
        // Looking at b puts pos, and so the trigger, on b, which is why 'enter' is the first text.
        ca.LookAt = PositionHelper.GetPosition(b);
        cast.RequestCastStart(a, 2, 0, new SkillTargetInfo());
        Run(host, 3);
        Assert.Equal(new[] { "enter", "tick" }, said);
        Assert.Contains(host.World.EntityWorld.EntityManager.ActiveEntities, e => e.HasComponent<ACTicker>());
        var trigger = host.World.EntityWorld.EntityManager.ActiveEntities.Single(e => e.HasComponent<ACTrigger>());
        // Moving the trigger to (23, 25), 5 units from b, is checked by GetPosition. The expected
        // texts hold no second 'enter'.
        PositionHelper.TeleportToPosition(trigger, new Vec2(23, 25), 0, host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>(), false, true);
        Assert.Equal(new Vec2(23, 25), PositionHelper.GetPosition(trigger));
        var events = Run(host, 12);
        // the projectile hit b, the ticker called back 3 times and is gone, InvokeLater ran
        Assert.Equal(new[] { "enter", "tick", "tick", "later", "tick", "hit" }, said);
        // The projectile's hook deals its 10 to b, seen as a DAMAGE event carrying b's id.
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.DAMAGE && e.EntityId == b.Id && e.Damage == 10);
        // By the end, neither the finished ticker nor the trigger is among the active entities.
        Assert.DoesNotContain(host.World.EntityWorld.EntityManager.ActiveEntities, e => e.HasComponent<ACTicker>() || e.HasComponent<ACTrigger>());
    }

    [Fact]
    public void EntityScriptSpawnsTicksInteractsTakesDamageAndDespawns()
    {
        var said = new List<string>();
        // Shrine is the Fighter template plus an ACScript section whose tick hook runs every 0.25
        // s. context keeps the count from one hook call to the next.
        var host = Start("", "", said, prepare: data => File.WriteAllText(Path.Combine(data, "templates", "Shrine.ini"),
            File.ReadAllText(Path.Combine(data, "templates", "Fighter.ini")) + @"
[ACScript]
CallbackSpawn = shrine_spawn
CallbackTick = shrine_tick
TimeoutTick = 0.25
CallbackGetInteraction = shrine_kind
CallbackDoInteraction = shrine_use
CallbackOnDamage = shrine_hurt
CallbackDespawn = shrine_despawn
"), scriptsLua: @"
function shrine_spawn(e) context.count = 0; Say(e, 'spawn') end
function shrine_tick(e) context.count = context.count + 1; Say(e, 'tick ' .. context.count) end
function shrine_kind(e, who) return 4 end
function shrine_use(e, who) Say(e, 'use'); DamageRaw(e, 5) end
function shrine_hurt(e, source, dmg) Say(e, 'hurt ' .. dmg) end
function shrine_despawn(e) Say(e, 'despawn ' .. context.count) end
", itemsLua: @"
function water_drink(actor, holder, container, item, stacks, id, param) Say(actor, 'drink ' .. stacks .. ' ' .. id .. ' ' .. param) end
");
        var shrine = Spawn(host, "Shrine", 20, 20);
        var visitor = Spawn(host, "Fighter", 21, 20);
        // Seven runs must yield two tick hooks. Numbers concatenated in Lua show up with '.0' in
        // the expected texts.
        Run(host, 7);
        var world = host.World;
        // The value returned by shrine_kind must make FindInteraction report USE for the visitor.
        Assert.Equal(InteractionType.USE, InteractionHelper.FindInteraction(world, visitor, visitor.GetComponent<ACCharacter>(), shrine));
        // The interaction runs shrine_use, whose DamageRaw of 5 must in turn call shrine_hurt with
        // 5.
        InteractionHelper.DoScriptedInteraction(world, visitor, visitor.GetComponent<ACCharacter>(), shrine);
        // Deleting the shrine runs its despawn hook, which still sees count 2.
        shrine.Delete();
        Run(host, 4);

        // an item context command runs its Lua function through the ItemSystem
        var items = world.EntityWorld.SystemManager.GetSystem<ASItems>();
        // Item definition 1 is changed in place on the shared blackboard, adding 'drink' as a
        // context command mapped to water_drink.
        var water = EntitySystem.BlackBoard.GetItemDefinitions().FindById(1);
        water.ContextMenuCommands = new List<string> { "drink" };
        water.OnContextMenuCommands = new Dictionary<string, string> { { "drink", "water_drink" } };
        var bag = items.CreateItemContainer(ItemContainerType.INVENTORY, visitor);
        var item = items.CreateItem(water, 2);
        items.AddItemIntoContainer(bag, item);
        // In the expected text, stacks 2 and id 'water' come from the item, and 'sip' is the param
        // string passed through.
        items.TryToExecuteItemContextCommand(visitor, visitor.GetComponent<ACCharacter>(), item, bag, "drink", "sip");
        Assert.Equal(new[] { "spawn", "tick 1.0", "tick 2.0", "use", "hurt 5.0", "despawn 2.0", "drink 2.0 water sip" }, said);
    }

    [Fact]
    public void AreaWithTwoMatchingMapAreasEntersOnceAndLeavesOnce()
    {
        var said = new List<string>();
        var host = Start("", "", said, @"
function pond_enter(e, who) Say(e, 'enter') end
function pond_leave(e, who) Say(e, 'leave') end
", "", data =>
        {
            // Two pond areas are written into the map: 2 by 2 squares centred on (30, 30) and (40,
            // 40), both of Type pond, which PondWatch matches.
            string file = Path.Combine(data, "map.bin");
            var map = SelleMex.Data.Data.Deserialize<SelleMex.Data.Map.Map>(File.ReadAllBytes(file));
            map.Areas = new[] { 30f, 40f }.Select(c => new SelleMex.Data.Map.MapArea
            {
                Name = "pond" + c, Type = "pond", Bounds = new Rect2(new Vec2(c, c), new Vec2(1, 1)),
                Points = new List<Vec2> { new Vec2(c - 1, c - 1), new Vec2(c + 1, c - 1), new Vec2(c + 1, c + 1), new Vec2(c - 1, c + 1) }
            }).ToList();
            File.WriteAllBytes(file, SelleMex.Data.Data.Serialize(map));
            File.WriteAllText(Path.Combine(data, "templates", "PondWatch.ini"),
                "[ACArea]\nMatchingAreaType = pond\nCallbackOnEnter = pond_enter\nCallbackOnLeave = pond_leave\nCheckTimeout = 0.1\n[ACScript]\n");
        });
        // PondWatch is created without a position. Its ACArea section sets CheckTimeout 0.1.
        host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "PondWatch");
        // The visitor starts inside the first pond and is later moved to (35, 35), outside both
        // squares. Exactly one enter and one leave are expected even though two areas match.
        var visitor = Spawn(host, "Fighter", 30, 30);
        Run(host, 10);
        PositionHelper.TeleportToPosition(visitor, new Vec2(35, 35), 0, host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>(), false, true);
        Run(host, 5);
        Assert.Equal(new[] { "enter", "leave" }, said);
    }

    [Fact]
    public void SmartQueryOrderRanksNonCharactersFirst()
    {
        var said = new List<string>();
        var host = Start(@"
[pick]
Id = 2
Name = Pick
EnergyCost = 0
OnCast = pick_cast
", @"
function pick_cast(pos)
    local t = QueryEntitySphereSmart(pos, 6, 1, false, 'nm')
    Say(caster, IsCharacter(t[1][1]) and 'character' or 'thing')
end
", said, prepare: data => File.WriteAllText(Path.Combine(data, "templates", "Barrel.ini"),
            "[ACHealth]\nHealthMax = 50\nHealthCurrent = 50\n[ACFarseer]\nInitialRadius = 0.3\n[ACSpatialGridDynamic]\n"));
        var a = Spawn(host, "Fighter", 20, 20);
        Spawn(host, "Fighter", 24, 20);
        Spawn(host, "Barrel", 26, 20);
        var ca = a.GetComponent<ACCharacter>();
        ca.SkillBelt.Skills.Add(new SkillCastStatus { Id = 2 });
        // pos is (24, 20): the second Fighter stands on it, the barrel is 2 away and a is 4 away,
        // all inside radius 6. Even so, the first result must be the barrel.
        ca.LookAt = new Vec2(24, 20);
        host.World.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().RequestCastStart(a, 2, 0, new SkillTargetInfo());
        Run(host, 2);
        Assert.Equal(new[] { "thing" }, said);
    }

    [Fact]
    public void SkillCallLeavesNoDimensionBehind()
    {
        var said = new List<string>();
        // No skill is added, so the cast uses Id 1 from the shipped skills.ini, already at index 0
        // of the Fighter's belt.
        var host = Start("", "", said);
        var chat = new List<string>();
        EventBus.AddListener<string>(EventBusEvent.SEND_GLOBAL_CHAT, chat.Add);
        var a = Spawn(host, "Fighter", 20, 20);
        // Dimension 7 is set on the caster before the cast. The chat check afterwards shows it
        // does not carry over once the skill call ends.
        VisibilityHelper.SetDimension(a, 7);
        host.World.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().RequestCastStart(a, 1, 0, new SkillTargetInfo());
        Run(host, 1);
        // A cooldown above zero shows that the cast really ran.
        Assert.True(a.GetComponent<ACCharacter>().SkillBelt.Skills[0].CooldownUntilGameTime > 0);
        // top-level Lua runs in dimension 0 again, so Chat goes to the global chat
        host.World.SkillSystem.LoadScript("Chat('after')", false);
        Assert.Equal(new[] { "after" }, chat);
    }

    [Fact]
    public void WardsAreUsedUpAndLinksRelaysPopupsAndCleanupRunTheirHooks()
    {
        var said = new List<string>();
        // The Lua is an interpolated verbatim string: the NEGATE and REFLECT values are inserted
        // as numbers, and every Lua table brace is doubled so that it comes out single.
        var host = Start(@"
[negward]
Id = 2
Name = NegWard
EnergyCost = 0
OnCast = negward_cast
OnRemoveEffect = ward_removed
[refward]
Id = 3
Name = RefWard
EnergyCost = 0
OnCast = refward_cast
OnRemoveEffect = ward_removed
[shot]
Id = 4
Name = Shot
EnergyCost = 0
OnCast = shot_cast
[bind]
Id = 5
Name = Bind
EnergyCost = 0
OnCast = bind_cast
", $@"
function negward_cast(pos) AddEffectWithCallback(caster, {(int)EffectType.NEGATE}, 1, 30, 'ward_negate') end
function refward_cast(pos) AddEffectWithCallback(caster, {(int)EffectType.REFLECT}, 1, 30, 'ward_reflect') end
function ward_negate(pos, target) Say(caster, 'negate ' .. tostring(IsCharacter(instance.negated_entity))) end
function ward_reflect(pos, target) Say(caster, 'reflect') end
function ward_removed(pos, target) Say(caster, 'removed') end
function shot_cast(pos)
    shots = (shots or 0) + 1
    SpawnProjectile(shots == 1, 0.1, 'dart', {{caster_pos[1] + 0.5, caster_pos[2]}}, pos, 4, 8, 'shot_hit', 1)
end
function shot_hit(pos, target) Say(caster, 'hit ' .. tostring(target)) end
function bind_cast(pos)
    local b = QueryEntitySphere(pos, 0.5)[1][1]
    local c = QueryEntitySphere({{pos[1], pos[2] + 1}}, 0.5)[1][1]
    CreateLink(caster, b, 2, 'chain', 'bind_break', 3, 'fx')
    CreateLink(caster, c, 2, 'chain', 'bind_break', 3, 'fx')
    RelaySkillTargetsTo(b, c)
    Lifelink(c, b)
    ShowPopup(b, 'Bind?', 'bind_answer', {{'no', 'yes'}})
    InvokeLater(pos, b, 0.2, 'bind_later')
end
function bind_break(pos, from, to) Say(to, 'break'); ShowPopup(to, 'Again?', 'bind_answer', {{'no', 'yes'}}) end
function bind_answer(pos, who, option) Say(who, 'answer ' .. option); if option == 1 then ShowPopup(who, 'Sure?', 'bind_answer', {{'no', 'sure'}}) end end
function bind_later(pos, target) Say(target, 'later') end
", said);
        var speakers = new List<int>();
        // Records who spoke each text (0 for nobody), in the same order as said.
        EventBus.AddListener<int, Entity, string>(EventBusEvent.SEND_LOCAL_CHAT, (d, e, text) => speakers.Add(e == null ? 0 : e.Id));
        var cast = host.World.EntityWorld.SystemManager.GetSystem<ASCharacterCast>();
        var a = Spawn(host, "Fighter", 20, 20);
        var b = Spawn(host, "Fighter", 22, 20);
        var c = Spawn(host, "Fighter", 22, 21);
        Spawn(host, "Fighter", 23.5f, 20); // behind b: a reflected projectile must not fly on to it
        var ca = a.GetComponent<ACCharacter>();
        // a aims at b's spot (22, 20). c stands 1 above it at (22, 21), where bind_cast's second
        // query looks.
        ca.LookAt = new Vec2(22, 20);
        ca.SkillBelt.Skills.AddRange(new[] { new SkillCastStatus { Id = 4 }, new SkillCastStatus { Id = 5 } });
        // b gets the two wards, while a keeps shot and bind.
        b.GetComponent<ACCharacter>().SkillBelt.Skills.AddRange(new[] { new SkillCastStatus { Id = 2 }, new SkillCastStatus { Id = 3 } });
        Run(host, 2);

        // b's NEGATE eats a ray (its hook gets the shooter), its REFLECT turns a projectile back;
        // each runs instead of the hit, and the removed effects call OnRemoveEffect
        var events = new List<GameEvent>();
        // The first shot passes true (shots == 1) and meets NEGATE; the second passes false and
        // meets REFLECT. Each ward gets 10 runs before a's shot, and each shot gets 20 runs.
        foreach (int ward in new[] { 2, 3 })
        {
            cast.RequestCastStart(b, ward, 0, new SkillTargetInfo());
            events.AddRange(Run(host, 10));
            cast.RequestCastStart(a, 4, 0, new SkillTargetInfo());
            events.AddRange(Run(host, 20));
        }
        // The last text is shot_hit called with a nil target. Neither shot may deal damage, and no
        // ACProjectile may be left.
        Assert.Equal(new[] { "negate true", "removed", "reflect", "removed", "hit nil" }, said);
        Assert.DoesNotContain(events, e => e.Type == GameEvent.GameEventType.DAMAGE);
        Assert.DoesNotContain(host.World.EntityWorld.EntityManager.ActiveEntities, e => e.HasComponent<ACProjectile>());

        // a links b and c (instances now cleaned up each tick unless a link holds them); targets
        // given as b reach c; only b answers b's popup, whose answer asks c once more
        said.Clear();
        speakers.Clear();
        var balancing = EntitySystem.BlackBoard.GetBalancing();
        // Cleanup every tick with a 0.1 timeout lets an instance with no links be removed within a
        // few runs.
        balancing.SkillInstanceCleanupEachNthTick = 1;
        balancing.SkillInstanceCleanupTimeout = 0.1;
        cast.RequestCastStart(a, 5, 0, new SkillTargetInfo());
        events = Run(host, 5);
        // Exactly one SHOW_POPUP_WITH_ANSWERS event is expected. Its payload gives the popup id
        // that the answers use.
        var popup = SelleMex.Data.Data.Deserialize<Popup>(events.Single(e => e.Type == GameEvent.GameEventType.SHOW_POPUP_WITH_ANSWERS).Payload);
        var skills = host.World.EntityWorld.SystemManager.GetSystem<ASSkillSystem>();
        // a's answer must have no effect. b's answer 1 gives 'answer 1.0' and opens 'Sure?', which
        // c answers with 2.
        skills.AnswerSkillPopupByEntityAndPopupId(a, popup.Id, 1);
        skills.AnswerSkillPopupByEntityAndPopupId(b, popup.Id, 1);
        skills.AnswerSkillPopupByEntityAndPopupId(c, popup.Id, 2);
        // c's death breaks its link, b's distance the other (its new popup answers c's with 0); with
        // no link left the instance is cleaned up, answering b's popup with 0
        c.GetComponent<ACCharacter>().HealthCurrent = 0;
        Run(host, 3);
        // (27, 20) puts b 7 units from a at (20, 20).
        PositionHelper.TeleportToPosition(b, new Vec2(27, 20), 0, host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>(), false, true);
        Run(host, 3);
        Assert.Empty(host.World.SkillInstances.SkillInstanceMap);
        // without b, c (lifelinked to it) goes
        b.Delete();
        Run(host, 5);
        Assert.Null(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(c.UniqueId));
        // Texts and speakers line up item by item. Texts said for b show c as the speaker, since
        // targets given as b reach c.
        Assert.Equal(new[] { "later", "answer 1.0", "answer 2.0", "break", "break", "answer 0.0", "answer 0.0" }, said);
        Assert.Equal(new[] { c.Id, c.Id, c.Id, c.Id, b.Id, c.Id, c.Id }, speakers);
    }

    [Fact]
    public void FastRayStopsAtTheFirstCharacterOnItsLine()
    {
        var said = new List<string>();
        var host = Start("[beam]\nId = 2\nName = Beam\nEnergyCost = 0\nOnCast = beam_cast\n",
            "function beam_cast(pos) SpawnProjectile(true, 0.1, 'beam', {caster_pos[1] + 0.5, caster_pos[2]}, pos, 20, 8, 'beam_hit', 1) end\n"
            + "function beam_hit(pos, target) Damage(target, 10) end\n", said);
        // b at 22 and a third Fighter at 23.5 both lie on the line from a toward (26, 20). Only b
        // may take damage, and no ACRay may be left.
        var a = Spawn(host, "Fighter", 20, 20);
        var b = Spawn(host, "Fighter", 22, 20);
        Spawn(host, "Fighter", 23.5f, 20);
        var ca = a.GetComponent<ACCharacter>();
        ca.SkillBelt.Skills.Add(new SkillCastStatus { Id = 2 });
        Run(host, 2);
        ca.LookAt = new Vec2(26, 20);
        host.World.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().RequestCastStart(a, 2, 0, new SkillTargetInfo());
        var hit = Assert.Single(Run(host, 10), e => e.Type == GameEvent.GameEventType.DAMAGE);
        Assert.Equal(b.Id, hit.EntityId);
        Assert.DoesNotContain(host.World.EntityWorld.EntityManager.ActiveEntities, e => e.HasComponent<ACRay>());
    }

    [Fact]
    public void LabelTickerAndItemMoveCallEntityScripts()
    {
        var said = new List<string>();
        var host = Start("", "", said, @"
function bell_spawn(e) AddLabel('bell', e) end
function bell_ring(e) Say(e, 'ring') end
function well_moved(e, from, fromc, to, toc, src, dst, final, stacks, mover) Say(e, 'moved ' .. stacks .. ' ' .. tostring(to == mover)) end
", prepare: data =>
        {
            File.WriteAllText(Path.Combine(data, "templates", "Bell.ini"), "[ACScript]\nCallbackSpawn = bell_spawn\n");
            File.WriteAllText(Path.Combine(data, "templates", "Ringer.ini"),
                "[ACScriptTicker]\nLabel = bell\nNumberPerTick = 1\nTimeoutBetweenTicks = 0.2\nCallbackTick = bell_ring\n");
            File.WriteAllText(Path.Combine(data, "templates", "Well.ini"),
                "[ACItemContainer]\nInitialContentItemIds = water\n[ACScript]\nCallbackOnMoveItem = well_moved\n[ACFarseer]\nInitialRadius = 0.125\n");
        });
        var speakers = new List<int>();
        EventBus.AddListener<int, Entity, string>(EventBusEvent.SEND_LOCAL_CHAT, (d, e, text) => speakers.Add(e == null ? 0 : e.Id));
        var world = host.World.EntityWorld;
        // Two Bells add themselves to label 'bell' in their spawn hook. The Ringer calls bell_ring
        // on one labelled entity per tick of its own, and eight runs must give four rings,
        // alternating between the two bells.
        var bells = new[] { "Bell", "Bell", "Ringer" }.Select(t => host.World.EntityFactory.CreateFromTemplate(world, t)).ToList();
        // the ticker rings the labelled entities in turn, one each 0.2 s
        Run(host, 8);
        Assert.Equal(new[] { "ring", "ring", "ring", "ring" }, said);
        Assert.Equal(new[] { bells[0].Id, bells[1].Id, bells[0].Id, bells[1].Id }, speakers);

        // moving an item out of a scripted container tells its script
        var items = world.SystemManager.GetSystem<ASItems>();
        var well = Spawn(host, "Well", 20, 20);
        var mover = Spawn(host, "Fighter", 20.5f, 20);
        var from = items.GetContainer(well.GetComponent<ACItemContainer>());
        // The well's initial water is moved into a new inventory of mover. The well's script must
        // get stacks 1 and a destination equal to mover, and it speaks as the well.
        Assert.True(items.MoveItem(mover, items.EnumContainerContent(from).First().a, from, items.CreateItemContainer(ItemContainerType.INVENTORY, mover)));
        Assert.Equal("moved 1.0 true", said.Last());
        Assert.Equal(well.Id, speakers.Last());
    }
}
