using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObbeRo.Core.PrintServer;

/// <summary>
/// The web host the print endpoints run in: the phone port on every network this machine is on, and a
/// port on this machine alone for its own browser.
/// </summary>
public static class WebServer
{
    public const int PhonePort = 9992;

    /// <summary>The port this machine's own browser prints on, next to the phone port.</summary>
    public const int BrowserPort = 9991;

    /// <summary>Why the browser's port could not be had when the server was last built. Null when it was.</summary>
    public static string? BrowserPortUnavailable { get; private set; }

    /// <summary>Tests listen on loopback rather than on every network; null listens on all of them.</summary>
    internal static IPAddress? PhoneAddressForTests { get; set; }

    /// <summary>
    /// The app, with the "AllowAll" CORS policy the pages on other origins need. A browser port that is
    /// taken leaves the phone port serving alone, and <see cref="BrowserPortUnavailable"/> says why.
    /// </summary>
    public static WebApplication Build()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // The app the server runs in keeps the process's signals: a SIGTERM ends it, server and all.
        builder.Services.AddSingleton<IHostLifetime, AppOwnedLifetime>();
        builder.Services.AddCors(options => options.AddPolicy("AllowAll", policy => policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));

        BrowserPortUnavailable = Probe(BrowserPort);
        var browserPortFree = BrowserPortUnavailable is null;
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            if (PhoneAddressForTests is { } address) kestrel.Listen(address, PhonePort);
            else kestrel.ListenAnyIP(PhonePort);
            if (browserPortFree) kestrel.Listen(IPAddress.Loopback, BrowserPort);
        });
        return builder.Build();
    }

    sealed class AppOwnedLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>Null when the loopback port can be bound, else the reason it cannot.</summary>
    static string? Probe(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
            return null;
        }
        catch (SocketException exception)
        {
            return $"Port {port} on this computer is not available, so its own browser cannot print through the print server: {exception.Message}";
        }
        finally
        {
            listener.Stop();
        }
    }
}
