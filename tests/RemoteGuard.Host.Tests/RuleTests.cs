/*
 * Checks store and system-tool rules directly. A pairing code written by one store is read by
 * another store on the same folder until it expires. The audit tail keeps only the newest lines,
 * each with a timestamp prefix. A tunnel started with a token connects without a public quick URL.
 * The power policy changes only the parts it is asked to.
 */
using RemoteGuard.Host.Network;
using RemoteGuard.Host.Power;
using RemoteGuard.Host.Security;
using Xunit;

namespace RemoteGuard.Host.Tests;

/// <summary>Rules of the store and the system tools that the dashboard's tests do not reach.</summary>
public sealed class RuleTests
{
    private readonly SecurityStore _store = TestEnv.NewStore();

    [Fact]
    public void Pairing_code_is_shared_through_the_file_and_expires()
    {
        var code = _store.GeneratePairingCode(TimeSpan.FromMinutes(10));
        var other = new SecurityStore(TestEnv.Dir);
        Assert.Equal(code, other.ActivePairingCode);
        // A negative lifespan writes a code that has already expired; Reload makes the second
        // store read the file again.
        _store.GeneratePairingCode(TimeSpan.FromMilliseconds(-1));
        other.Reload();
        Assert.Null(other.ActivePairingCode);
    }

    [Fact]
    public void Audit_tail_is_empty_without_a_log_and_keeps_the_newest_lines()
    {
        Assert.Empty(_store.ReadRecentAuditLines(5));
        _store.Audit("first");
        _store.Audit("second");
        // With a count of one, only the newest line, second, comes back, laid out as timestamp,
        // two spaces, message.
        var tail = Assert.Single(_store.ReadRecentAuditLines(1));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  second$", tail);
    }

    [Fact]
    public async Task Named_tunnel_runs_with_the_token_and_has_no_quick_url()
    {
        using var tunnel = new TunnelManager();
        var log = new List<string>();
        // The handler and the check both lock the list, so reads never overlap the handler's
        // writes.
        tunnel.TunnelLog += l => { lock (log) log.Add(l); };
        await tunnel.StartQuickTunnelAsync(8765, "named-token");
        bool Connected() { lock (log) return log.Any(l => l.Contains("Registered tunnel connection")); }
        // Polls every 100 ms for about 5 seconds at most, until the log shows a registered
        // connection.
        for (int i = 0; i < 50 && !Connected(); i++) await Task.Delay(100);
        Assert.True(Connected());
        Assert.True(tunnel.IsTunnelRunning);
        Assert.Null(tunnel.PublicTunnelUrl);
    }

    [Fact]
    public void Power_policy_leaves_an_unchecked_part_as_it_is()
    {
        // The returned tuple's ok flag reports success; with the second argument false, no
        // standby-timeout is written to the powercfg state.
        Assert.True(PowerGuardService.ApplyAlwaysOnAndLidDoNothing(true, false).ok);
        Assert.DoesNotContain("standby-timeout", File.ReadAllText(TestEnv.StubState("powercfg")));
        Assert.True(PowerGuardService.ApplyAlwaysOnAndLidDoNothing(false, true).ok);
        var state = File.ReadAllText(TestEnv.StubState("powercfg"));
        Assert.Contains("dc.LIDACTION=0", state);
        Assert.Contains("hibernate-timeout-dc=0", state);
    }
}
