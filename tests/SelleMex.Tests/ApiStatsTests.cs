/*
 * Checks how failed requests settle. An error reply rejects with the backend's status code and
 * message. A request to a port with no listener rejects with code 0 and the transport error in
 * ErrorData. After both, the running-request count is back to its earlier value.
 */
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiStatsTests
{
    readonly BackendFixture backend;

    public ApiStatsTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void ErrorRepliesAndTransportFailuresRejectWithTheirErrorAndTheRequestCountDrops()
    {
        var before = ApiStats.RunningRequests;
        backend.Session("stats_user");
        var wrong = new ApiAccount(backend.Url).Login("stats_user", "wrong-password");
        Await(wrong, false);
        Assert.Equal((401, "wrong account name or password"), (wrong.ErrorCode, wrong.ErrorMessage));

        // Port 1 on loopback: nothing listens, so no reply arrives at all.
        var down = new ApiAccount("http://127.0.0.1:1").Login("stats_user", "secret1");
        Await(down, false);
        Assert.Equal(0, down.ErrorCode);
        Assert.NotNull(down.ErrorData);
        Assert.Equal(before, ApiStats.RunningRequests);
    }
}
