/*
 * Builds the host's dashboard window around four shared services: a security store, a power guard,
 * a WebSocket server and a tunnel manager. The form is handed these services, builds its tabs,
 * subscribes to their events and fills the controls from the store's config. Then it starts the
 * server itself unless the background service already reports Running. Button handlers write
 * settings into `_store.Config` and save them, then call the matching service. Service and tunnel
 * events come in through `BeginInvoke`, so control updates run on the UI thread. Closing the
 * window hides it to the tray; only the tray Exit or a non-user close disposes the services.
 */
using QRCoder;
using RemoteGuard.Host.Network;
using RemoteGuard.Host.Power;
using RemoteGuard.Host.Security;
using RemoteGuard.Host.Service;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace RemoteGuard.Host.UI;

public sealed class MainForm : Form
{
    /// <summary>
    /// The form uses these services but does not create them, yet `OnFormClosing` disposes the
    /// tunnel, server and power guard on a real exit. Nothing else should use them after the window
    /// is gone.
    /// </summary>
    private readonly SecurityStore _store;
    private readonly PowerGuardService _powerGuard;
    private readonly RemoteWebSocketServer _server;
    private readonly TunnelManager _tunnel;
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Set only by the tray menu's Exit item. It lets `OnFormClosing` tell a real exit apart from
    /// the user closing the window, which only hides it to the tray.
    /// </summary>
    private bool _reallyExit;

    // UI Controls
    private Label _lblServerStatus, _lblServiceStatus, _lblPowerStatus, _lblClients;
    private TextBox _txtLanUrl, _txtTunnelUrl, _txtTunnelToken;
    private Button _btnTunnelToggle;
    private Label _lblPairingCode;
    private PictureBox _picQr;
    private TextBox _txtTunnelLog;
    private TextBox _txtNewPassword;
    private Label _lblPasswordState;
    private CheckBox _chkAllowLockScreen, _chkConfirmNewDevice, _chkConfirmUnlocked;
    private ListView _lvDevices;
    private CheckBox _chkLidDoNothing, _chkKeepAwake;
    private Label _lblPowerLog;
    private TextBox _txtAudit;

    /// <summary>
    /// Shared palette for every control the form builds, read as instance fields by the layout
    /// helpers and the status refresh methods.
    /// </summary>
    private readonly Color BgDark = Color.FromArgb(18, 22, 30);
    private readonly Color CardDark = Color.FromArgb(28, 34, 46);
    private readonly Color Accent = Color.FromArgb(56, 189, 248); // Cyan
    private readonly Color AccentGreen = Color.FromArgb(34, 197, 94);
    private readonly Color AccentRed = Color.FromArgb(239, 68, 68);
    private readonly Color TextPrimary = Color.FromArgb(241, 245, 249);
    private readonly Color TextMuted = Color.FromArgb(148, 163, 184);

