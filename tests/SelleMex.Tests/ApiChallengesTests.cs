/*
 * Seeds a challenge setup with two slots, three templates, one colour reward and one colour layer.
 * A session then reads levels, rewards and customize entries, fills its slots, redraws once,
 * claims rewards and sets its displayed status. The order matters: rewards are computed from the
 * XP written just before RequestRewards, and the status can only show the reward that claim
 * unlocked.
 */
using System.Collections.Generic;
using System.Linq;
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiChallengesTests
{
    readonly BackendFixture backend;

    public ApiChallengesTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void ChallengesAreFilledRedrawnRewardedAndTheStatusSet()
    {
        backend.Post("/test/challenges", "{\"slots\":2,\"templates\":[{\"id\":\"t1\",\"name\":\"Loot\",\"counter\":\"loot\",\"xp\":50}," +
            "{\"id\":\"t2\",\"name\":\"Hunt\",\"counter\":\"hunt\",\"xp\":30,\"goal\":3},{\"id\":\"t3\",\"name\":\"Craft\",\"counter\":\"craft\"}]," +
            "\"rewards\":[{\"id\":\"red\",\"name\":\"Red\",\"type\":\"color_name\",\"unlock_xp\":40}]," +
            "\"customize\":{\"layers\":[{\"id\":\"color\",\"type\":\"color_name\",\"entries\":[{\"id\":\"red\",\"r\":255,\"g\":0,\"b\":0}]}]}}");
        var api = new ApiChallenges(backend.Url);
        var sid = backend.Session("chal_user");

        Assert.True(Value(api.IsActive(sid)));
        Assert.Equal(20, Value(api.GetLevels(sid))[1].Xp);
        Assert.Equal(new[] { "red" }, Value(api.ListRewards(sid, 0, 100)).Select(r => r.Id));
        var entry = Value(api.GetCustomizeInfos(sid)).Layers.Single().Entries.Single();
        Assert.Equal((255, 0, 0), (entry.Color.R, entry.Color.G, entry.Color.B));

        Value(api.RequestFillup(sid));
        var active = Value(api.ListActiveChallenges(sid));
        // Two slots were configured, so a fill-up occupies slots 0 and 1 even though three
        // templates exist.
        Assert.Equal(new[] { 0, 1 }, active.Select(c => c.Slot));
        Assert.True(active[0].CanRedraw && active[0].UnixTimestampEnd > active[0].UnixTimestampStart);
        Assert.True(Value(api.RequestRedraw(sid, active[0].Id)));
        // A second redraw request with the same id is refused.
        Assert.False(Value(api.RequestRedraw(sid, active[0].Id)));

        backend.Post("/test/account/chal_user", "{\"xp\":45}");
        var changes = Value(api.RequestRewards(sid));
        // The claim moves XP from 0 to the 45 written above, and the level goes from 1 to 3. The
        // red reward, which unlocks at 40 XP, comes with it.
        Assert.Equal((0, 45, 1, 3), (changes.XpOld, changes.XpNew, changes.LevelOld, changes.LevelNew));
        Assert.Equal("red", changes.Rewards.Single().Id);
        Value(api.SetStatus(sid, new List<string> { "red" }));
        var status = Value(api.GetStatus(sid));
        Assert.Equal((3, (byte)255, (byte)0), (status.Level, status.Color.R, status.Color.G));
        Assert.Equal(new[] { "red" }, status.ActiveEntryIds);
    }
}
