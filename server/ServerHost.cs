/*
 * Builds one runnable game world and drives it. The constructor loads the data folder's settings,
 * definitions and tables onto the static entity-system blackboard, loads the world from the save
 * file or a default, attaches the skill, script and item systems with their Lua, and spawns the
 * map on a new world. Tick then advances the world one step and hands back that tick's game
 * events. Save writes the world to SaveFile, and Stop unloads the systems and disposes the broker
 * connection, so Stop comes last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Artemis;
using Artemis.System;
using Assets.Code.Systems;
using IniParser.Model;
using log4net;
using PrilaRia.Common.Api;
using SelleMex.Counter;
using SelleMex.Data;
using SelleMex.Data.Clan;
using SelleMex.Data.Item;
using SelleMex.Data.Map;
using SelleMex.Data.Parser;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;
using SelleMex.Services;

/// <summary>
/// Builds the game world from a data folder (settings, definitions, tables, templates, Lua, map)
/// or from a saved world, ticks it and saves it. Program and the tests run the world through it.
/// </summary>
public class ServerHost
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ServerHost));
    /// <summary>
    /// Passed to PrepareWorldForSerialization with each save.
    /// </summary>
    public const int SaveVersion = 1;

    public WorldRuntime World;
    public Map Map;
    public string SaveFile;
    private IniData settings;
    private ClusterMessageService clusterMessages;

    public ServerHost(string dataFolder, string saveFile)
    {
        SaveFile = saveFile;
        // Every data file except map.bin and the save file is read through this service, which the
        // blackboard, the entity factory and the three systems also receive.
        var files = new BalancingFileService(dataFolder);
        settings = IniLoader.Parse(files.ReadFile("server.ini"));
        EventBus.Cleanup();

        // BlackBoard is a static member of EntitySystem, so what is set here is shared across the
        // process rather than held per host.
        var bb = EntitySystem.BlackBoard;
        bb.SetTracking(new TrackingNop());

        var balancing = IniLoader.LoadBalancing(files.ReadFile("balancing.ini"));
        Map = SelleMex.Data.Data.Deserialize<Map>(File.ReadAllBytes(Path.Combine(dataFolder, "map.bin")));
        var skillDefinitions = IniLoader.LoadSkillDefinitions(files.ReadFile("skills.ini"));
        var itemDefinitions = IniLoader.LoadItemDefinitions(files.ReadFile("items.ini"));
        bb.SetBalancing(balancing);
        bb.SetMap(Map);
        bb.SetSkillDefinitions(skillDefinitions);
        bb.SetItemDefinitions(itemDefinitions);
        // These files are optional: a missing one is replaced by empty text, or for the CSVs by
        // only their header line, so each parser still gets its columns with no data.
        bb.SetAdditionaItemContainerRuleSets(IniLoader.LoadItemContainerRuleSets(ReadOr(files, "container_rules.ini", "")));
        // Drop tables and drop areas take the item definitions, so those are loaded first.
        bb.SetItemDropTables(ItemDropTablesParser.ParseCsv(ReadOr(files, "drop_tables.csv", "Id;Item;Amount;Weight"), itemDefinitions));
        bb.SetItemDropAreas(DropAreaTableParser.ParseCsv(ReadOr(files, "drop_areas.csv", "Area;DropOMat;Amount"), itemDefinitions));
        bb.SetItemRecipes(ReadJson(files, "recipes.json", new ItemRecipes { Recipes = new ItemRecipe[0] }));
        bb.SetWeaponArmorThings(ReadJson(files, "weapon_armor_things.json", new WeaponArmorThings { Things = new List<WeaponArmorThing>() }));
        bb.SetEmptyCharacterStats(ReadJson(files, "empty_character_stats.json", new EmptyCharacterStats()));
        bb.SetProgression(ProgressionParser.ParseCsv(files.ReadFile("progression.csv")));
        bb.SetSkins(SkinsParser.ParseCsv(ReadOr(files, "skins.csv", "context;asset;skin;feature")));
        bb.SetPets(PetsParser.ParseCsv(ReadOr(files, "pets.csv", "asset;feature")));
        bb.SetClanRespectBasevals(ReadJson(files, "clan_respect_basevals.json", new ClanRespectBasevals()));
        bb.SetBalancingFileService(files);
        bb.SetServerId(Setting("ServerId"));
        bb.SetServerCluster(Setting("ServerCluster"));
        bb.SetServerClusterApi(new ApiClusterSync(Setting("BackendUrl"), Setting("BackendApiKey")));
        clusterMessages = GetClusterMessageService();
        bb.SetServerClusterMessageService(clusterMessages);
        bb.SetServerList(GetServers());
        bb.SetSerializationFile(saveFile);

        // An existing save file wins over the defaults; TickDelta is parsed with the invariant
        // culture so "0.05" reads the same under any locale.
        WorldStorage storage = File.Exists(saveFile)
            ? SelleMex.Data.Data.Deserialize<WorldStorage>(File.ReadAllBytes(saveFile))
            : WorldStorage.CreateDefault(float.Parse(Setting("TickDelta"), System.Globalization.CultureInfo.InvariantCulture));
        World = ASSerialization.DeserializeWorld(storage);
        // The entity factory and the blackboard's world are set before InitializeAll is run over
        // the assembly's systems.
        World.EntityFactory = new EntityFactory(files);
        bb.SetWorld(World);
        World.EntityWorld.InitializeAll(typeof(WorldRuntime).Assembly);

        // a failure from here on unloads the systems, so that their threads end with the start
        try
        {
            var gameInterface = new SkillGameInterface(World, Map);
            World.SkillSystem = new SkillSystem(gameInterface, files, skillDefinitions.Definitions, itemDefinitions.Definitions);
            World.ScriptSystem = new ScriptSystem(gameInterface, files, skillDefinitions.Definitions, itemDefinitions.Definitions);
            World.ItemSystem = new ItemSystem(gameInterface, files, skillDefinitions.Definitions, itemDefinitions.Definitions);
            // Each Lua file is optional and is loaded only after its system exists.
            LoadLua(files, "skills.lua", World.SkillSystem);
            LoadLua(files, "scripts.lua", World.ScriptSystem);
            LoadLua(files, "items.lua", World.ItemSystem);

            if (World.IsWorldSetupNecessary)
            {
                MapHelper.SpawnPhase(Map, World, null, false);
                // Cleared once the spawn phase has run, so this world is not spawned again.
                World.IsWorldSetupNecessary = false;
            }
        }
        catch
        {
            // Stop, then rethrow, so ServerHost's caller still sees the original exception.
            Stop();
            throw;
        }
    }

    /// <summary>
    /// Every server setting comes from the [Server] section of server.ini.
    /// </summary>
    private string Setting(string key)
    {
        return settings.Sections["Server"][key];
    }

    private static string ReadOr(IBalancingFileService files, string file, string empty)
    {
        return files.ExistsFile(file) ? files.ReadFile(file) : empty;
    }

    /// <summary>
    /// When the file is missing, the fallback object itself is returned; IncludeFields lets public
    /// fields be read, and enums are read from their names.
    /// </summary>
    private static T ReadJson<T>(IBalancingFileService files, string file, T empty)
    {
        if (!files.ExistsFile(file))
        {
            return empty;
        }
        var options = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
        return JsonSerializer.Deserialize<T>(files.ReadFile(file), options);
    }

    private static void LoadLua(IBalancingFileService files, string file, ScriptingSystemCore host)
    {
        if (files.ExistsFile(file))
        {
            host.LoadScript(files.ReadFile(file), false);
        }
    }

    private List<ApiServersSync.Server> GetServers()
    {
        try
        {
            // A null list from the backend becomes an empty one, as does any failure, which is
            // only logged.
            return new ApiServersSync(Setting("BackendUrl"), Setting("BackendApiKey")).GetServers() ?? new List<ApiServersSync.Server>();
        }
        catch (Exception e)
        {
            log.WarnFormat("server list not available: {0}", e.Message);
            return new List<ApiServersSync.Server>();
        }
    }

    /// <summary>
    /// The cluster's message service over the broker of server.ini; without the broker it only
    /// keeps subscriptions locally and drops what is sent.
    /// </summary>
    private ClusterMessageService GetClusterMessageService()
    {
        // BrokerPort is parsed outside the try, so a bad port stops the host's construction,
        // whereas a failed Connect is only logged and the unconnected service is returned.
        var service = new ClusterMessageService(Setting("ServerCluster"), Setting("BrokerHost"), int.Parse(Setting("BrokerPort")));
        try
        {
            service.Connect();
        }
        catch (Exception e)
        {
            log.WarnFormat("message broker not available, cluster messages are dropped: {0}", e.Message);
        }
        return service;
    }

    /// <summary>
    /// One tick: the clock, the Update and Draw loops, the Manual systems; returns the tick's game
    /// events, which are then marked processed.
    /// </summary>
    public List<GameEvent> Tick()
    {
        // The clock steps before any system runs; the Update loop gets Delta as TimeSpan ticks of
        // 100 ns, so 0.05 s becomes 500000.
        World.Clock.OneStep();
        World.TicksSinceLastRestart++;
        World.EntityWorld.Update(TimeSpan.FromSeconds(World.Clock.Delta).Ticks);
        World.EntityWorld.Draw();
        foreach (var system in World.EntityWorld.SystemManager.ManualSystems)
        {
            system.Process();
        }
        var gameEvents = World.EntityWorld.SystemManager.GetSystem<ASGameEvent>();
        // Copied before MarkEventsProcessed, so the returned list keeps this tick's events after
        // they are marked.
        var events = gameEvents.Events.ToList();
        gameEvents.MarkEventsProcessed();
        return events;
    }

    public void Save()
    {
        WorldStorage storage = ASSerialization.PrepareWorldForSerialization(World, SaveVersion, false);
        File.WriteAllBytes(SaveFile, SelleMex.Data.Data.Serialize(storage));
    }

    /// <summary>
    /// Unloads the systems, which stops their background threads, then closes the connection to
    /// the message broker.
    /// </summary>
    public void Stop()
    {
        World.EntityWorld.UnloadContent();
        clusterMessages.Dispose();
    }

    /// <summary>
    /// The event's type followed by every field that is set.
    /// </summary>
    public static string Describe(GameEvent ev)
    {
        var parts = new List<string> { ev.Type.ToString() };
        foreach (var field in typeof(GameEvent).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            object value = field.GetValue(ev);
            // Skipped: Type itself, null, a value type's default such as 0 or false (made by
            // Activator.CreateInstance), and empty collections.
            if (field.Name == "Type" || value == null || value.Equals(field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null)
                || value is ICollection && ((ICollection)value).Count == 0)
            {
                continue;
            }
            // Collections are joined with commas; strings are left out of that branch because a
            // string is itself IEnumerable of chars.
            parts.Add(field.Name + "=" + (value is IEnumerable && !(value is string) ? string.Join(",", ((IEnumerable)value).Cast<object>()) : value));
        }
        return string.Join(" ", parts);
    }
}
