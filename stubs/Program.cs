// Stand-in for two servers that can't be had here: Auth0's token endpoint (a plain sign-in
// stand-in) and the IAM service's permission check (a small working replacement).
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var auth0 = app.Configuration.GetSection("Auth0");
var grants = app.Configuration.GetSection("Grants").Get<Dictionary<string, Dictionary<string, string[]>>>() ?? new();
var issued = new ConcurrentDictionary<string, DateTimeOffset>();

app.MapPost("/oauth/token", (Dictionary<string, string?> body) =>
{
    if (body.GetValueOrDefault("grant_type") != "client_credentials"
        || body.GetValueOrDefault("client_id") != auth0["ClientId"]
        || body.GetValueOrDefault("client_secret") != auth0["ClientSecret"]
        || body.GetValueOrDefault("audience") != auth0["Audience"])
    {
        return Results.Unauthorized();
    }

    var expiresIn = auth0.GetValue<int>("ExpiresIn");
    // Tokens here are random hex strings kept in memory, unlike Auth0, which issues signed JWTs.
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    issued[token] = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
    app.Logger.LogInformation("Issued a token for {ClientId}, expiring in {ExpiresIn} s", auth0["ClientId"], expiresIn);
    return Results.Ok(new { access_token = token, token_type = "Bearer", expires_in = expiresIn });
});

app.MapPost("/api/Authorization/Check", (HttpRequest request, CheckRequest check) =>
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !issued.TryGetValue(header["Bearer ".Length..], out var expiresAt)
        || expiresAt <= DateTimeOffset.UtcNow)
    {
        return Results.Unauthorized();
    }

    var held = grants.GetValueOrDefault(check.TenantId)?.GetValueOrDefault(check.UserId) ?? [];
    return Results.Ok(new { granted = check.Permissions.Distinct().ToDictionary(p => p, held.Contains) });
});

app.Run();

sealed record CheckRequest(string UserId, string TenantId, string[] Permissions);
