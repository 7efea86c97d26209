using System.Net.Http.Json;
using System.Text.Json;

namespace VELVADOR.IAM.Client;

/// <summary>
/// IAM svc client. Gọi POST api/Authorization/Check qua
/// AddStandardResilienceHandler. Token được Auth0TokenHandler attach — consumer không biết token.
/// </summary>
public sealed class IamClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, matching the IAM JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public IamClient(HttpClient http) => _http = http;

    public async Task<AuthorizationCheckResponse> CheckAsync(AuthorizationCheckRequest request, CancellationToken ct = default)
    {
        // BaseAddress HttpClient kết thúc bằng "/" → path tương đối "api/Authorization/Check"
        // cho "{baseUrl}/api/Authorization/Check". KHÔNG dùng
        // path bắt đầu bằng "/" (root-relative) — sẽ bỏ mất base path.
        using var response = await _http.PostAsJsonAsync("api/Authorization/Check", request, JsonOptions, ct).ConfigureAwait(false);
        // Non-2xx throws HttpRequestException once the resilience handler has finished its
        // retries.
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty Granted map instead of null.
        return await response.Content.ReadFromJsonAsync<AuthorizationCheckResponse>(JsonOptions, ct).ConfigureAwait(false) ?? new AuthorizationCheckResponse(new());
    }
}
