/*
 * Checks that the newsletter flag is written to the account field and that the malformed address
 * "not-a-mail" rejects the promise. A valid address then turns HasEmail from false to true.
 */
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiEmailTests
{
    readonly BackendFixture backend;

    public ApiEmailTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void NewsletterAndMailAreStoredAndABadMailRejects()
    {
        var api = new ApiEmail(backend.Url);
        var sid = backend.Session("mail_user");
        Value(api.SetNewsletter(sid, 1));
        Assert.Equal("1", backend.AccountField("mail_user", "newsletter"));
        Assert.False(Value(api.HasEmail(sid)));
        Await(api.SetEmail(sid, "not-a-mail"), false);
        Value(api.SetEmail(sid, "player@mail.example"));
        Assert.True(Value(api.HasEmail(sid)));
    }
}
