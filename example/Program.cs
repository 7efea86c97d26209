// Checks one user's permissions in a tenant: dotnet run --project example -- USER TENANT PERMISSION...
using Microsoft.Extensions.DependencyInjection;
using VELVADOR.IAM.Client;

var services = new ServiceCollection();
services.AddIamClient(o =>
{
    o.BaseUrl = Setting("IAM_BASE_URL");
    o.Auth0Domain = Setting("AUTH0_DOMAIN");
    o.ClientId = Setting("AUTH0_CLIENT_ID");
    o.ClientSecret = Setting("AUTH0_CLIENT_SECRET");
    o.Audience = Setting("AUTH0_AUDIENCE");
});
var client = services.BuildServiceProvider().GetRequiredService<IamClient>();

// args holds USER, then TENANT, then every remaining word as a permission; fewer than two
// arguments throws IndexOutOfRangeException.
var response = await client.CheckAsync(new AuthorizationCheckRequest(args[0], args[1], args[2..]));
foreach (var (permission, granted) in response.Granted)
{
    Console.WriteLine($"{permission}: {granted}");
}

// An unset variable becomes an empty string, not null.
static string Setting(string name) => Environment.GetEnvironmentVariable(name) ?? string.Empty;
