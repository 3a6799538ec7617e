/*
 * Checks the products client for an unpaid account, which has no products or features. The account
 * becomes connected once its token is posted to the backend's connect route. A token withdrawn
 * with UnToken is then unknown to that route.
 */
using PrilaRia.Common.Api;
using Xunit;
using static BackendFixture;

[Collection("backend")]
public class ApiProductsTests
{
    readonly BackendFixture backend;

    public ApiProductsTests(BackendFixture backend)
    {
        this.backend = backend;
    }

    [Fact]
    public void ProductsStayUnpaidAndATokenConnectsTheAccount()
    {
        var api = new ApiProducts(backend.Url);
        var sid = backend.Session("prod_user");
        Assert.Empty(Value(api.GetProducts(sid)));
        Assert.Empty(Value(api.GetFeatures(sid)));
        Value(api.ToggleActive(sid, "hat"));

        Assert.False(Value(api.IsAccountConnected(sid)));
        var token = Value(api.GetToken(sid));
        Assert.Equal("\"ok\"", backend.Post("/test/connect/" + token));
        Assert.True(Value(api.IsAccountConnected(sid)));

        token = Value(api.GetToken(sid));
        Value(api.UnToken(sid));
        Assert.Contains("no such token", backend.Post("/test/connect/" + token));
    }
}
