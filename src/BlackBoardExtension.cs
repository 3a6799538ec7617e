/*
 * Typed get and set extension methods over an Artemis BlackBoard, which holds shared world data
 * such as definitions, balancing, map, world runtime, server identity and cluster services under
 * fixed string keys. Each setter writes the same literal key that its getter reads, with the
 * matching type argument, so a value can be read only after its setter has run.
 * ACAiControlled.CreatePostProcess, for example, reads skill definitions through
 * GetSkillDefinitions on the static blackboard of the entity systems. Renaming a key on one side
 * only breaks the pair.
 */
using Artemis.Blackboard;
using System.Collections.Generic;
using PrilaRia.Common.Api;
using SelleMex.Counter;
using SelleMex.Data;
using SelleMex.Data.Item;
using SelleMex.Data.Map;
using SelleMex.Data.Opportunities;
using SelleMex.Services;

public static class BlackBoardExtension
{
    /// <summary>
    /// Pet data under the key "pets"; GetPets must use the same key and type.
    /// </summary>
    public static void SetPets(this BlackBoard self, Pets Pets)
    {
        self.SetEntry("pets", Pets);
    }
    public static Pets GetPets(this BlackBoard self)
    {
        return self.GetEntry<Pets>("pets");
    }

    /// <summary>
    /// Skin data under "skins", read back by GetSkins with the same key.
    /// </summary>
    public static void SetSkins(this BlackBoard self, Skins Skins)
    {
        self.SetEntry("skins", Skins);
    }
    public static Skins GetSkins(this BlackBoard self)
    {
        return self.GetEntry<Skins>("skins");
    }

    /// <summary>
    /// Drop tables use the lower camel key "itemDropTables", unlike the drop areas below.
    /// </summary>
    public static void SetItemDropTables(this BlackBoard self, ItemDropTables ItemDropTables)
    {
        self.SetEntry("itemDropTables", ItemDropTables);
    }
    public static ItemDropTables GetItemDropTables(this BlackBoard self)
    {
        return self.GetEntry<ItemDropTables>("itemDropTables");
    }

    /// <summary>
    /// Drop areas use the capitalized key "ItemDropAreas"; the getter repeats that exact spelling.
    /// </summary>
    public static void SetItemDropAreas(this BlackBoard self, ItemDropAreas ItemDropAreas)
    {
        self.SetEntry("ItemDropAreas", ItemDropAreas);
    }
    public static ItemDropAreas GetItemDropAreas(this BlackBoard self)
    {
        return self.GetEntry<ItemDropAreas>("ItemDropAreas");
    }

    /// <summary>
    /// Balancing data under "balancing", paired with GetBalancing.
    /// </summary>
    public static void SetBalancing(this BlackBoard self, Balancing Balancing)
    {
        self.SetEntry("balancing", Balancing);
    }
    public static Balancing GetBalancing(this BlackBoard self)
    {
        return self.GetEntry<Balancing>("balancing");
    }

    /// <summary>
    /// Progression data under "progression", paired with GetProgression.
    /// </summary>
    public static void SetProgression(this BlackBoard self, Progression Progression)
    {
        self.SetEntry("progression", Progression);
    }
    public static Progression GetProgression(this BlackBoard self)
    {
        return self.GetEntry<Progression>("progression");
    }

    /// <summary>
    /// The tracking object is stored as the interface type, and GetTracking reads it back as
    /// SelleMex.Counter.ITracking.
    /// </summary>
    public static void SetTracking(this BlackBoard self, ITracking tracking)
    {
        self.SetEntry("tracking", tracking);
    }
    public static SelleMex.Counter.ITracking GetTracking(this BlackBoard self)
    {
        return self.GetEntry<SelleMex.Counter.ITracking>("tracking");
    }

    /// <summary>
    /// Skill definitions under "skillDefinitions"; CreatePostProcess reads them through the getter
    /// to expand "*" into every skill id.
    /// </summary>
    public static void SetSkillDefinitions(this BlackBoard self, SkillDefinitions skillDefinitions)
    {
        self.SetEntry("skillDefinitions", skillDefinitions);
    }
    public static SkillDefinitions GetSkillDefinitions(this BlackBoard self)
    {
        return self.GetEntry<SkillDefinitions>("skillDefinitions");
    }

