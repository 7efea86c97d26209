namespace VELVADOR.IAM.Client;

/// <summary>
/// Options cho IAM client. Base URL của IAM svc +
/// cặp Auth0 client_id/secret M2M → access_token cho IAM svc.
/// </summary>
public sealed class IamClientOptions
{
    /// <summary>
    /// Any path in BaseUrl is kept: registration appends a trailing slash so relative request paths
    /// extend it.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;
    /// <summary>Domain Auth0 (host, không kèm scheme).</summary>
    public string Auth0Domain { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
}
