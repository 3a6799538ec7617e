/*
 * Runs the promise-based cluster client. A cluster registered through the test route is listed
 * with its name, group and start time on the pumping thread. A character is created, a duplicate
 * name is rejected, and its flags read back. Once a server places the character with a unique id,
 * its name resolves, and deletion succeeds only once.
 */
using System;
using System.Linq;
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiClusterTests
{
    readonly BackendFixture backend;

    public ApiClusterTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void CharactersAreCreatedListedNamedAndDeletedOnTheMainThread()
    {
        backend.Post("/test/cluster/cw", "{\"name\":\"West\",\"group\":\"eu\",\"start_ts\":\"1700000000\"}");
        var api = new ApiCluster(backend.Url, Key);
        var sid = backend.Session("cw_user");

        var clusters = Await(api.GetClusters());
        Assert.Equal(Environment.CurrentManagedThreadId, clusters.Thread);
        var west = clusters.Value.Single(c => c.Id == "cw");
        Assert.Equal(("West", "eu", 1700000000), (west.Name, west.Group, west.UnixTimestampStart));

        var id = Value(api.CreateCharacter(sid, "cw", new ApiClusterSync.CharacterCreation { Name = "West Bob", IsLookingForClan = true }));
        // Reusing the name "West Bob" in the same cluster rejects the promise.
        Await(api.CreateCharacter(sid, "cw", new ApiClusterSync.CharacterCreation { Name = "West Bob" }), false);
        Assert.True(Value(api.SetNotificationOnServerOpenForCharacter(sid, "cw", id, true)));
        var bob = Value(api.GetCharacters(sid, "cw")).Single();
        Assert.Equal((id, "West Bob", true, true), (bob.Id, bob.Name, bob.IsLookingForClan, bob.IsNotificationOnOpen));

        // The synchronous client gives the character unique id 901, which GetCharacterName then
        // looks up.
        new ApiClusterSync(backend.Url, Key).SetCharacter("cw", id, "p", "srv-w", 901, true, 0);
        Assert.Equal("West Bob", Value(api.GetCharacterName(sid, "cw", 901)));
        Assert.True(Value(api.DeleteCharacter(sid, "cw", id)));
        // The character is already gone, so a second deletion answers false.
        Assert.False(Value(api.DeleteCharacter(sid, "cw", id)));
    }
}
