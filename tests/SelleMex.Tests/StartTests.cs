/*
 * Starts ServerHost on fresh copies of the world data folder and checks several things: ticking,
 * saving and resuming, definitions and settings read from its ini files, errors for bad values and
 * unknown templates, the exit codes of the server process, and moving entities offline and between
 * worlds. Each test edits only its own WorldData.Copy. The xUnit collection keeps these tests from
 * running in parallel with the rest of that collection, because each host fills the static
 * EntitySystem.BlackBoard that later asserts read back.
 */
using System;
using System.IO;
using System.Linq;
using SelleMex.Data;
using Xunit;

[Collection("world")]
public class StartTests
{
    [Fact]
    public void ShippedWorldRunsSavesAndResumes()
    {
        string data = WorldData.Copy();
        string save = Path.Combine(data, "world.sav");
        var host = new ServerHost(data, save);
        // Thirty ticks, with the events of every tick gathered into one list.
        var events = Enumerable.Range(0, 30).SelectMany(i => host.Tick()).ToList();

        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.ADD_EFECT && e.Effect == EffectType.THIRST);
        // Sorting the unique ids makes the comparison after resuming independent of the order of
        // ActiveEntities.
        var uids = host.World.EntityWorld.EntityManager.ActiveEntities.Select(e => e.UniqueId).OrderBy(u => u).ToList();
        host.Save();

        // A second host on the same data and save path resumes from the file Save wrote, so the
        // clock stands at 30 and the same entities are back.
        var resumed = new ServerHost(data, save);
        Assert.Equal(30, resumed.World.Clock.Ticks);
        Assert.Equal(uids, resumed.World.EntityWorld.EntityManager.ActiveEntities.Select(e => e.UniqueId).OrderBy(u => u).ToList());
        Assert.Contains(resumed.World.EntityWorld.EntityManager.ActiveEntities, e => e.GetComponent<ACTemplate>()?.Template == "Traveller");
        // One more tick on the resumed world must run without throwing.
        resumed.Tick();
    }

    [Fact]
    public void DefinitionsAndSettingsComeFromTheDataFolder()
    {
        string data = WorldData.Copy();
        // The appended stone section's Costs list becomes a map from item to count, so water maps
        // to 3.
        File.AppendAllText(Path.Combine(data, "items.ini"), "[stone]\nId = 2\nCosts = water=3, stone=1\n");
        // The host is built only so that the definitions land on the blackboard.
        new ServerHost(data, Path.Combine(data, "world.sav"));
        var bb = Artemis.System.EntitySystem.BlackBoard;

        var bite = bb.GetSkillDefinitions().FindByReadableId("bite");
        Assert.Equal(1, bite.Id);
        Assert.Equal(1.5f, bite.AdditionalValues["Range"]);
        Assert.Equal(3, bb.GetItemDefinitions().FindByReadableId("stone").Costs["water"]);
        // 600 is the InactivityTimeout line of the shipped balancing.ini, the same line the last
        // test rewrites.
        Assert.Equal(600, bb.GetBalancing().InactivityTimeout);
        Assert.Equal(3, bb.GetProgression().MaxLevel);
    }

    [Fact]
    public void BrokenBalancingValueAndUnknownTemplateAreReported()
    {
        string data = WorldData.Copy();
        // An unparsable value makes the constructor throw a FormatException whose message names
        // the key.
        File.AppendAllText(Path.Combine(data, "balancing.ini"), "MobRemoveDeadTimeout = soon\n");
        var error = Assert.Throws<FormatException>(() => new ServerHost(data, Path.Combine(data, "world.sav")));
        Assert.Contains("MobRemoveDeadTimeout", error.Message);

        // A fresh copy is needed because the first one now holds the broken line.
        data = WorldData.Copy();
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        var unknown = Assert.Throws<ArgumentException>(() => host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "Nobody"));
        Assert.Contains("Nobody", unknown.Message);
    }

    [Fact]
    public void StartEndsWithItsErrorCodeOnAFailureOrABadOption()
    {
        string data = WorldData.Copy();
        File.Delete(Path.Combine(data, "templates", "Traveller.ini"));
        // Runs the built server dll in a child process with the given arguments and returns its
        // exit code; a run longer than 30 seconds is killed and fails the test.
        int Start(params string[] args)
        {
            var info = new System.Diagnostics.ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SelleMexServer.dll"));
            foreach (var a in args) info.ArgumentList.Add(a);
            using var process = System.Diagnostics.Process.Start(info);
            // Both redirected streams are drained in the background so that a full pipe cannot
            // stall the child before it exits.
            process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(30000))
            {
                process.Kill(true);
                Assert.Fail("the start did not end");
            }
            return process.ExitCode;
        }
        // the map names a template the data lacks: the systems, loaded by then, are unloaded again
        Assert.Equal(1, Start(data, "--ticks", "5", "--save", Path.Combine(data, "world.sav")));
        // A non-numeric --ticks value ends with code 2, apart from the 1 of a failed load.
        Assert.Equal(2, Start(data, "--ticks", "abc"));
    }

    [Fact]
    public void InactiveCharacterGoesOfflineAndComesBackAndMovesWithItsItems()
    {
        string data = WorldData.Copy();
        string balancing = Path.Combine(data, "balancing.ini");
        // Lowering InactivityTimeout from 600 to 1 lets the 15 ticks below exceed it.
        File.WriteAllText(balancing, File.ReadAllText(balancing).Replace("InactivityTimeout = 600", "InactivityTimeout = 1"));
        // The Carrier template has an inventory holding one water item.
        File.WriteAllText(Path.Combine(data, "templates", "Carrier.ini"),
            "[ACItemContainer]\nInitialItemContainerType = INVENTORY\nInitialContentItemIds = water\n[ACLastActive]\n");
        var host = new ServerHost(data, Path.Combine(data, "world.sav"));
        var player = host.World.EntityWorld.EntityManager.ActiveEntities.Single(e => e.GetComponent<ACTemplate>()?.Template == "Character");
        for (int i = 0; i < 15; i++) host.Tick();

        // The inactive character has left the entity manager and waits in EntitiesOffline under
        // its unique id.
        Assert.Null(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(player.UniqueId));
        var back = ASSerialization.TakeEntityOnline(host.World, host.World.EntitiesOffline[player.UniqueId]);
        Assert.Equal(player.UniqueId, back.UniqueId);
        Assert.False(host.World.EntitiesOffline.ContainsKey(player.UniqueId));

        var carrier = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "Carrier");
        // The carrier is packed as cluster character c1 and spawned into a second host on its own
        // data copy, where its inventory arrives holding the water item.
        var moved = SelleMex.Data.Cluster.ClusterCharacter.Create(host.World.EntityWorld, "c1", carrier);
        string other = WorldData.Copy();
        var target = new ServerHost(other, Path.Combine(other, "world.sav"));
        var spawned = SelleMex.Data.Cluster.ClusterCharacter.Spawn(moved, target.World.EntityWorld);
        var items = target.World.EntityWorld.SystemManager.GetSystem<Game.ASItems>();
        var content = items.EnumContainerContent(items.GetContainer(spawned.GetComponent<ACItemContainer>())).ToList();
        Assert.Equal("water", Assert.Single(content).b.IniFileId);
    }
}
