using System.Net;
using System.Text;

namespace IamClientTests;

/// <summary>
/// Innermost handler of both HTTP clients: answers as the Auth0 token endpoint and as the IAM
/// service, and records each request.
/// </summary>
public sealed class FakeServer : HttpMessageHandler
{
    public sealed record Seen(HttpMethod Method, Uri Uri, string? Authorization, string Body)
    {
        public bool IsToken => Uri.AbsolutePath == "/oauth/token";
    }

    public List<Seen> Requests { get; } = new();
    public List<Seen> TokenRequests => Requests.FindAll(r => r.IsToken);

    // Each takes the 1-based count of requests seen so far at that endpoint.
    public Func<int, HttpStatusCode> TokenStatus { get; set; } = _ => HttpStatusCode.OK;
    public Func<int, HttpStatusCode> CheckStatus { get; set; } = _ => HttpStatusCode.OK;
    public Func<int, string> TokenJson { get; set; } = n => $$"""{"access_token":"token-{{n}}","expires_in":86400}""";
    public string CheckJson { get; set; } = """{"granted":{"docs.read":true,"docs.write":false}}""";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        var seen = new Seen(request.Method, request.RequestUri!, request.Headers.Authorization?.ToString(), body);
        Requests.Add(seen);
        var count = Requests.Count(r => r.IsToken == seen.IsToken);
        return new HttpResponseMessage(seen.IsToken ? TokenStatus(count) : CheckStatus(count))
        {
            Content = new StringContent(seen.IsToken ? TokenJson(count) : CheckJson, Encoding.UTF8, "application/json"),
        };
    }
}
