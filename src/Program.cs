using RemoteGuard.Host.Network;
using RemoteGuard.Host.Power;
using RemoteGuard.Host.Security;
using RemoteGuard.Host.Service;
using RemoteGuard.Host.UI;
using System.ServiceProcess;
using System.Windows.Forms;

namespace RemoteGuard.Host;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            ServiceBase.Run(new RemoteGuardWindowsService());
            return;
        }

        var store = new SecurityStore();
        var powerGuard = new PowerGuardService();
        var server = new RemoteWebSocketServer(store);
        var tunnel = new TunnelManager();
        Application.Run(new MainForm(store, powerGuard, server, tunnel));
    }
}
