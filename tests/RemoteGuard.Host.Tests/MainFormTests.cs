using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RemoteGuard.Host.Network;
using RemoteGuard.Host.Power;
using RemoteGuard.Host.Security;
using RemoteGuard.Host.UI;
using Xunit;

namespace RemoteGuard.Host.Tests;

/// <summary>The dashboard as Program.Main builds it; needs an X display (xvfb-run).</summary>
public sealed class MainFormTests : IDisposable
{
    private readonly SecurityStore _store = TestEnv.NewStore();
    private readonly RemoteWebSocketServer _server;
    private readonly MainForm _form;
    private readonly List<string> _dialogs = new();

    public MainFormTests()
    {
        _server = new RemoteWebSocketServer(_store);
        _form = new MainForm(_store, new PowerGuardService(), _server, new TunnelManager());
    }

    public void Dispose()
    {
        if (!_form.IsDisposed) TrayItem("Exit RemoteGuard").PerformClick();
    }

    private ToolStripItem TrayItem(string text)
    {
        var tray = (NotifyIcon)typeof(MainForm).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form);
        return tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
    }

    private IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private T Find<T>(Func<T, bool> match) where T : Control => All(_form).OfType<T>().First(match);

    private Label Badge(string prefix) => Find<Label>(l => l.Text.StartsWith(prefix));

    /// <summary>Raises the button's Click and closes, and notes the caption of, any message box it shows.</summary>
    private void Click(string text, int nth = 0)
    {
        var button = All(_form).OfType<Button>().Where(b => b.Text == text).ElementAt(nth);
        using var closer = new System.Windows.Forms.Timer { Interval = 300 };
        closer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != _form).ToList())
            {
                _dialogs.Add(box.Text);
                box.Close();
            }
        };
        closer.Start();
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, new object[] { EventArgs.Empty });
        PumpUntil(() => true, 400);
    }

    private static void PumpUntil(Func<bool> done, int ms = 8000)
    {
        var watch = Stopwatch.StartNew();
        do { Application.DoEvents(); Thread.Sleep(20); } while (!done() && watch.ElapsedMilliseconds < ms);
        Assert.True(done());
    }

    [Fact]
    public void Start_hosts_server_keeps_saved_security_boxes_and_copies_first_token()
    {
        PumpUntil(() => Badge("Server:").Text == $"Server: Running on port {_store.Config.Port}");
        Assert.Equal("Service: Not Installed", Badge("Service:").Text);
        Assert.Equal("24/7 Guard: Active", Badge("24/7 Guard").Text);
        Assert.True(Find<CheckBox>(c => c.Text.StartsWith("Require PC Confirmation")).Checked);
        _store.Reload();
        Assert.True(_store.Config.RequirePcConfirmationForNewDevice);
        Assert.True(_store.Config.AllowLockScreenAccess);

        Click("Copy");
        Assert.Matches($@"^ws://[0-9.]+:{_store.Config.Port}/ws$", Clipboard.GetText());
    }

    [Fact]
    public void Closing_hides_to_tray_and_exit_disposes_the_services()
    {
        _form.Show();
        _form.Close();
        PumpUntil(() => !_form.Visible);
        Assert.True(_form.IsHandleCreated && !_form.IsDisposed);
        TrayItem("Open Dashboard").PerformClick();
        Assert.True(_form.Visible);

        TrayItem("Exit RemoteGuard").PerformClick();
        Assert.True(_form.IsDisposed);
        var connect = Task.Run(() => new ClientWebSocket().ConnectAsync(new Uri($"ws://127.0.0.1:{_store.Config.Port}/ws"), CancellationToken.None));
        PumpUntil(() => connect.IsCompleted);
        Assert.True(connect.IsFaulted);
    }

    [Fact]
    public void Pairing_code_needs_a_master_password_that_is_long_enough()
    {
        Click("Generate 6-Digit Code & QR");
        Assert.Equal("Master Password Required", _dialogs.Last());
        var password = Find<TextBox>(t => t.UseSystemPasswordChar && t.Width == 280);
        password.Text = "short";
        Click("Set / Update Master Password");
        Assert.Equal("Password Error", _dialogs.Last());
        Assert.Equal("short", password.Text);

        password.Text = "long enough";
        Click("Set / Update Master Password");
        Assert.StartsWith("Master Password: SET", Badge("Master Password:").Text);
        Assert.DoesNotContain("long enough", File.ReadAllText(Path.Combine(TestEnv.Dir, "config.json")));
        Assert.True(new SecurityStore(TestEnv.Dir).VerifyMasterPassword("long enough"));
        Assert.False(_store.VerifyMasterPassword("long enougH"));

        Click("Generate 6-Digit Code & QR");
        Assert.Matches("^[0-9]{6}$", Find<Label>(l => l.Font.Size == 26f).Text);
        Assert.Equal(_store.ActivePairingCode, Find<Label>(l => l.Font.Size == 26f).Text);
        Assert.NotNull(Find<PictureBox>(_ => true).Image);
    }

    [Fact]
    public void Tunnel_fills_log_and_url_redraws_the_qr_and_stops()
    {
        _store.SetMasterPassword("long enough");
        TrayItem("Generate Pairing Code").PerformClick();
        var qr = Find<PictureBox>(_ => true);
        var lanQr = qr.Image;
        var url = Find<TextBox>(t => t.Text.StartsWith("(Click"));

        Click("Start Internet Tunnel (Cloudflare)");
        PumpUntil(() => url.Text.StartsWith("wss://"));
        Assert.Matches(@"^wss://[a-z-]+\.trycloudflare\.com/ws$", url.Text);
        Assert.NotSame(lanQr, qr.Image);
        Assert.Contains($"http://localhost:{_store.Config.Port}", Find<TextBox>(t => t.Multiline && t.Height == 200).Text);

        Click("Stop Internet Tunnel");
        Assert.Equal("(Tunnel stopped)", url.Text);
        Assert.NotNull(Find<Button>(b => b.Text == "Start Internet Tunnel (Cloudflare)"));
    }

    [Fact]
    public void Phone_pairs_is_listed_counted_and_audited_then_revoked()
    {
        Find<CheckBox>(c => c.Text.StartsWith("Require PC Confirmation")).Checked = false;
        _store.SetMasterPassword("long enough");
        var auth = $"{{\"type\":\"auth\",\"deviceId\":\"p1\",\"deviceName\":\"Pixel\",\"pairingCode\":\"{_store.GeneratePairingCode(TimeSpan.FromMinutes(10))}\",\"password\":\"long enough\"}}";
        var ws = new ClientWebSocket(); // left open: its Dispose would wait for this blocked thread
        // Off the form's thread: the client's continuations must not wait for this blocked thread.
        var sent = Task.Run(async () =>
        {
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_store.Config.Port}/ws"), CancellationToken.None);
            await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(auth)), WebSocketMessageType.Text, true, CancellationToken.None);
        });

        var devices = Find<ListView>(_ => true);
        PumpUntil(() => Badge("Connected:").Text == "Connected: 1" && devices.Items.Count == 1);
        Assert.Equal(new[] { "Pixel", "p1", "127.0.0.1" }, devices.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text));
        PumpUntil(() => Find<TextBox>(t => t.WordWrap == false).Text.Contains("Accepted: Pixel (p1)"));

        _form.Show();
        Find<TabControl>(_ => true).SelectedIndex = 1;
        devices.Items[0].Selected = true;
        Click("Revoke Selected Device");
        Assert.Empty(devices.Items);
        Assert.Empty(new SecurityStore(TestEnv.Dir).Config.TrustedDevices);
    }

    [Fact]
    public void Power_firewall_and_service_buttons_drive_the_system_tools()
    {
        Click("Apply 24/7 & Lid-Close Policy");
        Assert.Contains("dc.LIDACTION=0", File.ReadAllText(TestEnv.StubState("powercfg")));
        Assert.StartsWith("Applied", Find<Label>(l => l.Location.Y == 200).Text);
        Click("Restore Default Windows Power");
        Assert.False(File.Exists(TestEnv.StubState("powercfg")));
        Assert.Equal("24/7 Guard: Off", Badge("24/7 Guard").Text);

        Click("Allow Firewall Port");
        Click("Allow Firewall Port");
        Assert.Equal(new[] { "Firewall", "Firewall" }, _dialogs);
        Assert.Contains($"localport={_store.Config.Port}", Assert.Single(File.ReadAllLines(TestEnv.StubState("netsh-rules"))));

        File.WriteAllText(TestEnv.StubState("sc"), ""); // sc can't record the service, so the install fails
        Click("Install & Start 24/7 Windows Service");
        PumpUntil(() => Badge("Server:").Text == $"Server: Running on port {_store.Config.Port}");
        File.Delete(TestEnv.StubState("sc"));
        Click("Install & Start 24/7 Windows Service");
        Assert.Equal("Service: Running", Badge("Service:").Text);
        Click("Stop & Uninstall Service");
        Assert.Equal("Service: Not Installed", Badge("Service:").Text);
        PumpUntil(() => Badge("Server:").Text == $"Server: Running on port {_store.Config.Port}");
    }
}
