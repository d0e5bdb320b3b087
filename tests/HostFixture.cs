/*
 * Starts two apps for the integration tests and tears them down again. StartAsync first launches
 * SwissPostStandInServer on a free loopback port. It then builds the example host through
 * WebApplicationFactory, points its token and API URLs at that port, and forces the host to start.
 * Tests open browser-like sessions with ClientAsync or AdminAsync, or run service code with
 * InScopeAsync. DisposeAsync shuts down the host first and the other server after it.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Xunit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

/// <summary>
/// The example host (WebApplicationFactory) with the Swiss Post stand-in server running in the test process on 127.0.0.1.
/// </summary>
public sealed class HostFixture : IAsyncDisposable
{
    private readonly WebApplication _standIn;
    private readonly WebApplicationFactory<ExampleHost.EventPublisher> _factory;

    private HostFixture(WebApplication standIn, WebApplicationFactory<ExampleHost.EventPublisher> factory)
    {
        _standIn = standIn;
        _factory = factory;
    }

    public IServiceProvider Services => _factory.Services;

    public static async Task<HostFixture> StartAsync(Dictionary<string, string> settings = null)
    {
        // This runs before either app starts, and because it is a static call it acts on state of
        // SwissPostOAuthClient that is shared across the process, not only this fixture.
        API.SwissPostOAuthClient.InvalidateToken();
        // Port 0 lets the operating system pick a free port, so fixtures never clash over a fixed
        // one. The real address can only be read back after StartAsync.
        var standIn = SwissPostStandIn.SwissPostStandInServer.Build([], builder => builder.WebHost.UseUrls("http://127.0.0.1:0"));
        await standIn.StartAsync();
        var address = standIn.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        var factory = new WebApplicationFactory<ExampleHost.EventPublisher>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("SwissPostStandIn:TokenUrl", address + "/OAuthServer/token");
            builder.UseSetting("SwissPostStandIn:ApiBaseUrl", address + "/api/v1");
            foreach (var (key, value) in settings ?? [])
                builder.UseSetting(key, value);
        });
        // Reading Server builds and starts the host now rather than on the first request, so
        // start-up work has already run when StartAsync returns.
        _ = factory.Server;
        return new HostFixture(standIn, factory);
    }

    /// <summary>A browser session: cookies kept, redirects not followed; signed in when an e-mail is given.</summary>
    public async Task<HttpClient> ClientAsync(string email = null, string password = null)
    {
        // Redirects are not followed, so tests can check the 302 and its Location header. The
        // cookie container keeps the sign-in cookie for the session's later requests.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
        if (email != null)
        {
            var response = await client.PostAsync("/Home/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["password"] = password }));
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        }
        return client;
    }

    public Task<HttpClient> AdminAsync() => ClientAsync("admin@example.com", "admin");

    /// <summary>Runs code in a service scope of the host, as a request would.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        // EngineContext is static, so without this swap, code that resolves services through it
        // would miss this scope. The previous value is restored in finally, even when the action
        // throws.
        var previous = EngineContext.Current;
        EngineContext.Replace(new ServiceProviderEngine(scope.ServiceProvider));
        try
        {
            return await action(scope.ServiceProvider);
        }
        finally
        {
            EngineContext.Replace(previous);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _factory.DisposeAsync();
        await _standIn.StopAsync();
        await _standIn.DisposeAsync();
    }
}
