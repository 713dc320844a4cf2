/*
 * Drives a running RemoteWebSocketServer over real sockets and checks its authentication replies.
 * Each test gets a fresh store on a free port and its own server, which the constructor starts and
 * Dispose stops. PC confirmation for new devices is off unless a test turns it on. ConnectAsync
 * sends one JSON auth message to /ws and reads one reply, and AuthAsync discards the socket after
 * that reply. PairAsync sets the master password, issues a pairing code and pairs phone-1,
 * returning its device token for the reconnect tests.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using RemoteGuard.Host.Network;
using RemoteGuard.Host.Security;
using Xunit;

namespace RemoteGuard.Host.Tests;

public sealed class ServerTests : IDisposable
{
    private const string Password = "correct horse";
    private readonly SecurityStore _store = TestEnv.NewStore();
    private readonly RemoteWebSocketServer _server;

    public ServerTests()
    {
        // Turned off so that PairAsync is accepted without an approval handler; the confirmation
        // test turns it back on.
        _store.Config.RequirePcConfirmationForNewDevice = false;
        _store.SaveConfig();
        _server = new RemoteWebSocketServer(_store);
        _server.Start();
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// A non-null tunnelIp is sent as the CF-Connecting-IP header, which makes the client appear at
    /// another address.
    /// </summary>
    private async Task<(ClientWebSocket Ws, JsonElement Reply)> ConnectAsync(object auth, string? tunnelIp = null)
    {
        var ws = new ClientWebSocket();
        if (tunnelIp != null) ws.Options.SetRequestHeader("CF-Connecting-IP", tunnelIp);
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_store.Config.Port}/ws"), CancellationToken.None);
        await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(auth))), WebSocketMessageType.Text, true, CancellationToken.None);
        var buffer = new byte[4096];
        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
        // Clone keeps the element usable apart from the parsed document.
        return (ws, JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement.Clone());
    }

    private async Task<JsonElement> AuthAsync(object auth, string? tunnelIp = null)
    {
        var (ws, reply) = await ConnectAsync(auth, tunnelIp);
        ws.Dispose();
        return reply;
    }

    private async Task<string> PairAsync()
    {
        _store.SetMasterPassword(Password);
        var code = _store.GeneratePairingCode(TimeSpan.FromMinutes(10));
        var reply = await AuthAsync(new { type = "auth", deviceId = "phone-1", deviceName = "Pixel", pairingCode = code, password = Password });
        Assert.Equal("auth_ok", reply.GetProperty("type").GetString());
        return reply.GetProperty("deviceToken").GetString()!;
    }

    [Fact]
    public async Task Paired_phone_reconnects_with_token_and_fingerprint_and_is_counted_until_it_closes()
    {
        var counts = new List<int>();
        _server.ActiveClientsChanged += counts.Add;
        var token = await PairAsync();
        Assert.Equal("Pixel", _store.Config.TrustedDevices.Single().DeviceName);
        // Pairing uses up the code, so no code stays active.
        Assert.Null(_store.ActivePairingCode);

        var (ws, reply) = await ConnectAsync(new { type = "auth", deviceId = "phone-1", deviceToken = token, fingerprintVerified = true });
        Assert.Equal("auth_ok", reply.GetProperty("type").GetString());
        // Reconnecting with the token returns no new token.
        Assert.False(reply.TryGetProperty("deviceToken", out _));
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        // Polls for about 5 seconds at most, until the last reported count is 0 after the close.
        for (int i = 0; i < 50 && counts.LastOrDefault() != 0; i++) await Task.Delay(100);
        Assert.Contains(1, counts);
        Assert.Equal(0, counts.Last());
    }

    [Fact]
    public async Task Trusted_device_needs_fingerprint_and_password_on_new_ip_or_vpn()
    {
        var token = await PairAsync();
        // password is typed string? so the with expressions below can give it a value; the base
        // case is a verified fingerprint, no VPN and the loopback address.
        var trusted = new { type = "auth", deviceId = "phone-1", deviceToken = token, fingerprintVerified = true, vpnActive = false, password = (string?)null };

        Assert.Equal("auth_failed", (await AuthAsync(trusted with { fingerprintVerified = false })).GetProperty("type").GetString());
        var vpn = await AuthAsync(trusted with { vpnActive = true });
        Assert.Equal("password_required", vpn.GetProperty("type").GetString());
        Assert.Equal("VPN detected", vpn.GetProperty("reason").GetString());
        // Only the address differs here, so the server asks for the password with the reason IP
        // changed.
        Assert.Equal("IP changed", (await AuthAsync(trusted, "198.51.100.7")).GetProperty("reason").GetString());
        Assert.Equal("auth_failed", (await AuthAsync(trusted with { password = "wrong password" }, "198.51.100.7")).GetProperty("type").GetString());
        Assert.Equal("auth_ok", (await AuthAsync(trusted with { password = Password }, "198.51.100.7")).GetProperty("type").GetString());
        // Passing with the password records the new address as the trusted one.
        Assert.Equal("198.51.100.7", _store.Config.TrustedDevices.Single().LastTrustedIp);
    }

    [Fact]
    public async Task New_device_needs_master_password_set_active_code_and_password()
    {
        var pair = new { type = "auth", deviceId = "phone-2", pairingCode = "000000", password = Password };
        Assert.Contains("No master password", (await AuthAsync(pair)).GetProperty("reason").GetString());

        _store.SetMasterPassword(Password);
        var code = _store.GeneratePairingCode(TimeSpan.FromMinutes(10));
        // Picks a six-digit code that is sure to differ from the active one.
        Assert.Contains("pairing code", (await AuthAsync(pair with { pairingCode = code == "000000" ? "111111" : "000000" })).GetProperty("reason").GetString());
        Assert.Equal("New device: wrong master password", (await AuthAsync(pair with { pairingCode = code, password = "not the password" })).GetProperty("reason").GetString());
        // A wrong token on a known id is a changed device, which must pair again.
        Assert.Equal("auth_ok", (await AuthAsync(pair with { pairingCode = code })).GetProperty("type").GetString());
        // phone-2 is now known, so an unknown token on its id is refused as a changed device
        // rather than treated as a new one.
        var changed = await AuthAsync(new { type = "auth", deviceId = "phone-2", deviceToken = "forged", fingerprintVerified = true });
        Assert.StartsWith("Changed device", changed.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task Pc_confirmation_decides_and_is_refused_without_a_window()
    {
        _store.SetMasterPassword(Password);
        _store.Config.RequirePcConfirmationForNewDevice = true;
        _store.SaveConfig();
        var pair = new { type = "auth", deviceId = "phone-3", deviceName = "Galaxy", pairingCode = _store.GeneratePairingCode(TimeSpan.FromMinutes(10)), password = Password };

        // No approval handler is set yet, so the request is refused.
        Assert.Equal("auth_failed", (await AuthAsync(pair)).GetProperty("type").GetString());
        var asked = new List<ConnectionApprovalRequest>();
        // The handler records each request, refuses the first and approves the second.
        _server.OnApprovalRequired = req => { asked.Add(req); return Task.FromResult(asked.Count > 1); };
        Assert.Equal("auth_failed", (await AuthAsync(pair)).GetProperty("type").GetString());
        Assert.Equal("auth_ok", (await AuthAsync(pair)).GetProperty("type").GetString());
        // With no CF-Connecting-IP header, the server reports the loopback address.
        Assert.Equal(("Galaxy", "New device", "127.0.0.1"), (asked[0].DeviceName, asked[0].Reason, asked[0].ClientIp));
    }

    [Fact]
    public async Task Locked_pc_obeys_lock_screen_rule_and_unlocked_pc_asks_when_set()
    {
        var trusted = new { type = "auth", deviceId = "phone-1", deviceToken = await PairAsync(), fingerprintVerified = true };
        _store.Config.RequirePcConfirmationWhenUnlocked = true;
        _store.Config.AllowLockScreenAccess = false;
        _store.SaveConfig();
        // Refuses only requests whose reason is that the PC is unlocked.
        _server.OnApprovalRequired = req => Task.FromResult(req.Reason != "PC is unlocked");
        // The PC is unlocked here, so the required confirmation is asked for and refused.
        Assert.Equal("auth_failed", (await AuthAsync(trusted)).GetProperty("type").GetString());

        // Runs the LogonUI program from the stubs folder; while it runs, the reply reason speaks
        // of a locked PC.
        using var lockScreen = Process.Start(Path.Combine(TestEnv.StubsDir, "LogonUI"))!;
        try
        {
            // Waits for about 5 seconds at most, until the process can be found by name.
            for (int i = 0; i < 50 && Process.GetProcessesByName("LogonUI").Length == 0; i++) await Task.Delay(100);
            Assert.Contains("locked", (await AuthAsync(trusted)).GetProperty("reason").GetString());
            // Allowing lock screen access turns the locked-PC refusal into a pass.
            _store.Config.AllowLockScreenAccess = true;
            _store.SaveConfig();
            Assert.Equal("auth_ok", (await AuthAsync(trusted)).GetProperty("type").GetString());
        }
        finally { lockScreen.Kill(); }
    }

    [Fact]
    public async Task Other_path_gets_404_and_server_restarts_after_stop()
    {
        using var http = new System.Net.WebClient();
        // Any path other than /ws gets a 404, which WebClient raises as a WebException.
        var ex = await Assert.ThrowsAsync<System.Net.WebException>(() => http.DownloadStringTaskAsync($"http://127.0.0.1:{_store.Config.Port}/other"));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, ((System.Net.HttpWebResponse)ex.Response).StatusCode);

        var statuses = new List<string>();
        _server.StatusChanged += statuses.Add;
        _server.Stop();
        _server.Start();
        // A second Start while the server is running reports nothing, so only two statuses are
        // seen.
        _server.Start();
        Assert.Equal(new[] { "Stopped", $"Running on port {_store.Config.Port}" }, statuses);
        // Another server on the same port fails to bind while this one listens.
        Assert.Throws<System.Net.Sockets.SocketException>(() => new RemoteWebSocketServer(_store).Start());
    }
}