    public MainForm(SecurityStore store, PowerGuardService powerGuard, RemoteWebSocketServer server, TunnelManager tunnel)
    {
        _store = store;
        _powerGuard = powerGuard;
        _server = server;
        _tunnel = tunnel;

        Text = "RemoteGuard Host — 24/7 Secure Remote Control";
        Size = new Size(920, 680);
        MinimumSize = new Size(860, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgDark;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 9.5f);

        // Tray Icon Setup
        _trayIcon = new NotifyIcon
        {
            Text = "RemoteGuard Host (24/7 Active)",
            Icon = SystemIcons.Shield,
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };
        // Double-clicking the tray icon is the only other way, besides the tray menu, to bring a
        // hidden window back.
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        // The order matters: `BuildUi` creates the controls that `WireEvents`' handlers,
        // `RefreshAllUi` and `StartLocalHostIfServiceNotRunning` write to. The handle is created
        // and events are wired before the server starts, so the `BeginInvoke` of status changes
        // raised while it starts works and reaches the header badges. Keep-awake is applied
        // before `RefreshAllUi`, so the "24/7 Guard" badge shows the state it leaves.
        BuildUi();
        CreateHandle();
        WireEvents();
        StartLocalHostIfServiceNotRunning();
        RefreshAllUi();
    }

    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Dashboard", null, (_, _) => RestoreFromTray());
        // Restores the window first so the new code and QR image are visible when they are drawn.
        menu.Items.Add("Generate Pairing Code", null, (_, _) => { RestoreFromTray(); GenerateNewPairingCode(); });
        menu.Items.Add(new ToolStripSeparator());
        // Sets the flag before `Close` so `OnFormClosing` lets the close go through instead of
        // hiding the window.
        menu.Items.Add("Exit RemoteGuard", null, (_, _) => { _reallyExit = true; Close(); });
        return menu;
    }

    private void RestoreFromTray()
    {
        Show();
        // `Show` alone would leave a minimized window minimized, so the state is reset to Normal
        // before the window is brought to the front.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close without the Exit flag is turned into hide-to-tray. Other reasons, such
        // as a Windows shutdown or an application exit, fall through to the full teardown.
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _trayIcon.ShowBalloonTip(2000, "RemoteGuard", "Running in background (24/7 Guard Active).", ToolTipIcon.Info);
            return;
        }

        // The tray icon is hidden before it is disposed so it leaves the notification area right
        // away. The services are disposed before the base handler runs.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _tunnel.Dispose();
        _server.Dispose();
        _powerGuard.Dispose();
        base.OnFormClosing(e);
    }

    private void BuildUi()
    {
        // Header Panel
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 86,
            BackColor = CardDark,
            Padding = new Padding(18, 12, 18, 10)
        };

        var lblTitle = new Label
        {
            Text = "RemoteGuard Host",
            Font = new Font("Segoe UI Semibold", 16f),
            ForeColor = Accent,
            AutoSize = true,
            Location = new Point(18, 10)
        };

        var lblSubtitle = new Label
        {
            Text = "3-Layer Privacy (Device Trust + Fingerprint + Conditional IP/VPN Password)\n• 24/7 Lid-Closed Always-On",
            ForeColor = TextMuted,
            AutoSize = true,
            Location = new Point(20, 42)
        };

        _lblServerStatus = MakeBadge(500, 14, "Server: Starting...", Accent);
        _lblServiceStatus = MakeBadge(680, 14, "Service: Checking...", TextMuted);
        _lblPowerStatus = MakeBadge(500, 46, "24/7 Guard: Active", AccentGreen);
        _lblClients = MakeBadge(680, 46, "Connected: 0", TextPrimary);

        // Header badges are placed at fixed pixel positions in two columns, not laid out. Longer
        // status text from the services can run into the next badge.
        header.Controls.AddRange(new Control[] { lblTitle, lblSubtitle, _lblServerStatus, _lblServiceStatus, _lblPowerStatus, _lblClients });
        Controls.Add(header);

        // Tabs
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Padding = new Point(14, 6),
            Font = new Font("Segoe UI Semibold", 9.5f)
        };

        tabs.TabPages.Add(BuildConnectTab());
        tabs.TabPages.Add(BuildSecurityTab());
        tabs.TabPages.Add(BuildPowerTab());
        tabs.TabPages.Add(BuildAuditTab());

        var tabPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        tabPanel.Controls.Add(tabs);
        // The header is added first and the tab panel is brought to the front. WinForms docks from
        // the back of the z-order to the front, so the Top header takes its 86 pixels first and
        // the Fill panel takes the rest.
        Controls.Add(tabPanel);
        tabPanel.BringToFront();
    }

    /// <summary>
    /// Creates an auto-sized status label at a fixed header position. The four header badges are
    /// made here and later rewritten by `RefreshStatusBadges`, `StartLocalHostIfServiceNotRunning`
    /// and the server events.
    /// </summary>
    private Label MakeBadge(int x, int y, string text, Color color)
        => new()
        {
            Text = text,
            ForeColor = color,
            Font = new Font("Segoe UI Semibold", 9f),
            AutoSize = true,
            Location = new Point(x, y)
        };

    /// <summary>
    /// Shared flat button style. The default 170 by 34 size applies only where a caller passes no
    /// width or height, and every call here passes both.
    /// </summary>
    private Button MakeButton(string text, Color bg, int w = 170, int h = 34)
    {
        var btn = new Button
        {
            Text = text,
            Width = w,
            Height = h,
            FlatStyle = FlatStyle.Flat,
            BackColor = bg,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9f),
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }

    // ================= Connect & Pairing Tab =================
    private TabPage BuildConnectTab()
    {
        var tab = new TabPage("Connect & Internet") { BackColor = BgDark, ForeColor = TextPrimary, Padding = new Padding(14) };

        // Left Panel: URLs & Tunnel
        var leftPanel = new Panel { Dock = DockStyle.Left, Width = 520, BackColor = CardDark, Padding = new Padding(14) };
        
        var lblLanTitle = new Label { Text = "Local / Tailscale WebSocket URL", ForeColor = TextMuted, AutoSize = true, Location = new Point(14, 14) };
        // Read-only and filled by `RefreshAllUi`. It can hold a second address in brackets, which
        // `CopyText` and `GenerateNewPairingCode` strip by keeping the first space-separated
        // token.
        _txtLanUrl = new TextBox { Location = new Point(14, 36), Width = 400, ReadOnly = true, BackColor = BgDark, ForeColor = TextPrimary, BorderStyle = BorderStyle.FixedSingle };
        var btnCopyLan = MakeButton("Copy", Color.FromArgb(51, 65, 85), 76, 26);
        btnCopyLan.Location = new Point(422, 35);
        btnCopyLan.Click += (_, _) => CopyText(_txtLanUrl.Text);

        var lblTunnelTitle = new Label { Text = "Internet Tunnel URL (Anywhere via Mobile Data / Wi-Fi)", ForeColor = Accent, AutoSize = true, Location = new Point(14, 76) };
        // Starts with a placeholder and is overwritten by the `TunnelUrlReady` handler or by
        // `ToggleTunnelAsync` when the tunnel stops.
        _txtTunnelUrl = new TextBox { Location = new Point(14, 98), Width = 400, ReadOnly = true, BackColor = BgDark, ForeColor = AccentGreen, BorderStyle = BorderStyle.FixedSingle, Text = "(Click 'Start Internet Tunnel' below)" };
        var btnCopyTunnel = MakeButton("Copy", Color.FromArgb(51, 65, 85), 76, 26);
        btnCopyTunnel.Location = new Point(422, 97);
        btnCopyTunnel.Click += (_, _) => CopyText(_txtTunnelUrl.Text);

        // Custom Tunnel Token
        var lblTokenTitle = new Label { Text = "Optional: Cloudflare Named Tunnel Token (blank = free Quick Tunnel)", ForeColor = TextMuted, AutoSize = true, Location = new Point(14, 136) };
        // Masked because it holds a tunnel token. `ToggleTunnelAsync` trims it and saves it to
        // config, and `RefreshAllUi` loads it back.
        _txtTunnelToken = new TextBox { Location = new Point(14, 158), Width = 484, BackColor = BgDark, ForeColor = TextPrimary, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };

        _btnTunnelToggle = MakeButton("Start Internet Tunnel (Cloudflare)", Color.FromArgb(2, 132, 199), 260, 36);
        _btnTunnelToggle.Location = new Point(14, 196);
        // The handler is async void through the lambda. Exceptions from starting the tunnel are
        // caught inside `ToggleTunnelAsync`, so they do not escape to the UI thread.
        _btnTunnelToggle.Click += async (_, _) => await ToggleTunnelAsync();

        var btnFirewall = MakeButton("Allow Firewall Port", Color.FromArgb(51, 65, 85), 160, 36);
        btnFirewall.Location = new Point(284, 196);
        btnFirewall.Click += (_, _) =>
        {
            // Uses the same configured port that the server listens on and that the tunnel is
            // given. The message box is shown once `EnsureFirewallRule` returns without throwing.
            TunnelManager.EnsureFirewallRule(_store.Config.Port);
            MessageBox.Show($"Firewall rule added for TCP port {_store.Config.Port}.", "Firewall", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        var lblTunnelLogTitle = new Label { Text = "Tunnel Status Log", ForeColor = TextMuted, AutoSize = true, Location = new Point(14, 246) };
        _txtTunnelLog = new TextBox { Location = new Point(14, 268), Width = 484, Height = 200, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = BgDark, ForeColor = TextMuted, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 8.5f) };

        leftPanel.Controls.AddRange(new Control[] {
            lblLanTitle, _txtLanUrl, btnCopyLan,
            lblTunnelTitle, _txtTunnelUrl, btnCopyTunnel,
            lblTokenTitle, _txtTunnelToken, _btnTunnelToggle, btnFirewall,
            lblTunnelLogTitle, _txtTunnelLog
        });

        // Right Panel: Pairing QR Code
        var rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = CardDark, Padding = new Padding(14) };
        
        var lblPairTitle = new Label { Text = "Pair Your Android Phone", Font = new Font("Segoe UI Semibold", 11.5f), ForeColor = TextPrimary, AutoSize = true, Location = new Point(18, 14) };
        var lblPairSteps = new Label
        {
            Text = "1. Set Master Password in Security tab\n2. Click Generate Code below\n3. Enter URL + Code in RemoteGuard APK",
            ForeColor = TextMuted,
            AutoSize = true,
            Location = new Point(18, 42)
        };

        _lblPairingCode = new Label
        {
            Text = "------",
            Font = new Font("Consolas", 26f, FontStyle.Bold),
            ForeColor = AccentGreen,
            AutoSize = true,
            Location = new Point(78, 102)
        };

        var btnGenCode = MakeButton("Generate 6-Digit Code & QR", Color.FromArgb(22, 163, 74), 260, 36);
        btnGenCode.Location = new Point(22, 156);
        btnGenCode.Click += (_, _) => GenerateNewPairingCode();

        // White background and Zoom mode keep the rendered QR square and set off by a light
        // border, whatever pixel size `GetGraphic` produces.
        _picQr = new PictureBox
        {
            Location = new Point(52, 206),
            Size = new Size(210, 210),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White
        };

        rightPanel.Controls.AddRange(new Control[] { lblPairTitle, lblPairSteps, _lblPairingCode, btnGenCode, _picQr });

        var splitter = new Panel { Dock = DockStyle.Left, Width = 12, BackColor = BgDark };

        // The Fill panel is added first and the two Left panels after it. Because docking starts
        // from the last-added control, the left panel takes the left edge, the 12-pixel splitter
        // sits beside it and the right panel fills the rest.
        tab.Controls.Add(rightPanel);
        tab.Controls.Add(splitter);
        tab.Controls.Add(leftPanel);
        return tab;
    }

    // ================= Security & Trust Tab =================
    private TabPage BuildSecurityTab()
    {
        var tab = new TabPage("Security & Trusted Devices") { BackColor = BgDark, ForeColor = TextPrimary, Padding = new Padding(14) };

        var panelTop = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = CardDark, Padding = new Padding(14) };

        var lblPrivacy = new Label
        {
            Text = "3-Layer Privacy Rule: Trusted Mobile + Fingerprint = Direct Login (even when PC is Locked).\n" +
                   "Master Password is ONLY asked when: (1) IP Changes, (2) VPN is Detected, or (3) New/Changed Device.",
            ForeColor = Accent,
            AutoSize = true,
            Location = new Point(14, 12)
        };

        _lblPasswordState = new Label
        {
            Text = "Master Password: Not Set",
            ForeColor = AccentRed,
            AutoSize = true,
            Location = new Point(14, 54)
        };

        _txtNewPassword = new TextBox { Location = new Point(14, 78), Width = 280, UseSystemPasswordChar = true, BackColor = BgDark, ForeColor = TextPrimary, BorderStyle = BorderStyle.FixedSingle };
        var btnSetPass = MakeButton("Set / Update Master Password", Color.FromArgb(2, 132, 199), 220, 28);
        btnSetPass.Location = new Point(304, 77);
        btnSetPass.Click += (_, _) =>
        {
            try
            {
                // The textbox is cleared only when `SetMasterPassword` returns. If it throws, its
                // message is shown as a warning and the typed text stays, so the user can correct
                // it.
                _store.SetMasterPassword(_txtNewPassword.Text);
                _txtNewPassword.Clear();
                RefreshSecurityUi();
                MessageBox.Show("Master Password saved securely (PBKDF2-SHA256).", "Security", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Password Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };

        _chkAllowLockScreen = new CheckBox { Text = "Allow Trusted Device to access PC even when Windows is Locked", AutoSize = true, Location = new Point(14, 118), ForeColor = TextPrimary };
        _chkConfirmNewDevice = new CheckBox { Text = "Require PC Confirmation popup when pairing a NEW mobile device", AutoSize = true, Location = new Point(14, 142), ForeColor = TextPrimary };
        _chkConfirmUnlocked = new CheckBox { Text = "Also ask PC Confirmation popup when PC is unlocked", AutoSize = true, Location = new Point(460, 142), ForeColor = TextPrimary };

        // Each of the three boxes writes all three values back to config and saves as soon as it
        // changes, so there is no separate Save button for these settings.
        _chkAllowLockScreen.CheckedChanged += (s, e) => OnSecuritySettingChanged();
        _chkConfirmNewDevice.CheckedChanged += (s, e) => OnSecuritySettingChanged();
        _chkConfirmUnlocked.CheckedChanged += (s, e) => OnSecuritySettingChanged();

        panelTop.Controls.AddRange(new Control[] { lblPrivacy, _lblPasswordState, _txtNewPassword, btnSetPass, _chkAllowLockScreen, _chkConfirmNewDevice, _chkConfirmUnlocked });

        var panelMiddle = new Panel { Dock = DockStyle.Fill, BackColor = CardDark, Padding = new Padding(14) };
        
        var lblDevices = new Label { Text = "Trusted Mobile Devices", Font = new Font("Segoe UI Semibold", 10.5f), AutoSize = true, Location = new Point(14, 10) };

        var btnRevoke = MakeButton("Revoke Selected Device", AccentRed, 190, 30);
        btnRevoke.Location = new Point(650, 6);
        btnRevoke.Click += (_, _) =>
        {
            // Does nothing when no row is selected. With several rows selected, only the first is
            // revoked.
            if (_lvDevices.SelectedItems.Count == 0) return;
            // Sub-item 1 is the Device ID column. This relies on `RefreshSecurityUi` adding
            // sub-items in the same order as the columns declared below.
            var devId = _lvDevices.SelectedItems[0].SubItems[1].Text;
            _store.RevokeDevice(devId);
            // Refreshing reloads the store, so the list shows the device set as it stands after
            // the revoke and not a locally edited copy.
            RefreshSecurityUi();
        };

        _lvDevices = new ListView
        {
            Location = new Point(14, 44),
            Width = 826,
            Height = 230,
            View = View.Details,
            FullRowSelect = true,
            BackColor = BgDark,
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle
        };
        _lvDevices.Columns.Add("Device Name", 180);
        _lvDevices.Columns.Add("Device ID", 240);
        _lvDevices.Columns.Add("Last Trusted IP", 160);
        _lvDevices.Columns.Add("Last Seen (Local)", 220);

        panelMiddle.Controls.AddRange(new Control[] { lblDevices, btnRevoke, _lvDevices });

        var splitter = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = BgDark };

        // Same docking order as the other tabs: the Fill panel is added first, so the Top panel
        // and splitter are docked above it.
        tab.Controls.Add(panelMiddle);
        tab.Controls.Add(splitter);
        tab.Controls.Add(panelTop);
        return tab;
    }

    // ================= Power & 24/7 Tab =================
    private TabPage BuildPowerTab()
    {
        var tab = new TabPage("24/7 Power & Lock-Screen Service") { BackColor = BgDark, ForeColor = TextPrimary, Padding = new Padding(14) };

        var panelPower = new Panel { Dock = DockStyle.Top, Height = 230, BackColor = CardDark, Padding = new Padding(16) };

        var lblPower = new Label { Text = "24/7 Always-On & Laptop Lid Guard", Font = new Font("Segoe UI Semibold", 11.5f), ForeColor = Accent, AutoSize = true, Location = new Point(16, 14) };
        var lblPowerDesc = new Label
        {
            Text = "Keeps your Windows laptop running 24/7 even when the lid is closed (Do Nothing mode) and blocks\nautomatic sleep/hibernation. You can still manually Sleep, Hibernate, or Shut Down anytime.",
            ForeColor = TextMuted,
            AutoSize = true,
            Location = new Point(16, 42)
        };

        _chkLidDoNothing = new CheckBox { Text = "Laptop Lid Close = Do Nothing (AC & Battery)", AutoSize = true, Location = new Point(16, 92), ForeColor = TextPrimary };
        _chkKeepAwake = new CheckBox { Text = "Never Auto-Sleep / Never Auto-Hibernate (24/7 Always On)", AutoSize = true, Location = new Point(16, 120), ForeColor = TextPrimary };

        var btnApplyPower = MakeButton("Apply 24/7 & Lid-Close Policy", Color.FromArgb(22, 163, 74), 240, 36);
        btnApplyPower.Location = new Point(16, 156);
        btnApplyPower.Click += (_, _) =>
        {
            // The choices are saved before they are applied. The config therefore keeps the user's
            // choice even when the power-policy change reports failure.
            _store.Config.LidCloseDoNothing = _chkLidDoNothing.Checked;
            _store.Config.KeepAwake24x7 = _chkKeepAwake.Checked;
            _store.SaveConfig();

            // The static call changes the system power policy and returns a success flag and
            // message. `StartKeepAwake` then controls this process's own keep-awake state, which
            // is what `IsKeepAwakeActive` reports in the header.
            var (ok, msg) = PowerGuardService.ApplyAlwaysOnAndLidDoNothing(_chkLidDoNothing.Checked, _chkKeepAwake.Checked);
            _powerGuard.StartKeepAwake(_chkKeepAwake.Checked);
            
            _lblPowerLog.Text = msg;
            _lblPowerLog.ForeColor = ok ? AccentGreen : AccentRed;
            RefreshStatusBadges();
        };

        var btnRestorePower = MakeButton("Restore Default Windows Power", Color.FromArgb(71, 85, 105), 230, 36);
        btnRestorePower.Location = new Point(268, 156);
        btnRestorePower.Click += (_, _) =>
        {
            // Keep-awake is turned off before defaults are restored. The saved `LidCloseDoNothing`
            // and `KeepAwake24x7` flags are left as they are, so
            // `StartLocalHostIfServiceNotRunning` turns keep-awake back on at the next start if
            // `KeepAwake24x7` is still saved as true.
            _powerGuard.StartKeepAwake(false);
            var (ok, msg) = PowerGuardService.RestoreDefaultPowerPolicy();
            _lblPowerLog.Text = msg;
            _lblPowerLog.ForeColor = ok ? Accent : AccentRed;
            RefreshStatusBadges();
        };

        _lblPowerLog = new Label { Text = "", AutoSize = true, Location = new Point(16, 200), ForeColor = AccentGreen };

        panelPower.Controls.AddRange(new Control[] { lblPower, lblPowerDesc, _chkLidDoNothing, _chkKeepAwake, btnApplyPower, btnRestorePower, _lblPowerLog });

        var panelService = new Panel { Dock = DockStyle.Fill, BackColor = CardDark, Padding = new Padding(16) };
        
        var lblSvc = new Label { Text = "Windows Lock-Screen & 24/7 Background Service", Font = new Font("Segoe UI Semibold", 11.5f), ForeColor = Accent, AutoSize = true, Location = new Point(16, 14) };
        var lblSvcDesc = new Label
        {
            Text = "Installing the LocalSystem Windows Service allows RemoteGuard to start automatically at boot,\ncapture and control the Windows Lock Screen (Win+L / Ctrl+Alt+Del), and survive sign-outs.",
            ForeColor = TextMuted,
            AutoSize = true,
            Location = new Point(16, 44)
        };

        var btnInstallSvc = MakeButton("Install & Start 24/7 Windows Service", Color.FromArgb(2, 132, 199), 270, 38);
        btnInstallSvc.Location = new Point(16, 100);
        btnInstallSvc.Click += (_, _) =>
        {
            // The in-process server is stopped before the service is installed, so the dashboard
            // is no longer hosting once the service takes over; if the install fails, the form
            // hosts it again. The badges are refreshed afterwards, but the server badge is left
            // to the server's own status event.
            _server.Stop();
            var (ok, msg) = RemoteGuardWindowsService.InstallAndStartService();
            MessageBox.Show(msg, "Windows Service", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            if (!ok) StartLocalHostIfServiceNotRunning();
            RefreshStatusBadges();
        };

        var btnUninstallSvc = MakeButton("Stop & Uninstall Service", AccentRed, 200, 38);
        btnUninstallSvc.Location = new Point(298, 100);
        btnUninstallSvc.Click += (_, _) =>
        {
            var (ok, msg) = RemoteGuardWindowsService.UninstallService();
            MessageBox.Show(msg, "Windows Service", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // After uninstalling, the form tries to host the server again and reapplies the saved
            // keep-awake setting. It does this whether or not the uninstall reported success.
            StartLocalHostIfServiceNotRunning();
            RefreshStatusBadges();
        };

        panelService.Controls.AddRange(new Control[] { lblSvc, lblSvcDesc, btnInstallSvc, btnUninstallSvc });

        var splitter = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = BgDark };

        tab.Controls.Add(panelService);
        tab.Controls.Add(splitter);
        tab.Controls.Add(panelPower);
        return tab;
    }

    // ================= Audit Tab =================
    private TabPage BuildAuditTab()
    {
        var tab = new TabPage("Security Audit Log") { BackColor = BgDark, ForeColor = TextPrimary, Padding = new Padding(14) };

        var btnRefresh = MakeButton("Refresh Log", Color.FromArgb(51, 65, 85), 140, 30);
        btnRefresh.Location = new Point(14, 10);
        btnRefresh.Click += (_, _) => RefreshAuditLog();

        // Anchored on all four sides, so it grows with the window while the Refresh button stays
        // at the top left.
        _txtAudit = new TextBox
        {
            Location = new Point(14, 48),
            Width = 840,
            Height = 440,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BackColor = CardDark,
            ForeColor = TextPrimary,
            Font = new Font("Consolas", 9f),
            BorderStyle = BorderStyle.FixedSingle,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };

        tab.Controls.AddRange(new Control[] { btnRefresh, _txtAudit });
        return tab;
    }

    private void WireEvents()
    {
        // Server and tunnel events can come from non-UI threads. `BeginInvoke` queues each update
        // on the UI thread without blocking the thread that raised it.
        _server.StatusChanged += status => BeginInvoke(() => _lblServerStatus.Text = "Server: " + status);
        _server.ActiveClientsChanged += count => BeginInvoke(() => _lblClients.Text = $"Connected: {count}");
        // A session is counted once it is accepted, which has just paired a device or updated its
        // last IP and time, so the device list is rebuilt too.
        _server.ActiveClientsChanged += _ => BeginInvoke(RefreshSecurityUi);

        // The server awaits the returned task to decide whether to admit a connection. The task
        // stays pending until the user answers the dialog, and it completes with true only for
        // Yes.
        _server.OnApprovalRequired = req =>
        {
            var tcs = new TaskCompletionSource<bool>();
            BeginInvoke(() =>
            {
                var res = MessageBox.Show(
                    $"Incoming Mobile Connection Request!\n\nDevice: {req.DeviceName}\nDevice ID: {req.DeviceId}\nClient IP: {req.ClientIp}\nReason: {req.Reason}\n\nDo you want to ALLOW this connection?",
                    "RemoteGuard — Connection Confirmation",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                
                // `TrySetResult` completes the task exactly once. A second call would return false
                // instead of throwing.
                tcs.TrySetResult(res == DialogResult.Yes);
            });
            return tcs.Task;
        };

        _tunnel.TunnelUrlReady += url => BeginInvoke(() =>
        {
            var wssUrl = url.Replace("https://", "wss://") + "/ws";
            _txtTunnelUrl.Text = wssUrl;
            // If a pairing code is already active, the QR is redrawn with the new public address.
            // This way a QR made before the tunnel came up does not keep pointing at the LAN URL.
            if (!string.IsNullOrEmpty(_store.ActivePairingCode))
                RenderQrCode(wssUrl, _store.ActivePairingCode);
        });

        _tunnel.TunnelLog += line => BeginInvoke(() => _txtTunnelLog.AppendText(line + Environment.NewLine));
        // Every audit entry triggers a full reread of the recent log lines instead of appending
        // the single entry.
        _store.AuditLogged += _ => BeginInvoke(RefreshAuditLog);
    }

    /// <summary>
    /// Runs at startup and after a service uninstall. It avoids hosting a second server when the
    /// background service already runs, and it reapplies keep-awake from the saved config in either
    /// case.
    /// </summary>
    private void StartLocalHostIfServiceNotRunning()
    {
        var svcStatus = RemoteGuardWindowsService.GetServiceStatus();
        // Matches "Running" at the start of the status string regardless of case.
        // `RefreshStatusBadges` uses a case-sensitive check for the same prefix.
        if (svcStatus.StartsWith("Running", StringComparison.OrdinalIgnoreCase))
        {
            _lblServerStatus.Text = "Server: Hosted by 24/7 Service";
            _lblServerStatus.ForeColor = AccentGreen;
        }
        else
        {
            try
            {
                _server.Start();
            }
            catch (Exception ex)
            {
                // A start failure is shown in the header badge instead of a dialog, and the
                // constructor still completes, so the dashboard opens without a running server.
                _lblServerStatus.Text = "Server Error: " + ex.Message;
                _lblServerStatus.ForeColor = AccentRed;
            }
        }

        if (_store.Config.KeepAwake24x7)
            _powerGuard.StartKeepAwake(true);
    }

    private void RefreshAllUi()
    {
        var (lanIp, hostName) = TunnelManager.GetLocalAddresses();
        int port = _store.Config.Port;
        _txtLanUrl.Text = hostName != null ? $"ws://{hostName}:{port}/ws  (LAN: ws://{lanIp}:{port}/ws)" : $"ws://{lanIp}:{port}/ws";

        _txtTunnelToken.Text = _store.Config.CustomTunnelToken;

        _chkLidDoNothing.Checked = _store.Config.LidCloseDoNothing;
        _chkKeepAwake.Checked = _store.Config.KeepAwake24x7;

        RefreshSecurityUi();
        RefreshStatusBadges();
        RefreshAuditLog();
    }

    private void RefreshSecurityUi()
    {
        // The store is reloaded before reading, so the password state, checkboxes and device list
        // are rebuilt from its freshly loaded state instead of a stale copy.
        _store.Reload();
        _lblPasswordState.Text = _store.HasMasterPassword ? "Master Password: SET (PBKDF2-SHA256 Protected)" : "Master Password: NOT SET (Required before pairing!)";
        _lblPasswordState.ForeColor = _store.HasMasterPassword ? AccentGreen : AccentRed;

        // All three values are read before any box is set: setting one box saves all three, which
        // would otherwise overwrite the loaded values of the boxes not yet set.
        var (allowLockScreen, confirmNewDevice, confirmUnlocked) = (_store.Config.AllowLockScreenAccess, _store.Config.RequirePcConfirmationForNewDevice, _store.Config.RequirePcConfirmationWhenUnlocked);
        _chkAllowLockScreen.Checked = allowLockScreen;
        _chkConfirmNewDevice.Checked = confirmNewDevice;
        _chkConfirmUnlocked.Checked = confirmUnlocked;

        // The list is cleared and rebuilt on each call. Sub-item order must stay Name, ID, IP,
        // Last Seen, because the Revoke handler reads the ID at index 1.
        _lvDevices.Items.Clear();
        foreach (var dev in _store.Config.TrustedDevices)
        {
            var item = new ListViewItem(dev.DeviceName);
            item.SubItems.Add(dev.DeviceId);
            item.SubItems.Add(dev.LastTrustedIp);
            // Last-seen times are kept in UTC and converted to local time only for display.
            item.SubItems.Add(dev.LastSeenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            _lvDevices.Items.Add(item);
        }
    }

    private void RefreshStatusBadges()
    {
        var svc = RemoteGuardWindowsService.GetServiceStatus();
        _lblServiceStatus.Text = "Service: " + svc;
        // Any status that does not start with "Running" is shown in the muted colour, including
        // errors and not-installed states.
        _lblServiceStatus.ForeColor = svc.StartsWith("Running") ? AccentGreen : TextMuted;

        _lblPowerStatus.Text = _powerGuard.IsKeepAwakeActive ? "24/7 Guard: Active" : "24/7 Guard: Off";
        _lblPowerStatus.ForeColor = _powerGuard.IsKeepAwakeActive ? AccentGreen : TextMuted;
    }

    private void RefreshAuditLog()
    {
        // Asks the store for up to 120 recent lines and replaces the whole textbox content, so an
        // empty result clears the view.
        var lines = _store.ReadRecentAuditLines(120);
        _txtAudit.Text = string.Join(Environment.NewLine, lines);
    }

    private void GenerateNewPairingCode()
    {
        // Pairing is refused until a master password exists, matching the numbered steps shown on
        // the Connect tab.
        if (!_store.HasMasterPassword)
        {
            MessageBox.Show("Please set a Master Password in the 'Security & Trusted Devices' tab first.", "Master Password Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The store creates the code with a ten-minute lifetime, and it becomes the store's
        // `ActivePairingCode`, which the `TunnelUrlReady` handler uses to redraw the QR.
        var code = _store.GeneratePairingCode(TimeSpan.FromMinutes(10));
        _lblPairingCode.Text = code;

        // The public tunnel address is preferred when there is one. Otherwise the first token of
        // the LAN box is used, which drops the bracketed LAN address.
        var url = _tunnel.PublicTunnelUrl != null ? _tunnel.PublicTunnelUrl.Replace("https://", "wss://") + "/ws" : _txtLanUrl.Text.Split(' ')[0];
        RenderQrCode(url, code);
    }

    private void RenderQrCode(string url, string code)
    {
        try
        {
            // The QR holds a small JSON object with "url", "code" and "host" keys, using property
            // names taken from the anonymous type.
            var payload = JsonSerializer.Serialize(new { url, code, host = _store.Config.HostName });
            using var qrGenerator = new QRCodeGenerator();
            using var qrData = qrGenerator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new QRCode(qrData);
            
            // The old bitmap is disposed before it is replaced, because the generator objects are
            // released by `using` but the returned image belongs to the picture box.
            _picQr.Image?.Dispose();
            _picQr.Image = qrCode.GetGraphic(6);
        }
        catch { }
    }

    private async Task ToggleTunnelAsync()
    {
        if (_tunnel.IsTunnelRunning)
        {
            // Stopping resets the button and URL box at once. The tunnel log is kept until the
            // next start clears it.
            _tunnel.StopTunnel();
            _btnTunnelToggle.Text = "Start Internet Tunnel (Cloudflare)";
            _btnTunnelToggle.BackColor = Color.FromArgb(2, 132, 199);
            _txtTunnelUrl.Text = "(Tunnel stopped)";
        }
        else
        {
            // The trimmed token is saved before the start attempt, so it is kept even if the
            // tunnel then fails. An empty token is passed through as is.
            _store.Config.CustomTunnelToken = _txtTunnelToken.Text.Trim();
            _store.SaveConfig();

            // The button is disabled while the start is awaited so a second click cannot start a
            // second tunnel. The `finally` block re-enables it on both success and failure.
            _btnTunnelToggle.Enabled = false;
            _btnTunnelToggle.Text = "Starting Cloudflare Tunnel...";
            _txtTunnelLog.Clear();

            try
            {
                // Only the start is awaited here. The public URL arrives separately through
                // `TunnelUrlReady`, which fills the URL box and may redraw the QR.
                await _tunnel.StartQuickTunnelAsync(_store.Config.Port, _store.Config.CustomTunnelToken);
                _btnTunnelToggle.Text = "Stop Internet Tunnel";
                _btnTunnelToggle.BackColor = AccentRed;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Tunnel failed: " + ex.Message, "Cloudflare Tunnel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _btnTunnelToggle.Text = "Start Internet Tunnel (Cloudflare)";
            }
            finally
            {
                _btnTunnelToggle.Enabled = true;
            }
        }
    }

    private static void CopyText(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Only the first space-separated token is copied, so the LAN box's bracketed second
            // address is left out. Blank or whitespace-only text leaves the clipboard untouched.
            Clipboard.SetText(text.Split(' ')[0]);
        }
    }

    /// <summary>
    /// All three checkbox values are written together and saved on every change, so whichever box
    /// fired, the config always matches all three boxes.
    /// </summary>
    private void OnSecuritySettingChanged()
    {
        _store.Config.AllowLockScreenAccess = _chkAllowLockScreen.Checked;
        _store.Config.RequirePcConfirmationForNewDevice = _chkConfirmNewDevice.Checked;
        _store.Config.RequirePcConfirmationWhenUnlocked = _chkConfirmUnlocked.Checked;
        _store.SaveConfig();
    }
}