    /// <summary>
    /// Opportunity definitions under "opportunityDefinitions", paired with the getter below.
    /// </summary>
    public static void SetOpportunityDefinitions(this BlackBoard self, OpportunityDefinitions opportunityDefinitions)
    {
        self.SetEntry("opportunityDefinitions", opportunityDefinitions);
    }
    public static OpportunityDefinitions GetOpportunityDefinitions(this BlackBoard self)
    {
        return self.GetEntry<OpportunityDefinitions>("opportunityDefinitions");
    }

    /// <summary>
    /// The balancing file service is stored by its interface type under "balancingFileService".
    /// </summary>
    public static void SetBalancingFileService(this BlackBoard self, IBalancingFileService balancingFileService)
    {
        self.SetEntry("balancingFileService", balancingFileService);
    }
    public static IBalancingFileService GetBalancingFileService(this BlackBoard self)
    {
        return self.GetEntry<IBalancingFileService>("balancingFileService");
    }

    /// <summary>
    /// Server id and server cluster are both plain strings under separate keys, so swapping the two
    /// calls would go unnoticed by type checks.
    /// </summary>
    public static void SetServerId(this BlackBoard self, string ServerId)
    {
        self.SetEntry("ServerId", ServerId);
    }
    public static string GetServerId(this BlackBoard self)
    {
        return self.GetEntry<string>("ServerId");
    }

    public static void SetServerCluster(this BlackBoard self, string ServerCluster)
    {
        self.SetEntry("ServerCluster", ServerCluster);
    }
    public static string GetServerCluster(this BlackBoard self)
    {
        return self.GetEntry<string>("ServerCluster");
    }

    /// <summary>
    /// Getter and setter order is reversed for the three cluster entries, but each pair still
    /// shares one key.
    /// </summary>
    public static IClusterMessageService GetServerClusterMessageService(this BlackBoard self)
    {
        return self.GetEntry<IClusterMessageService>("ServerClusterMessageService");
    }
    public static void SetServerClusterMessageService(this BlackBoard self, IClusterMessageService ServerClusterMessageService)
    {
        self.SetEntry("ServerClusterMessageService", ServerClusterMessageService);
    }

    /// <summary>
    /// Cluster data service under "ServerClusterDataService", typed as
    /// SelleMex.Services.IClusterDataService on both sides.
    /// </summary>
    public static SelleMex.Services.IClusterDataService GetServerClusterDataService(this BlackBoard self)
    {
        return self.GetEntry<SelleMex.Services.IClusterDataService>("ServerClusterDataService");
    }
    public static void SetServerClusterDataService(this BlackBoard self, SelleMex.Services.IClusterDataService ServerClusterDataService)
    {
        self.SetEntry("ServerClusterDataService", ServerClusterDataService);
    }

    /// <summary>
    /// Cluster API object under "ServerClusterApi", typed as IApiClusterSync.
    /// </summary>
    public static IApiClusterSync GetServerClusterApi(this BlackBoard self)
    {
        return self.GetEntry<IApiClusterSync>("ServerClusterApi");
    }
    public static void SetServerClusterApi(this BlackBoard self, IApiClusterSync ServerClusterApi)
    {
        self.SetEntry("ServerClusterApi", ServerClusterApi);
    }

    /// <summary>
    /// Clan respect base values under "ClanRespectBasevals", paired with the getter.
    /// </summary>
    public static void SetClanRespectBasevals(this BlackBoard self, ClanRespectBasevals clanRespectBasevals)
    {
        self.SetEntry("ClanRespectBasevals", clanRespectBasevals);
    }
    public static ClanRespectBasevals GetClanRespectBasevals(this BlackBoard self)
    {
        return self.GetEntry<ClanRespectBasevals>("ClanRespectBasevals");
    }

