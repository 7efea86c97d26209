using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Http.Resilience;
using VELVADOR.IAM.Client;
using Xunit;

namespace IamClientTests;

public sealed class IamClientTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a fresh fake and empty
    /// request logs.
    /// </summary>
    private readonly FakeServer _fake = new();

    private IamClient Resolve()
    {
        var services = new ServiceCollection();
        services.AddIamClient(o =>
        {
            o.BaseUrl = "https://iam.test/iam";
            o.Auth0Domain = "tenant.auth0.test";
            o.ClientId = "client-1";
            o.ClientSecret = "secret-1";
            o.Audience = "https://iam.test/api";
        });
        // ConfigureAll reaches every named client, so both token and check requests go to the
        // fake.
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = _fake));
        // Zero retry delay keeps the retry tests from waiting between attempts.
        services.Configure<HttpStandardResilienceOptions>("IamClient-standard", o => o.Retry.Delay = TimeSpan.Zero);
        return services.BuildServiceProvider().GetRequiredService<IamClient>();
    }

    private static AuthorizationCheckRequest Request() => new("user-1", "tenant-a", ["docs.read", "docs.write"]);

    [Fact]
    public async Task Check_PostsCamelCaseBodyUnderBaseUrlPath_AndReturnsGranted()
    {
        var response = await Resolve().CheckAsync(Request());

        var check = _fake.Requests.Last();
        Assert.Equal(HttpMethod.Post, check.Method);
        // The BaseUrl path "/iam" is kept, and the check path is appended under it.
        Assert.Equal("https://iam.test/iam/api/Authorization/Check", check.Uri.ToString());
        Assert.Equal("""{"userId":"user-1","tenantId":"tenant-a","permissions":["docs.read","docs.write"]}""", check.Body);
        Assert.True(response.Granted["docs.read"]);
        Assert.False(response.Granted["docs.write"]);
    }

    [Fact]
    public async Task Token_IsFetchedWithClientCredentials_SentAsBearer_AndCached()
    {
        var client = Resolve();
        await client.CheckAsync(Request());
        await client.CheckAsync(Request());

        // Two checks with one token request show the token is cached.
        var token = Assert.Single(_fake.TokenRequests);
        Assert.Equal(HttpMethod.Post, token.Method);
        Assert.Equal("https://tenant.auth0.test/oauth/token", token.Uri.ToString());
        Assert.Equal("""{"grant_type":"client_credentials","client_id":"client-1","client_secret":"secret-1","audience":"https://iam.test/api"}""", token.Body);
        Assert.All(_fake.Requests.FindAll(r => !r.IsToken), r => Assert.Equal("Bearer token-1", r.Authorization));
    }

    [Fact]
    public async Task Token_ExpiringWithinTheBuffer_IsFetchedForEveryCheck()
    {
        // A 60 s lifetime falls inside the expiry buffer, so each check fetches anew; the numbered
        // token shows the newest one is sent.
        _fake.TokenJson = n => $$"""{"access_token":"token-{{n}}","expires_in":60}""";
        var client = Resolve();
        await client.CheckAsync(Request());
        await client.CheckAsync(Request());

        Assert.Equal(2, _fake.TokenRequests.Count);
        Assert.Equal("Bearer token-2", _fake.Requests.Last().Authorization);
    }

    [Fact]
    public async Task Token_FailedFetch_Throws_AndNextCheckFetchesAgain()
    {
        // Only the first token fetch fails; the second check must fetch again rather than reuse a
        // failure.
        _fake.TokenStatus = n => n == 1 ? HttpStatusCode.Unauthorized : HttpStatusCode.OK;
        var client = Resolve();

        await Assert.ThrowsAsync<HttpRequestException>(() => client.CheckAsync(Request()));
        var response = await client.CheckAsync(Request());

        Assert.Equal(2, _fake.TokenRequests.Count);
        Assert.True(response.Granted["docs.read"]);
    }

    [Fact]
    public async Task Token_AnswerWithoutAccessToken_Throws()
    {
        _fake.TokenJson = _ => """{"expires_in":86400}""";

        await Assert.ThrowsAsync<InvalidOperationException>(() => Resolve().CheckAsync(Request()));
    }

    [Fact]
    public async Task Check_TransientFailureIsRetried_LastingFailureThrows()
    {
        // A single 503 is retried; a lasting 500 throws once retries run out.
        _fake.CheckStatus = n => n == 1 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK;
        var response = await Resolve().CheckAsync(Request());
        Assert.True(response.Granted["docs.read"]);

        _fake.CheckStatus = _ => HttpStatusCode.InternalServerError;
        await Assert.ThrowsAsync<HttpRequestException>(() => Resolve().CheckAsync(Request()));
    }

    [Fact]
    public async Task Check_NullBody_GivesEmptyGranted()
    {
        // A JSON null body must give an empty Granted, not null.
        _fake.CheckJson = "null";

        var response = await Resolve().CheckAsync(Request());

        Assert.Empty(response.Granted);
    }
}
