/*
 * Posts two updates for the same app id, then reads the registry through the promise client on the
 * pumping thread. The second update replaces the first, so Ccu, prime time and the VIP flag come
 * from it; IsVip is false because it was not set again. CanWorldEnd comes from the test route, and
 * a wrong key rejects the request.
 */
using System;
using System.Linq;
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiServersTests
{
    readonly BackendFixture backend;

    public ApiServersTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void UpdatesShowInTheRegistryOnTheMainThread()
    {
        var sync = new ApiServersSync(backend.Url, Key);
        sync.PostUpdate(new ApiServersSync.Server { AppId = "app-s", Name = "Alpha", Cluster = "cs1", Ccu = 5, CcuMax = 50, IsVip = true, GameTime = 1.5 });
        sync.PostUpdate(new ApiServersSync.Server { AppId = "app-s", Name = "Alpha", Cluster = "cs1", Ccu = 7, CcuMax = 50, PrimeTime = "18-22" });
        // The backend assigns the server id, so it is looked up before can_world_end is written.
        var id = sync.GetServers().Single(s => s.AppId == "app-s").Id;
        backend.Post("/test/server/" + id, "{\"can_world_end\":\"1\"}");

        var servers = Await(new ApiServers(backend.Url, Key).GetServers());
        Assert.Equal(Environment.CurrentManagedThreadId, servers.Thread);
        var s = servers.Value.Single(x => x.AppId == "app-s");
        Assert.Equal(("Alpha", "cs1", 7, 50, "18-22", false, true), (s.Name, s.Cluster, s.Ccu, s.CcuMax, s.PrimeTime, s.IsVip, s.CanWorldEnd));
        Await(new ApiServers(backend.Url, "wrong-key").GetServers(), false);
    }
}
