/*
 * Prepares one account with an active challenge that counts "kills" to a goal of 2, and another
 * account that reserves "Meta Clan". It then checks the game-server meta client. Playtime is added
 * and read back, and the reserved clan name is refused for the first account. Two kills complete
 * the challenge, which removes its counter and credits its 25 XP.
 */
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiMetaGameSyncTests
{
    readonly BackendFixture backend;

    public ApiMetaGameSyncTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void PlaytimeClanNamesAndChallengeCountersOfAnAccount()
    {
        backend.Post("/test/challenges", "{\"slots\":1,\"templates\":[{\"id\":\"m1\",\"counter\":\"kills\",\"xp\":25,\"goal\":2}]}");
        var sid = backend.Session("meta_user");
        var acc = backend.AccountField("meta_user", "id");
        Value(new ApiChallenges(backend.Url).RequestFillup(sid));
        var other = backend.Session("meta_other");
        // A clan_max of 1 is set first so that the clan name reservation is accepted.
        backend.Post("/test/account/meta_other", "{\"clan_max\":1}");
        Value(new ApiAccount(backend.Url).SetReservedNames(other, new string[0], new[] { "Meta Clan" }));
        var api = new ApiMetaGameSync(backend.Url, Key);

        Assert.True(api.IncPlaytime(acc, 90));
        Assert.Equal(90, api.GetPlaytime(acc));
        Assert.False(api.CanUseClanName(acc, "Meta Clan"));
        Assert.True(api.CanUseClanName(acc, "Free Clan"));
        Assert.Equal(new[] { "kills" }, api.GetActiveChallengeCounters(acc));
        Assert.True(api.IncActiveChallengeCounters(acc, "kills", 2));
        Assert.Empty(api.GetActiveChallengeCounters(acc));
        Assert.Equal("25", backend.AccountField("meta_user", "xp"));
    }
}
