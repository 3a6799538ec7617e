/*
 * Checks that the synchronous account client reads admin status from the account record as it
 * stands now. IsAdmin turns true once the test route writes is_admin on the same session's
 * account, while IsVip stays false for this unpaid account.
 */
using PrilaRia.Common.Api;
using Xunit;

[Collection("backend")]
public class ApiAccountSyncTests
{
    readonly BackendFixture backend;

    public ApiAccountSyncTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void IsAdminFollowsTheAccountAndVipStaysUnpaid()
    {
        var api = new ApiAccountSync(backend.Url);
        var sid = backend.Session("accsync_user");
        Assert.False(api.IsAdmin(sid));
        backend.Post("/test/account/accsync_user", "{\"is_admin\":1}");
        Assert.True(api.IsAdmin(sid));
        Assert.False(api.IsVip(sid));
    }
}
