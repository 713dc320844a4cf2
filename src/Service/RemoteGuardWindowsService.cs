/*
 * The LocalSystem Windows service that hosts the same WebSocket server as the dashboard, started at
 * boot and kept through sign-outs, and the sc calls that install, remove and query it.
 */
using RemoteGuard.Host.Network;
using RemoteGuard.Host.Power;
using RemoteGuard.Host.Security;
using System.Globalization;
using System.ServiceProcess;

namespace RemoteGuard.Host.Service;

public sealed class RemoteGuardWindowsService : ServiceBase
{
    private const string Name = "RemoteGuardHost";
    private PowerGuardService? _powerGuard;
    private RemoteWebSocketServer? _server;

    public RemoteGuardWindowsService() => ServiceName = Name;

    protected override void OnStart(string[] args)
    {
        var store = new SecurityStore();
        _powerGuard = new PowerGuardService();
        _server = new RemoteWebSocketServer(store);
        _server.Start();
        if (store.Config.KeepAwake24x7)
            _powerGuard.StartKeepAwake(true);
    }

    protected override void OnStop()
    {
        _server?.Dispose();
        _powerGuard?.Dispose();
    }

    /// <summary>"Running", "Stopped", "Start Pending", … as sc reports it, "Not Installed", or "Error: …".</summary>
    public static string GetServiceStatus()
    {
        try
        {
            var (_, output) = ProcessRunner.Run("sc", $"query {Name}");
            if (output.Contains("1060")) return "Not Installed";
            var state = output.Split('\n').FirstOrDefault(l => l.Contains("STATE"));
            if (state == null) return "Error: " + output;
            var word = state.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Last();
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.Replace('_', ' ').ToLowerInvariant());
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }

    public static (bool ok, string message) InstallAndStartService()
    {
        var exe = typeof(RemoteGuardWindowsService).Assembly.Location;
        var (code, output) = ProcessRunner.Run("sc", $"create {Name} binPath= \"\\\"{exe}\\\" --service\" start= auto obj= LocalSystem DisplayName= \"RemoteGuard Host\"");
        // 1073: the service exists already, so it is only started.
        if (code != 0 && !output.Contains("1073")) return (false, "Service install failed: " + output);
        (code, output) = ProcessRunner.Run("sc", $"start {Name}");
        return code == 0 ? (true, "RemoteGuard 24/7 service installed and started.") : (false, "Service start failed: " + output);
    }

    public static (bool ok, string message) UninstallService()
    {
        ProcessRunner.Run("sc", $"stop {Name}");
        var (code, output) = ProcessRunner.Run("sc", $"delete {Name}");
        return code == 0 ? (true, "RemoteGuard service stopped and uninstalled.") : (false, "Service uninstall failed: " + output);
    }
}
