/*
 * Fills leaderboard 4 of cluster "cl" with two numbers, only one of which belongs to a named
 * character. Pages and single entries are then read through the leaderboard client on the pumping
 * thread.
 */
using System;
using System.Linq;
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiLeaderboardTests
{
    readonly BackendFixture backend;

    public ApiLeaderboardTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void PagesListNamesByScoreOnTheMainThread()
    {
        var cluster = new ApiClusterSync(backend.Url, Key);
        var id = cluster.CreateCharacter(backend.Session("lb_user"), "cl", new ApiClusterSync.CharacterCreation { Name = "Top Bob" });
        cluster.SetCharacter("cl", id, "p", "srv-l", 501, true, 0);
        cluster.SetDataNumber("cl", 4, 501, 90f);
        cluster.SetDataNumber("cl", 4, 502, 40f);
        var api = new ApiLeaderboard(backend.Url);

        var page = Await(api.GetListDesc("cl", 4, 0, 10));
        Assert.Equal(Environment.CurrentManagedThreadId, page.Thread);
        // Positions start at 0 and go by descending number. Unique id 502 has no character, so its
        // name comes back as "???".
        Assert.Equal(new[] { (0, "Top Bob", 90f), (1, "???", 40f) }, page.Value.Select(e => (e.Position, e.Name, e.Number)));
        var one = Value(api.GetOne("cl", 4, 502));
        Assert.Equal((1, 40f), (one.Position, one.Number));
        // An id with no number resolves to null rather than rejecting.
        Assert.Null(Value(api.GetOne("cl", 4, 503)));
    }
}
