/*
 * Attaches a bearer access token, fetched with the OAuth client-credentials grant, to each request
 * that passes through this handler. SendAsync asks GetTokenAsync for a token, which returns the
 * cached one while the current time is before the stored expiry. Otherwise it posts the configured
 * client id, secret and audience to the Auth0 domain's token endpoint on its own HttpClient. A
 * one-slot semaphore serialises refreshes, so concurrent callers that miss the cache wait and then
 * reuse the token the first caller fetched.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace VELVADOR.IAM.Client;

/// <summary>
/// DelegatingHandler tự lấy Auth0 M2M access_token (client_credentials) và attach
/// "Authorization: Bearer ..." cho MỌI request outbound của IamClient — consumer KHÔNG biết token.
/// Cache token giữ tới (expires_in − 60s) để không gọi Auth0 /oauth/token trên mỗi request.
/// Token acquisition dùng HttpClient RIÊNG được inject.
/// </summary>
public sealed class Auth0TokenHandler : DelegatingHandler
{
    private readonly IamClientOptions _options;
    private readonly HttpClient _tokenHttpClient;
    private string? _cachedToken;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Starts at MinValue so the expiry check fails until a token has been fetched.
    /// </summary>
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;
    private static readonly TimeSpan ExpiryBuffer = TimeSpan.FromSeconds(60);

    public Auth0TokenHandler(IOptions<IamClientOptions> options, HttpClient tokenHttpClient)
    {
        _options = options.Value;
        _tokenHttpClient = tokenHttpClient;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await GetTokenAsync(cancellationToken).ConfigureAwait(false);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> GetTokenAsync(CancellationToken ct)
    {
        // Lock-free fast path for the common case of a still-valid cached token.
        if (_cachedToken is not null && DateTimeOffset.UtcNow < _expiresAt)
        {
            return _cachedToken;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after taking the gate, so a caller that waited while another refreshed
            // returns the new token without sending a second request.
            if (_cachedToken is not null && DateTimeOffset.UtcNow < _expiresAt)
            {
                return _cachedToken;
            }

            var tokenUrl = $"https://{_options.Auth0Domain}/oauth/token";
            var body = new
            {
                grant_type = "client_credentials",
                client_id = _options.ClientId,
                client_secret = _options.ClientSecret,
                audience = _options.Audience,
            };

            using var response = await _tokenHttpClient.PostAsJsonAsync(tokenUrl, body, ct).ConfigureAwait(false);
            // A non-success status throws here before anything is cached, so the next call tries
            // the token endpoint again.
            response.EnsureSuccessStatusCode();

            var tokenResponse = await response.Content.ReadFromJsonAsync<Auth0TokenResponse>(ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Auth0 trả token response rỗng.");
            if (string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                throw new InvalidOperationException("Auth0 token response thiếu access_token.");
            }

            _cachedToken = tokenResponse.AccessToken;
            // Expires 60 seconds before the lifetime Auth0 reports: expires_in 86400 caches for
            // 86340 seconds, while 60 or less is already past and forces a fetch on every call.
            _expiresAt = DateTimeOffset.UtcNow
                .AddSeconds(tokenResponse.ExpiresIn)
                .Subtract(ExpiryBuffer);
            return _cachedToken;
        }
        finally
        {
            // Released in finally so a failed or cancelled token request cannot leave the gate
            // held for later callers.
            _gate.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _gate.Dispose();
        }
        base.Dispose(disposing);
    }

    private sealed record Auth0TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);
}
