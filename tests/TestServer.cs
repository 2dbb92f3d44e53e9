using System.Net;
using System.Net.Sockets;
using DutyIsland.Stubs;
using Xunit;

// The services read their server addresses from process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DutyIsland.Tests;

internal static class TestServer
{
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Starts the stand-in in-process and points the weather service at it.
    /// </summary>
    public static StubServer Start(string? releaseDir = null)
    {
        var server = new StubServer(FreePort(), releaseDir);
        server.Start();
        Environment.SetEnvironmentVariable("DUTYISLAND_WEATHER_URL", server.BaseUrl + "weather/");
        return server;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "DutyIslandTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
