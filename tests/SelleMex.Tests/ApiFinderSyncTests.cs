/*
 * Stores two clan entries in cluster "cf" and reads them back through the finder client. A
 * character on server "srv-f", whose last SetCharacter argument 7 matches the clan id, supplies
 * the entry's main server and active-character count, so it is written before ClanSet. Listing by
 * server with closed clans excluded returns only the recruiting clan on "srv-f", and an unknown
 * server lists nothing.
 */
using PrilaRia.Common.Api;
using Xunit;

[Collection("backend")]
public class ApiFinderSyncTests
{
    readonly BackendFixture backend;

    public ApiFinderSyncTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void ClansAreStoredAndListedByServerAndJoinMode()
    {
        var api = new ApiFinderSync(backend.Url, BackendFixture.Key);
        var cluster = new ApiClusterSync(backend.Url, BackendFixture.Key);
        var id = cluster.CreateCharacter(backend.Session("finder_user"), "cf", new ApiClusterSync.CharacterCreation { Name = "Finder Bob" });
        cluster.SetCharacter("cf", id, "p", "srv-f", 0, true, 7);

        var open = new ApiFinderSync.ClanEntry { Name = "Open Clan", IsListed = true, IsRecruiting = true, JoinMode = ApiFinderSync.ClanEntry.JOIN_MODE_APPLY, PrimeTimeStart = 18, PrimeTimeEnd = 22 };
        open.AddLanguage("en");
        open.AddLanguage("de");
        api.ClanSet("cf", 7, open);
        api.ClanSet("cf", 8, new ApiFinderSync.ClanEntry { Name = "Closed Clan", IsListed = true });

        var got = api.ClanGet("cf", 7);
        // Languages added one at a time come back as one string, "en, de", in the order they were
        // added.
        Assert.Equal(("Open Clan", "en, de", 18, 22, true), (got.Name, got.Languages, got.PrimeTimeStart, got.PrimeTimeEnd, got.IsRecruiting));
        Assert.Equal((7, "srv-f", 1), (got.ClanId, got.MainServerId, got.NumberOfActiveChars));
        Assert.Equal(2, api.ClanList("cf", 0, 10).Total);
        var onServer = api.ClanListWithServerAndClosedOption("cf", "srv-f", 0, 10, false);
        Assert.Equal("Open Clan", Assert.Single(onServer.List).Name);
        Assert.Empty(api.ClanListWithServerAndClosedOption("cf", "srv-g", 0, 10, true).List);
    }
}