    /// <summary>
    /// The key "ItemContainerRuleSets" is shorter than the method names, so searching by method
    /// name will not find the key.
    /// </summary>
    public static void SetAdditionaItemContainerRuleSets(this BlackBoard self, ItemContainerRuleSets itemContainerRuleSets)
    {
        self.SetEntry("ItemContainerRuleSets", itemContainerRuleSets);
    }
    public static ItemContainerRuleSets GetAdditionaItemContainerRuleSets(this BlackBoard self)
    {
        return self.GetEntry<ItemContainerRuleSets>("ItemContainerRuleSets");
    }

    /// <summary>
    /// Weapon and armor data under "WeaponArmorThings", paired with the getter.
    /// </summary>
    public static void SetWeaponArmorThings(this BlackBoard self, WeaponArmorThings weaponArmorThings)
    {
        self.SetEntry("WeaponArmorThings", weaponArmorThings);
    }
    public static WeaponArmorThings GetWeaponArmorThings(this BlackBoard self)
    {
        return self.GetEntry<WeaponArmorThings>("WeaponArmorThings");
    }

    /// <summary>
    /// Empty character stats under "emptyCharacterStats", paired with the getter.
    /// </summary>
    public static void SetEmptyCharacterStats(this BlackBoard self, EmptyCharacterStats emptyCharacterStats)
    {
        self.SetEntry("emptyCharacterStats", emptyCharacterStats);
    }
    public static EmptyCharacterStats GetEmptyCharacterStats(this BlackBoard self)
    {
        return self.GetEntry<EmptyCharacterStats>("emptyCharacterStats");
    }

    /// <summary>
    /// Item recipes under "itemRecipes", paired with the getter.
    /// </summary>
    public static void SetItemRecipes(this BlackBoard self, ItemRecipes itemRecipes)
    {
        self.SetEntry("itemRecipes", itemRecipes);
    }
    public static ItemRecipes GetItemRecipes(this BlackBoard self)
    {
        return self.GetEntry<ItemRecipes>("itemRecipes");
    }

    /// <summary>
    /// Stores item definitions under itemDefinitions, a key separate from skillDefinitions.
    /// </summary>
    public static void SetItemDefinitions(this BlackBoard self, ItemDefinitions itemDefinitions)
    {
        self.SetEntry("itemDefinitions", itemDefinitions);
    }
    /// <summary>
    /// Reads the same "itemDefinitions" key that SetItemDefinitions writes.
    /// </summary>
    public static ItemDefinitions GetItemDefinitions(this BlackBoard self)
    {
        return self.GetEntry<ItemDefinitions>("itemDefinitions");
    }

    /// <summary>
    /// World runtime under "world" and the map under "map" are two distinct entries with two
    /// different types.
    /// </summary>
    public static void SetWorld(this BlackBoard self, WorldRuntime world)
    {
        self.SetEntry("world", world);
    }
    public static WorldRuntime GetWorld(this BlackBoard self)
    {
        return self.GetEntry<WorldRuntime>("world");
    }

    public static void SetMap(this BlackBoard self, Map map)
    {
        self.SetEntry("map", map);
    }
    public static Map GetMap(this BlackBoard self)
    {
        return self.GetEntry<Map>("map");
    }

    /// <summary>
    /// The serialization file path is a string under the hyphenated key "serialization-file".
    /// </summary>
    public static void SetSerializationFile(this BlackBoard self, string file)
    {
        self.SetEntry("serialization-file", file);
    }
    public static string GetSerializationFile(this BlackBoard self)
    {
        return self.GetEntry<string>("serialization-file");
    }

    /// <summary>
    /// The server list is stored as a List of ApiServersSync.Server, and GetServerList must ask for
    /// that exact generic type.
    /// </summary>
    public static void SetServerList(this BlackBoard self, List<ApiServersSync.Server> servers)
    {
        self.SetEntry("ServerList", servers);
    }
    public static List<ApiServersSync.Server> GetServerList(this BlackBoard self)
    {
        return self.GetEntry<List<ApiServersSync.Server>>("ServerList");
    }
}
