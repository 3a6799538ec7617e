/*
 * Drives the promise-based account client against the backend. Signup and login each return a
 * 32-hex-digit session id, Steam login rejects with 403, and a password reset is counted on the
 * account. Paid-only queries answer zero or false, and reserved names round-trip within limits set
 * on the account. Value and Await, imported from BackendFixture, settle each promise by pumping
 * the main-thread queue.
 */
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiAccountTests
{
    readonly BackendFixture backend;

    public ApiAccountTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void SignupLoginAndAccountAnswersWithLicenceAnswersUnpaid()
    {
        var api = new ApiAccount(backend.Url);
        var signup = Value(api.Signup("acc_signup", "secret1", "beta-key"));
        var sid = Value(api.Login("acc_signup", "secret1"));
        Assert.Matches("^[0-9a-f]{32}$", signup);
        Assert.Matches("^[0-9a-f]{32}$", sid);
        // Signup and login each hand out their own session, so the two ids differ.
        Assert.NotEqual(signup, sid);
        Assert.Equal("beta-key", backend.AccountField("acc_signup", "key"));
        var steam = api.LoginViaSteam("00ff");
        Await(steam, false);
        Assert.Equal(403, steam.ErrorCode);

        Assert.True(Value(api.ResetPassword("acc_signup")));
        Assert.Equal("1", backend.AccountField("acc_signup", "reset_requests"));
        Assert.Equal(0, Value(api.GetPlaytimeInSec(sid)));
        Assert.False(Value(api.IsVip(sid)));
        Assert.False(Value(api.OwnsGame(sid)));
        Assert.Equal(0, Value(api.GetFreeUntilTs(sid)));

        // The limits are raised first so that two character names and one clan name fit the
        // reservation below.
        backend.Post("/test/account/acc_signup", "{\"char_max\":2,\"clan_max\":1}");
        Assert.Equal(true, Value(api.SetReservedNames(sid, new[] { "Acc Hero", "AccBob" }, new[] { "Acc Clan" })));
        var names = Value(api.GetReservedNames(sid));
        Assert.Equal(new[] { "Acc Hero", "AccBob" }, names.CharNames);
        Assert.Equal(new[] { "Acc Clan" }, names.ClanNames);
        Assert.Equal((2, 1), (names.CharMax, names.ClanMax));
    }
}
