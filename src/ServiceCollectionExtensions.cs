/*
 * Registers the options, a token handler and a typed IamClient whose pipeline holds both that
 * handler and the standard resilience handler, with the base address taken from the options.
 */
using Microsoft.Extensions.DependencyInjection;

namespace VELVADOR.IAM.Client;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Đăng ký IamClient: bind IamClientOptions, Auth0TokenHandler (Authorization Bearer auto,
    /// cached token), resilience (retry + circuit breaker), BaseAddress = options.BaseUrl.
    /// </summary>
    public static IServiceCollection AddIamClient(this IServiceCollection services, Action<IamClientOptions> configure)
    {
        services.Configure(configure);

        // A separate named client carries the token requests, so fetching a token does not itself
        // go through Auth0TokenHandler.
        services.AddHttpClient("Auth0TokenHandler");
        // Transient, so each handler pipeline the factory builds gets its own instance and its own
        // token cache.
        services.AddTransient(sp =>
        {
            var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<IamClientOptions>>();
            var httpFactory = sp.GetRequiredService<IHttpClientFactory>();
            return new Auth0TokenHandler(options, httpFactory.CreateClient("Auth0TokenHandler"));
        });

        services.AddHttpClient<IamClient>(
                (sp, client) =>
                {
                    var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<IamClientOptions>>().Value;
                    client.BaseAddress = new Uri(EnsureTrailingSlash(options.BaseUrl));
                })
            .AddHttpMessageHandler<Auth0TokenHandler>()
            .AddStandardResilienceHandler();

        return services;
    }

    private static string EnsureTrailingSlash(string url) =>
        !string.IsNullOrEmpty(url) && !url.EndsWith('/') ? url + '/' : url;
}
