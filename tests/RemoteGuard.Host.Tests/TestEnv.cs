using System.Net;
using System.Net.Sockets;
using RemoteGuard.Host.Security;
using Xunit;

// The stand-ins keep their state in one folder named by an environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteGuard.Host.Tests;

internal static class TestEnv
{
    public static readonly string StubsDir = FindStubs();
    /// <summary>The folder of the store made last.</summary>
    public static string Dir { get; private set; } = "";

    /// <summary>Fresh stand-in state and a store in a new folder, listening on a free port.</summary>
    public static SecurityStore NewStore()
    {
        Dir = Path.Combine(Path.GetTempPath(), "rg-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("STUB_STATE", Path.Combine(Dir, "stubs"));
        var store = new SecurityStore(Dir);
        store.Config.Port = FreePort();
        store.SaveConfig();
        return store;
    }

    public static string StubState(string name) => Path.Combine(Dir, "stubs", name);

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }
}
