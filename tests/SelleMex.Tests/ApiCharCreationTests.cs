/*
 * Checks the character-creation client. A character named "Cc Taken" is first created on another
 * account through the synchronous cluster client, so the name check answers false for it and true
 * for a free name. The limit query resolves on the thread that pumps the main-thread queue, and it
 * rejects for an unknown session.
 */
using System;
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiCharCreationTests
{
    readonly BackendFixture backend;

    public ApiCharCreationTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void LimitAndNameChecksComeBackOnTheMainThread()
    {
        var other = backend.Session("cc_other");
        new ApiClusterSync(backend.Url, Key).CreateCharacter(other, "cc-cluster", new ApiClusterSync.CharacterCreation { Name = "Cc Taken" });
        var api = new ApiCharCreation(backend.Url);
        var sid = backend.Session("cc_user");

        var limit = Await(api.Limit(sid, "1"));
        Assert.Equal((3, Environment.CurrentManagedThreadId), limit);
        Assert.True(Value(api.Can(sid, "1", "Cc Free")));
        Assert.False(Value(api.Can(sid, "1", "Cc Taken")));
        Await(api.Limit("no-session", "1"), false);
    }
}
