/*
 * Runs clans, parties, respect donations, clan donation judging, statistics and several world
 * services end to end through a real ServerHost. Each test calls Start, which copies the world
 * data, points server.ini at this class's backend and broker under a fresh cluster id, and
 * optionally lets the test add templates, items or Lua scripts before the host loads. Player adds
 * characters, and Tick and Settle drive the world loop, with Settle ticking until a promise
 * settles and reporting the thread its callbacks ran on. Stored reads a clan record straight from
 * the backend so tests can compare it with the in-memory cache. Events returned by ticks are
 * collected into lists and checked at the end of a test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Artemis;
using Artemis.System;
using Assets.Code.Systems;
using PrilaRia.Common.Api;
using Promises;
using SelleMex.Data;
using SelleMex.Data.Clan;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Services;
using SelleMex.Utils;
using Xunit;
using GE = SelleMex.Data.GameEvent.GameEventType;

/// <summary>
/// Clans, parties, respect, statistics and the other social jobs, run through a world
/// whose cluster storage is the backend stand-in and whose cluster messages go through the broker
/// stand-in (one each per class, each test in its own cluster).
/// </summary>
[Collection("world")]
public class SocialTests : IClassFixture<BackendFixture>, IClassFixture<BrokerFixture>
{
    /// <summary>
    /// xUnit shares both fixtures across every test of the class, so tests keep apart by using
    /// their own cluster ids rather than by resetting the backend or broker.
    /// </summary>
    readonly BackendFixture backend;
    readonly BrokerFixture broker;

    public SocialTests(BackendFixture backend, BrokerFixture broker)
    {
        this.backend = backend;
        this.broker = broker;
    }

    /// <summary>
    /// The cluster defaults to a new GUID in "N" form (32 hex digits, no dashes), so clan and
    /// statistics records of different tests never share keys. Because the save file lives inside
    /// the copied folder, a test can restart from it with only the host's SaveFile.
    /// </summary>
    ServerHost Start(Action<string> change = null, string cluster = null)
    {
        string data = WorldData.Copy();
        string ini = Path.Combine(data, "server.ini");
        // Each Replace matches the exact text of the shipped ini, so if that text changes the
        // replacement does nothing and the host keeps its default endpoint, key, port or cluster.
        File.WriteAllText(ini, File.ReadAllText(ini).Replace("http://127.0.0.1:5080", backend.Url).Replace("stand-in-key", BackendFixture.Key)
            .Replace("BrokerPort = 1883", "BrokerPort = " + broker.Port).Replace("ServerCluster = 1", "ServerCluster = " + (cluster ?? Guid.NewGuid().ToString("N"))));
        // Runs after the ini is rewritten and before the host is built, so files written here are
        // read when the world loads.
        change?.Invoke(data);
        return new ServerHost(data, Path.Combine(data, "world.sav"));
    }

    /// <summary>
    /// Only sets the name and the player flag, so the character has no set position until a test
    /// teleports it. Tests tick the host once after creating players and before using them.
    /// </summary>
    static Entity Player(ServerHost host, string name)
    {
        var e = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "Character");
        e.GetComponent<ACName>().Name = name;
        e.GetComponent<ACCharacter>().IsPlayerCharacter = true;
        return e;
    }

    /// <summary>
    /// Sleeps 5 ms after each tick, which gives backend and broker replies arriving on other
    /// threads time to be queued before the next tick.
    /// </summary>
    static void Tick(ServerHost host, int ticks, List<GameEvent> events = null)
    {
        for (int i = 0; i < ticks; i++)
        {
            var tick = host.Tick();
            events?.AddRange(tick);
            Thread.Sleep(5);
        }
    }

    /// <summary>Ticks until the promise settles; returns the thread its callbacks ran on.</summary>
    static int Settle(ServerHost host, Promise p, bool resolves = true, List<GameEvent> events = null)
    {
        // Managed thread ids are positive, so a value of 0 means the Always callback has not run
        // yet.
        int thread = 0;
        p.Always(() => thread = Environment.CurrentManagedThreadId);
        // Stops after at most 1000 ticks (at least about five seconds of sleeps) or as soon as the
        // callback has recorded its thread.
        for (int i = 0; i < 1000 && thread == 0; i++)
        {
            Tick(host, 1, events);
        }
        // IsFulfilled is true on success and on rejection alike, and IsResolved tells the two
        // apart, so passing resolves = false asserts a rejection.
        Assert.True(p.IsFulfilled, "promise not settled");
        Assert.Equal(resolves, p.IsResolved);
        return thread;
    }

    /// <summary>
    /// Builds a new client on each access from the fixture's URL and key.
    /// </summary>
    ApiClusterSync Api => new ApiClusterSync(backend.Url, BackendFixture.Key);

    /// <summary>The clan as the backend holds it, or null when there is no record.</summary>
    Clan Stored(int id)
    {
        // Any failure, whether a missing record, an undecodable payload or a failed
        // deserialization, becomes null, so null does not say which of these happened.
        try
        {
            return SelleMex.Data.Data.Deserialize<Clan>(Base64.Decode(Api.GetData(EntitySystem.BlackBoard.GetServerCluster(), "clan", id).Payload));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks one clan through creation, invites (local, remote and incoming over the broker),
    /// joins, a leader vote, rights, leadership transfer, MOTD, alliances, rename, kick, leave and
    /// disband. After each step it checks the backend record, the cache and the events raised.
    /// </summary>
    [Fact]
    public void ClansAreStoredInTheBackendAndSettleOnTheWorldThread()
    {
        var host = Start();
        var clans = host.World.EntityWorld.SystemManager.GetSystem<ASClans>();
        var bus = EntitySystem.BlackBoard.GetServerClusterMessageService();
        var told = new List<string>();
        // Records a marker for each message on the cluster's distributed storage topic and the
        // type of each clan message, so the order of broker traffic can be checked.
        bus.SubscribeBuffer("distributed_storage/" + EntitySystem.BlackBoard.GetServerCluster(), m => told.Add("storage"));
        bus.SubscribeBuffer("clan", m => told.Add(SelleMex.Data.Data.Deserialize<ASClans.Message>(m).Type.ToString()));
        var a = Player(host, "Ann");
        var b = Player(host, "Bob");
        var c = Player(host, "Cid");
        var events = host.Tick();

        // The callback must run on the thread that calls Tick, which is the test thread, and not
        // on the thread that delivered the backend reply.
        Assert.Equal(Environment.CurrentManagedThreadId, Settle(host, clans.PromCreateAndJoinClan(a, "Wolves"), true, events));
        // The owner component carries the clan id once the create-and-join promise has resolved.
        int id = a.GetComponent<ACOwner>().ClanId;
        Assert.Equal(new[] { a.UniqueId }, Stored(id).MemberUniqueIds);
        Assert.Same(clans.FindClanByName("Wolves"), clans.GetClanFromEntity(a));
        // Bob is a local entity, so his invite is recorded here. Invites for uids with no entity
        // in this world are sent over the broker instead, as the broker invite test shows.
        clans.Invite(a, id, b.UniqueId);
        clans.Invite(a, id, 424242);
        Assert.True(clans.IsInvited(id, b.UniqueId));
        clans.RemoveInvite(id, b.UniqueId);
        Assert.False(clans.IsInvited(id, b.UniqueId));
        // Broker delivery is asynchronous, so this waits up to about two seconds for the outgoing
        // invite to come back on the subscription.
        for (int i = 0; i < 200 && !told.Contains("SEND_INVITE"); i++) Thread.Sleep(10);
        // REQUEST_CLAN_HELLOS can arrive at any time and is filtered out. The rest must be exactly
        // three storage notices followed by a single SEND_INVITE, which shows that the local
        // invite for Bob sent nothing over the broker.
        Assert.Equal(new[] { "storage", "storage", "storage", "SEND_INVITE" }, told.Where(t => t != "REQUEST_CLAN_HELLOS"));
        // Sends an invite as another server of the cluster would. It is only applied while the
        // world ticks, so the loop below ticks until Cid shows as invited.
        bus.SendBuffer("clan", SelleMex.Data.Data.Serialize(new ASClans.Message { Type = ASClans.Message.MessageType.SEND_INVITE, ServerId = "local-2", ClanId = id, EntityUid = c.UniqueId }));
        for (int i = 0; i < 200 && !clans.IsInvited(id, c.UniqueId); i++) Tick(host, 1, events);
        Assert.True(clans.IsInvited(id, c.UniqueId));

        Settle(host, clans.PromJoinClan(b, b.GetComponent<ACOwner>(), clans.FindClan(id)), true, events);
        Settle(host, clans.PromJoinClan(c, c.GetComponent<ACOwner>(), clans.FindClan(id)), true, events);
        // Ann and Bob both vote for Cid, and after the second vote the backend record names Cid as
        // leader.
        Settle(host, clans.PromSetLeaderVote(a, clans.FindClan(id), c.UniqueId), true, events);
        Settle(host, clans.PromSetLeaderVote(b, clans.FindClan(id), c.UniqueId), true, events);
        Assert.Equal(c.UniqueId, Stored(id).LeaderUniqueId);
        var info = new ClanInfo();
        clans.ExtendClanInfoWithMemberInfos(info, clans.FindClan(id), a.UniqueId, e => true);
        Assert.Equal(c.UniqueId, info.VotedForMemberUniqueId);
        // Vote counts are listed per member in member order. Cid's two votes come from Ann and
        // Bob.
        Assert.Equal("Ann:1 Bob:0 Cid:2", string.Join(" ", info.Members.Select(m => m.Name + ":" + m.Votes)));

        Settle(host, clans.PromToggleRight(c, clans.FindClan(id), b.UniqueId, Clan.ClanRight.PERMIT_INVITE), true, events);
        // Toggling PERMIT_INVITE on Bob leaves him with both rights, so PERMIT_KICK was already
        // his. Both sides are sorted because the order GetRights returns is not part of the check.
        Assert.Equal(new[] { Clan.ClanRight.PERMIT_KICK, Clan.ClanRight.PERMIT_INVITE }.OrderBy(r => r), clans.GetRights(clans.FindClan(id), b.UniqueId).OrderBy(r => r));
        Settle(host, clans.PromTransferLeadership(c, clans.FindClan(id), a.UniqueId), true, events);
        Assert.Equal(a.UniqueId, clans.FindClan(id).LeaderUniqueId);
        Settle(host, clans.PromSetMotd(a, a.GetComponent<ACOwner>(), "hello"), true, events);
        Settle(host, clans.PromSetAlliances(a, a.GetComponent<ACOwner>(), new ClanAlliance { AllianceFriendClanIds = new List<int> { 7 } }), true, events);
        Assert.Equal(id, host.World.CacheClanNameToUniqueId.Get("Wolves"));
        Settle(host, clans.PromRenameClan(clans.FindClan(id), "Foxes"), true, events);
        // Renaming drops the old name from the world's name-to-id cache.
        Assert.Null(host.World.CacheClanNameToUniqueId.Get("Wolves"));
        var stored = Stored(id);
        // Single also asserts that exactly one alliance id was stored.
        Assert.Equal(("Foxes", "hello", 7), (stored.Name, stored.MessageOfTheDay, stored.AllianceFriendClanIds.Single()));
        Assert.Equal("hello", clans.FindClan(id).MessageOfTheDay);

        Settle(host, clans.PromKick(a, a.GetComponent<ACOwner>(), b.UniqueId), true, events);
        // Cid leaves while the clan is not in the local cache, as after a restart
        host.World.EntityWorld.EntityManager.ActiveEntities.Select(e => e.GetComponent<ACClanDatabase>()).Single(db => db != null).ClanMap.Remove(id);
        Settle(host, clans.PromLeaveClan(c, c.GetComponent<ACOwner>()), true, events);
        // The clan id of both departed members is reset to 0, whether they were kicked or left
        // while the clan was missing from the cache.
        Assert.Equal((0, 0), (b.GetComponent<ACOwner>().ClanId, c.GetComponent<ACOwner>().ClanId));
        Assert.Equal(new[] { a.UniqueId }, Stored(id).MemberUniqueIds);
        Settle(host, clans.PromDisbandClan(a, a.GetComponent<ACOwner>()), true, events);
        Assert.Equal(0, a.GetComponent<ACOwner>().ClanId);
        Assert.Null(clans.FindClanByName("Foxes"));
        // The disbanded record is removed from the backend only after further ticks, so the check
        // waits 20 ticks.
        Tick(host, 20, events);
        Assert.Null(Stored(id));
        // leaving a clan that is gone from storage too resets the member all the same
        b.GetComponent<ACOwner>().ClanId = id;
        Settle(host, clans.PromLeaveClan(b, b.GetComponent<ACOwner>()), true, events);
        Assert.Equal(0, b.GetComponent<ACOwner>().ClanId);

        // Text and Name are joined with no separator, so each expected string below is the event
        // type followed by both fields run together.
        var texts = events.Select(e => e.Type + " " + e.Text + e.Name).ToList();
        Assert.Contains("CLAN_INVITE Wolves", texts);
        Assert.Contains("SYSMSG_TO_ENTITY Cid is the new clan leader.", texts);
        // Exactly one recruit message is expected, although Bob and Cid both joined.
        Assert.Single(texts, t => t == "SYSMSG_TO_ENTITY clan_new_recruite_sysmsg");
        Assert.Contains("SYSMSG_TO_ENTITY clan_kick_sysmsg", texts);
        Assert.Contains("SYSMSG_TO_ENTITY clan_disband_sysmsg", texts);
    }

    /// <summary>
    /// Restarts from a save before making the clan, joins the same member twice concurrently, and
    /// kicks a member of another clan. It then makes the backend record change underneath the host
    /// so that a later kick fails.
    /// </summary>
    [Fact]
    public void ClanKickFailsOnAWriteConflictAndAMemberWithoutVoteReadsNone()
    {
        var host = Start();
        // the clan database comes back from a save with its maps empty
        host.Save();
        host.Stop();
        host = new ServerHost(Path.GetDirectoryName(host.SaveFile), host.SaveFile);
        var clans = host.World.EntityWorld.SystemManager.GetSystem<ASClans>();
        var a = Player(host, "Ann");
        var b = Player(host, "Bob");
        host.Tick();
        Settle(host, clans.PromCreateAndJoinClan(a, "Hawks"));
        int id = a.GetComponent<ACOwner>().ClanId;
        // a join sent twice lists the member once
        var again = clans.PromJoinClan(b, b.GetComponent<ACOwner>(), clans.FindClan(id));
        Settle(host, clans.PromJoinClan(b, b.GetComponent<ACOwner>(), clans.FindClan(id)));
        Settle(host, again);
        Assert.Equal(new[] { a.UniqueId, b.UniqueId }, Stored(id).MemberUniqueIds);

        // Makes Ann leader directly so that she can kick.
        Settle(host, clans._PromForceClanLeader(a, clans.FindClan(id), a.UniqueId));
        // kicking someone of another clan leaves them in theirs
        var x = Player(host, "Xan");
        Settle(host, clans.PromCreateAndJoinClan(x, "Owls"));
        // Xan belongs to Owls, so kicking him from Ann's clan must leave his clan id untouched.
        Settle(host, clans.PromKick(a, a.GetComponent<ACOwner>(), x.UniqueId));
        Assert.NotEqual(0, x.GetComponent<ACOwner>().ClanId);
        var info = new ClanInfo();
        // Bob has cast no vote, so his voted-for id reads 0 even with a null filter.
        clans.ExtendClanInfoWithMemberInfos(info, clans.FindClan(id), b.UniqueId, null);
        Assert.Equal(0, info.VotedForMemberUniqueId);

        // another server writes the clan in between
        string cluster = EntitySystem.BlackBoard.GetServerCluster();
        // Writes the record back unchanged through the API, which counts as another server's
        // write. The next kick then conflicts, its promise rejects, and Bob keeps his clan id.
        Assert.True(Api.SetData(cluster, "clan", id, Api.GetData(cluster, "clan", id)));
        Settle(host, clans.PromKick(a, a.GetComponent<ACOwner>(), b.UniqueId), false);
        Assert.Equal(id, b.GetComponent<ACOwner>().ClanId);
    }

    /// <summary>
    /// An invite for a character that is not in this world must reach servers of the same cluster
    /// over the broker. It must not reach other clusters and must not be recorded locally.
    /// </summary>
    [Fact]
    public void ClanInviteForACharacterOnAnotherServerGoesThroughTheBrokerToItsClusterOnly()
    {
        string cluster = Guid.NewGuid().ToString("N");
        var host = Start(cluster: cluster);
        var clans = host.World.EntityWorld.SystemManager.GetSystem<ASClans>();
        var a = Player(host, "Ann");
        host.Tick();
        Settle(host, clans.PromCreateAndJoinClan(a, "Stoats"));
        int id = a.GetComponent<ACOwner>().ClanId;
        // One broker client joins the host's cluster, acting as another server of it, and the
        // other joins a fresh cluster to catch any leaked message.
        using var otherServer = new ClusterMessageService(cluster, BrokerFixture.Host, broker.Port);
        using var otherCluster = new ClusterMessageService(Guid.NewGuid().ToString("N"), BrokerFixture.Host, broker.Port);
        otherServer.Connect();
        otherCluster.Connect();
        var received = new BlockingCollection<ASClans.Message>();
        var strays = new BlockingCollection<byte[]>();
        otherServer.SubscribeBuffer("clan", m => received.Add(SelleMex.Data.Data.Deserialize<ASClans.Message>(m)));
        otherCluster.SubscribeBuffer("clan", m => strays.Add(m));

        // 4242 is no entity of this world: a character online on another server
        clans.Invite(a, id, 4242);
        Assert.False(clans.IsInvited(id, 4242));
        // Waits up to five seconds for the message on the same-cluster client.
        Assert.True(received.TryTake(out var invite, 5000));
        // EntityUid is compared as a long, and ServerId must be this host's own id, so the
        // receiver knows where the invite came from.
        Assert.Equal((ASClans.Message.MessageType.SEND_INVITE, 4242L, id, EntitySystem.BlackBoard.GetServerId()), (invite.Type, invite.EntityUid, invite.ClanId, invite.ServerId));
        // Nothing may arrive on the other cluster within 300 ms.
        Assert.False(strays.TryTake(out _, 300));
    }

    /// <summary>
    /// When one of two members leaves, the party dissolves on the next tick and the remaining
    /// member's party id is reset to 0.
    /// </summary>
    [Fact]
    public void PartyLeftWithOneMemberDissolves()
    {
        var host = Start();
        var party = host.World.EntityWorld.SystemManager.GetSystem<ASParty>();
        var a = Player(host, "Ann");
        var b = Player(host, "Bob");
        var events = host.Tick();

        int id = party.PartyCreate(a, a.GetComponent<ACCharacter>());
        party.PartyEnter(b, b.GetComponent<ACCharacter>(), id);
        Assert.Equal(new[] { a.UniqueId, b.UniqueId }.OrderBy(u => u), party.GetPartyMembers(id).OrderBy(u => u));
        Assert.Equal(id, b.GetComponent<ACCharacter>().PartyId);
        events.AddRange(host.Tick());
        party.PartyLeave(b.UniqueId, id);
        // Leaving only takes effect in the world loop, so the party still exists before the next
        // tick.
        Assert.True(party.IsPartyExisting(id));
        events.AddRange(host.Tick());

        Assert.False(party.IsPartyExisting(id));
        Assert.Empty(party.GetPartyMembers(id));
        Assert.Equal(0, a.GetComponent<ACCharacter>().PartyId);
        // Ann's ENTER comes first, then Bob's, and the dissolution reports LEAVE for Bob and then
        // for Ann. The check only counts party chat aimed at this party id.
        Assert.Equal(new[] { "ENTER NAME Ann", "ENTER NAME Bob", "LEAVE NAME Bob", "LEAVE NAME Ann" },
            events.Where(e => e.Type == GE.PARTY_CHAT && e.OnlyDeliverToPartyId == id).Select(e => e.Text.Replace("EVENT.PARTY_", "")));
    }

    /// <summary>
    /// Tests respect donations with 10 base respect per gift, 2 donations per target and one token
    /// per 100 active XP. With 250 XP each player has earned 2 tokens and needs 50 more XP for the
    /// next.
    /// </summary>
    [Fact]
    public void RespectGoesToCharactersOncePerRoundAndUnspentGiftsAreHandedOut()
    {
        var host = Start(data => File.WriteAllText(Path.Combine(data, "templates", "SocialRespect.ini"),
            "[ACRespectCharacterDonation]\nUnixTimestampEndOfRespectPhase = 2000000000\nDurationOfEachRespectPhase = 3600\nRespectBaseValue = 10\n" +
            "MaxDonationsPerTarget = 2\nDailyDonationWindowStartInSec = 0\nDailyDonationWindowEndInSec = 86400\nActiveXpPerToken = 100\n"));
        var respect = host.World.EntityWorld.SystemManager.GetSystem<ASRespectCharacterDonation>();
        var round = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "SocialRespect").GetComponent<ACRespectCharacterDonation>();
        var a = Player(host, "Ann");
        var b = Player(host, "Bob");
        var c = Player(host, "Cid");
        foreach (var p in new[] { a, b, c }) p.GetComponent<ACExperience>().XpAcitivities = 250;
        var events = host.Tick();

        // Ann's first gift to Bob is worth the base 10, and a second gift in the same round gives
        // 0 points.
        Assert.Equal(10, respect.RespectGive(a, "Bob", true, true).PlayerPoints);
        Assert.Equal(0, respect.RespectGive(a, "Bob", true, true).PlayerPoints);
        var general = respect.RespectQueryGeneralInfo(a);
        // Traced: 250 XP gives 2 tokens, one is spent, so 1 is left, and 300 − 250 = 50 XP remain
        // till the next token. Having donated this round makes further donation impossible.
        Assert.Equal((1, true, false, 50), (general.DonationTokensLeft, general.HasDonatedThisRound, general.IsDonationPossible, general.ActiveXpTillNextToken));
        // Giving respect to oneself is refused with a rule exception.
        Assert.Throws<GameRuleException>(() => respect.RespectGive(b, "Bob", true, true));
        Assert.Equal(10, host.World.DataStore.Get(host.World, b, 0, "character", "respect.total_respect_from_char_respect").AsFloat());
        Assert.Equal("Ann:10", string.Join(",", respect.RespectQueryCharacterHistoryReceived(b, 0, 10).Select(h => h.Name + ":" + h.Points)));

        // Moving the end of the round into the past makes the next tick close it. Cid never gave
        // in that round, so his gift is handed to a random recipient and recorded as random with 2
        // points.
        round.UnixTimestampEndOfRespectPhase = 0;
        events.AddRange(host.Tick());
        var random = respect.RespectQueryCharacterHistoryGiven(c, 0, 10).Single();
        Assert.Equal((true, 2), (random.IsRandom, random.Points));
        // The new round ends in the future.
        Assert.True(round.UnixTimestampEndOfRespectPhase > host.World.Clock.UnixTimestamp());
        // In the new round Ann's gift to Bob is worth 5, not 10.
        Assert.Equal(5, respect.RespectGive(a, "Bob", true, true).PlayerPoints);
        Assert.Contains(events, e => e.Type == GE.SYSMSG_TO_ENTITY && e.OnlyDeliverToEntityId == b.Id && e.Text == "You have gotten 10 respect from Ann.");
        Assert.Contains(events, e => e.Type == GE.SYSMSG_TO_ENTITY && e.OnlyDeliverToEntityId == c.Id && e.Text.Contains("random recipient"));
    }

    /// <summary>
    /// Two clans donate timber into donation boxes and the first round is judged. Bears ranks first
    /// with the first round's 100 points, and the Lua judgement callback records its arguments into
    /// Bears' statistics.
    /// </summary>
    [Fact]
    public void ClanDonationsAreJudgedIntoRanksAndTheWinnerGoesToLua()
    {
        string cluster = Guid.NewGuid().ToString("N");
        var servers = new ApiServersSync(backend.Url, BackendFixture.Key);
        servers.PostUpdate(new ApiServersSync.Server { AppId = "local-1", Cluster = cluster, Group = "game", Ccu24Avg = 10, Ccu24Max = 20 });
        // Marks this server's record in the backend as able to end the world. The host reads this
        // flag and hands it to the judgement as canEnd.
        backend.Post("/test/server/" + servers.GetServers().First(x => x.AppId == "local-1").Id, "{\"can_world_end\":\"1\"}");
        var host = Start(data =>
        {
            // Two rounds are configured, with points 100 and 50, end times 1000 and 2000 and
            // safety minimums 10 and 20, and the judgement is reported to the OnJudgement script.
            File.WriteAllText(Path.Combine(data, "templates", "SocialJudge.ini"), "[ACRespectClanDonation]\nPointsPerRound = 100,50\nFactor = 1\n" +
                "TimeOfRound = 1000,2000\nMinDonationPointsForSafety = 10,20\nOnJudgementPhase = OnJudgement\n\n[ACScript]\n");
            File.WriteAllText(Path.Combine(data, "templates", "SocialDonationBox.ini"), "[ACItemContainer]\n\n[ACRespectClanDonationBuilding]\nDonationMultiplier = 1\n");
            File.AppendAllText(Path.Combine(data, "items.ini"), "\n[timber]\nId = 9001\nName = Timber\nWeight = 1\nClanDonationGroup = wood\nClanDonationMultiplier = 1\n" +
                "\n[feature-respect-donate-weight]\nId = 9002\nName = Weight\nWeight = 0\n");
            // The wood group's minimum and maximum base values are both 2, so timber is worth the
            // same per unit for every donation.
            File.WriteAllText(Path.Combine(data, "clan_respect_basevals.json"), "{\"GroupMinMap\":{\"wood\":2},\"GroupMaxMap\":{\"wood\":2}}");
            // The callback stores the defense argument as the winner's aggression and stores
            // canEnd as 1 or 0 in dominion.
            File.AppendAllText(Path.Combine(data, "scripts.lua"),
                "function OnJudgement(self, defense, necessary, winner, canEnd) StatisticsClanSet(winner, 'aggression', defense) StatisticsClanSet(winner, 'dominion', canEnd and 1 or 0) end\n");
        }, cluster);
        var world = host.World.EntityWorld;
        var clans = world.SystemManager.GetSystem<ASClans>();
        var items = world.SystemManager.GetSystem<Game.ASItems>();
        var stats = world.SystemManager.GetSystem<ASStatistics>();
        var judge = host.World.EntityFactory.CreateFromTemplate(world, "SocialJudge").GetComponent<ACRespectClanDonation>();
        var a = Player(host, "Ann");
        var b = Player(host, "Bob");
        host.Tick();
        Settle(host, clans.PromCreateAndJoinClan(a, "Bears"));
        Settle(host, clans.PromCreateAndJoinClan(b, "Lynx"));
        int bears = a.GetComponent<ACOwner>().ClanId, lynx = b.GetComponent<ACOwner>().ClanId;
        var timber = EntitySystem.BlackBoard.GetItemDefinitions().FindByReadableId("timber");
        // the first round is judged a second after the donations, however long the clans took to settle
        judge.TimeOfRound[0] = host.World.Clock.Time + 1;
        foreach (var (clanId, stacks) in new[] { (bears, 10), (lynx, 2) })
        {
            var box = host.World.EntityFactory.CreateFromTemplate(world, "SocialDonationBox");
            box.GetComponent<ACRespectClanDonationBuilding>().DonatingClanId = clanId;
            var container = items.GetContainer(box.GetComponent<ACItemContainer>());
            items.AddItemIntoContainer(container, items.CreateItem(timber, stacks));
            // Finishing the donation time converts the box's timber into points for the box's clan
            // and empties the box of timber.
            EventBus.Broadcast<Entity, string, float>(EventBusEvent.SCRIPT_EVENT, box, "clan_donation_time_finished", 0);
            Assert.DoesNotContain(items.EnumContainerContent(container), it => it.Item2 == timber);
        }
        float bearsPoints = judge.ClanIdDonationPointsMap[bears], lynxPoints = judge.ClanIdDonationPointsMap[lynx];
        // Ten stacks give Bears more points than Lynx's two, and both must be above zero.
        Assert.True(bearsPoints > lynxPoints && lynxPoints > 0);
        Assert.Equal(bearsPoints, stats.GetClanValueCached(bears, "clan_donations"));
        // The backend's can_world_end flag is visible through the clan's data store.
        Assert.True(host.World.DataStore.Get(host.World, a, bears, "clan", "judgement.can_world_end").AsBoolean());

        Tick(host, 25);
        Assert.Equal(1, judge.NumberOfRoundsProcessed);
        var donation = world.SystemManager.GetSystem<ASRespectClanDonation>();
        // Bears ranks first with the first round's 100 points, and Lynx ranks second with 0.
        Assert.Equal((true, 1, 100), donation.QueryClanJudgementHistory(bears).Select(h => (h.WasJudged, h.Rank, h.Points)).First());
        Assert.Equal((true, 2, 0), donation.QueryClanJudgementHistory(lynx).Select(h => (h.WasJudged, h.Rank, h.Points)).First());
        Assert.Equal(100, stats.GetClanValueCached(bears, "respect_from_res"));
        // Here the defense passed to Lua equals the sum of both clans' donation points, compared
        // to two decimal places.
        Assert.Equal(bearsPoints + lynxPoints, stats.GetClanValueCached(bears, "aggression"), 2);
        Assert.Equal(1, stats.GetClanValueCached(bears, "dominion"));
    }

    /// <summary>
    /// Tests that statistics increments and sets are cached at once, stored in the backend, and
    /// recomputed by Lua callbacks. It then checks that the top-10 pages rank them and hand out
    /// challenge counters.
    /// </summary>
    [Fact]
    public void StatisticsAreStoredRecalculatedByLuaAndRanked()
    {
        var host = Start(data =>
        {
            File.WriteAllText(Path.Combine(data, "templates", "SocialStatistics.ini"), "[ACStatistics]\nCallbackOnCharacter = OnCharStats\nCallbackOnClan = OnClanStats\n");
            File.AppendAllText(Path.Combine(data, "scripts.lua"),
                "function OnCharStats(e, id, s) StatisticsCharacterSet(id, 'char_comb_respect', s['char_respect'] * 2) end\n" +
                "function OnClanStats(id, count, chars, clan) StatisticsClanSet(id, 'clan_comb_respect', chars['char_respect'] + clan['clan_respect']) end\n");
            // A cache timeout of 0 makes cached statistics values expire right away.
            File.AppendAllText(Path.Combine(data, "balancing.ini"), "StatisticsCacheTimeoutInSec = 0\n");
        });
        var counters = new List<string>();
        EventBus.AddListener<long, string, int>(EventBusEvent.CHALLENGE_TRACKING_INCREMENT, (uid, name, inc) => counters.Add(name));
        var stats = host.World.EntityWorld.SystemManager.GetSystem<ASStatistics>();
        var clans = host.World.EntityWorld.SystemManager.GetSystem<ASClans>();
        host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, "SocialStatistics");
        var a = Player(host, "Ann");
        host.Tick();
        Settle(host, clans.PromCreateAndJoinClan(a, "Owls"));
        int clanId = a.GetComponent<ACOwner>().ClanId;

        // Traced through the scripts: char_respect 7 gives char_comb_respect 7 × 2 = 14, and Ann's
        // 7 plus the clan's 4 gives clan_comb_respect 11.
        ASStatistics.NotifyCharacterInc(a, "char_respect", 7);
        ASStatistics.NotifyClanInc(clanId, "clan_respect", 4);
        ASStatistics.NotifyCharacterSet(a.UniqueId, "kills", 9);
        Assert.Equal((7f, 4f), (stats.GetCharacterValueCached(a.UniqueId, "char_respect"), stats.GetClanValueCached(clanId, "clan_respect")));
        // Thirty ticks give the writes and the Lua recalculations time to reach the backend.
        Tick(host, 30);
        string cluster = EntitySystem.BlackBoard.GetServerCluster();
        // Backend keys are the integers that KeyString2Int makes from the statistic names.
        Func<string, long, float?> stored = (key, uniq) => Api.GetDataNumber(cluster, ASStatistics.KeyString2Int(key), uniq);
        Assert.Equal(new float?[] { 7, 9, 14, 11 },
            new[] { stored("char_respect", a.UniqueId), stored("kills", a.UniqueId), stored("char_comb_respect", a.UniqueId), stored("clan_comb_respect", clanId) });

        // the top-10 pages are cached for whole seconds of wall time
        SelleMex.Data.Statistics.StatisticsAll all = null;
        int thread = 0;
        // Retries up to 100 times until both the solo and the clan respect pages have entries,
        // because the pages are computed and cached asynchronously.
        for (int i = 0; i < 100 && (all == null || all.Pages["Respect (Solo)"].Entries.Count == 0 || all.Pages["Respect"].Entries.Count == 0); i++)
        {
            all = null;
            // Records the result and the thread the callback ran on, and the ticks below are what
            // let it run.
            stats.GetStatsAllForCharacterAndClan(a.UniqueId, clanId, r => (all, thread) = (r, Environment.CurrentManagedThreadId));
            for (int k = 0; k < 50 && all == null; k++) Tick(host, 1);
            Thread.Sleep(100);
        }
        host.Tick();
        Assert.Equal("Ann=14 self 1", Page(all, "Respect (Solo)"));
        Assert.Equal("Owls=11 self 1", Page(all, "Respect"));
        // The page callback also runs on the test thread.
        Assert.Equal(Environment.CurrentManagedThreadId, thread);
        Assert.Contains("top3_solo", counters);
        Assert.Contains("top10_solo", counters);
        Assert.Contains("top10_clan", counters);

        // a player without a score of his own gets the pages too, and one view of the expired
        // character pages hands each counter out once
        var b = Player(host, "Bob");
        // Waits just over a second so the page cache, kept for whole seconds, has expired before
        // Bob asks.
        Thread.Sleep(1100);
        counters.Clear();
        all = null;
        stats.GetStatsAllForCharacter(b.UniqueId, r => all = r);
        for (int k = 0; k < 50 && all == null; k++) Tick(host, 1);
        Tick(host, 3);
        // Bob has no entry, so Self is null and the rank after "self " is empty.
        Assert.Equal("Ann=14 self ", Page(all, "Respect (Solo)"));
        Assert.Single(counters, c => c == "top3_solo");
    }

    /// <summary>
    /// Formats a page as "text=score" entries joined by commas, then " self " and the viewer's
    /// rank, or nothing when the viewer has no entry.
    /// </summary>
    static string Page(SelleMex.Data.Statistics.StatisticsAll all, string key)
    {
        var page = all.Pages[key];
        return string.Join(",", page.Entries.Select(x => x.Text + "=" + x.Score)) + " self " + page.Self?.Rank;
    }

    /// <summary>
    /// Checks that scheduled events, party calls, solved opportunities, one-shot schedule entries,
    /// global names, scripted interactions, map markers and the zerg notification reach their
    /// receivers.
    /// </summary>
    [Fact]
    public void WorldServicesReachTheirReceivers()
    {
        var host = Start(data =>
        {
            File.WriteAllText(Path.Combine(data, "templates", "SocialEvent.ini"), "[ACScheduledEvent]\nTextLong = Storm\nType = ArtilleryStrike\nUnixTimestamp = 1900000000\nIsUnixTimestamp = true\n");
            File.WriteAllText(Path.Combine(data, "templates", "SocialShrine.ini"),
                "[ACScript]\nCallbackGetInteraction = ShrineGet\nCallbackDoInteraction = ShrineDo\n\n[ACGlobalName]\nName = Shrine\n\n[ACMapMarker]\nText = Shrine\n");
            File.AppendAllText(Path.Combine(data, "scripts.lua"), "function ShrineGet(self, who) return 4 end\nfunction ShrineDo(self, who) StatisticsCharacterInc(who, 'rezzs', 1) end\n");
        });
        var world = host.World.EntityWorld;
        var markers = new List<string>();
        EventBus.AddListener<int, MapMarker>(EventBusEvent.MAP_MARKER_CREATE, (id, m) => markers.Add("create " + m.Text));
        EventBus.AddListener<int, MapMarker>(EventBusEvent.MAP_MARKER_UPDATE, (id, m) => markers.Add("update " + m.Text));
        EventBus.AddListener<int>(EventBusEvent.MAP_MARKER_DESTROY, id => markers.Add("destroy"));
        host.World.EntityFactory.CreateFromTemplate(world, "SocialEvent");
        var shrine = host.World.EntityFactory.CreateFromTemplate(world, "SocialShrine");
        // a chain with growing gaps clusters deep enough for one group of three
        var players = Enumerable.Range(0, 12).Select(i => Player(host, "P" + i)).ToList();
        for (int i = 0; i < players.Count; i++)
        {
            // x = 20 + 0.1·i·(i+1), so the players stand at 20, 20.2, 20.6, 21.2 and so on up to
            // 33.2 for i = 11. Each gap is 0.2·(i+1), so the gaps grow steadily.
            PositionHelper.TeleportToPosition(players[i], new Vec2(20 + 0.1f * i * (i + 1), 20), 0, world.SystemManager.GetSystem<ASFarseer>(), false, true);
        }
        var events = host.Tick();
        // The first tick sends exactly one schedule update, and it holds the template's event.
        var schedule = SelleMex.Data.Data.Deserialize<EventSchedule>(events.Single(e => e.Type == GE.SCHEDULED_EVENTS_UPDATE).Payload);
        Assert.Equal(("Storm", 1900000000), (schedule.Events.Single().TextLong, schedule.Events.Single().Timestamp));

        var gameEvent = world.SystemManager.GetSystem<ASGameEvent>();
        // The party holds only the first player, so the call below is addressed to that party id.
        int partyId = world.SystemManager.GetSystem<ASParty>().PartyCreate(players[0], players[0].GetComponent<ACCharacter>());
        ClientCallingHelper.SendCallingEvent(players[0], new ClientCalling { Command = "help", Type = ClientCalling.ClientCallingType.TO_PARTY }, gameEvent);
        ASOpportunity.NotifySolved(players[1].UniqueId, "opt_x");
        world.SystemManager.GetSystem<ASScheduledEvents>().SendTemporaryScheduledEvent(players[2], new EventScheduled { Id = "t1", TextShort = "soon" });
        Assert.Same(shrine, world.SystemManager.GetSystem<ASGlobalNames>().GetEntityByName("Shrine"));
        // The Lua callback's return value decides the interaction found for the shrine, and the
        // test expects USE.
        Assert.Equal(InteractionType.USE, InteractionHelper.FindInteraction(host.World, players[0], players[0].GetComponent<ACCharacter>(), shrine));
        // ShrineDo raises the player's rezzs statistic by 1, which is visible in the cache right
        // away.
        InteractionHelper.DoScriptedInteraction(host.World, players[0], players[0].GetComponent<ACCharacter>(), shrine);
        Assert.Equal(1, world.SystemManager.GetSystem<ASStatistics>().GetCharacterValueCached(players[0].UniqueId, "rezzs"));
        shrine.GetComponent<ACMapMarker>().Text = "Ruin";
        // Changing the text alone raises no event. NotifyChange is what produces the "update Ruin"
        // marker event.
        shrine.GetComponent<ACMapMarker>().NotifyChange(shrine);
        Tick(host, 50, events);
        // Removing the component destroys the marker once the next tick runs.
        shrine.RemoveComponent<ACMapMarker>();
        host.Tick();

        // Each marker change is reported once, in the order create, update, destroy.
        Assert.Equal(new[] { "create Shrine", "update Ruin", "destroy" }, markers);
        Assert.Contains(events, e => e.Type == GE.CLIENT_CALLING && e.OnlyDeliverToPartyId == partyId && e.Text == "help" && e.EntityId == players[0].Id);
        Assert.Contains(events, e => e.Type == GE.OPPORTUNITY_SOLVED && e.OnlyDeliverToEntityId == players[1].Id && e.Text == "opt_x");
        Assert.Contains(events, e => e.Type == GE.SCHEDULED_EVENT_ONESHOT_ADD && e.OnlyDeliverToEntityId == players[2].Id);
        var zerg = events.Single(e => e.Type == GE.ZERG_NOTIFICATION);
        // The single zerg notification lies near the densest part of the chain, between x = 20 and
        // 21.
        Assert.InRange(zerg.Position.Value.X, 20f, 21f);
    }
}
