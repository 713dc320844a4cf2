/*
 * Keeps the PC awake for remote access: this process's keep-awake request through kernel32's
 * SetThreadExecutionState, and the system power policy (lid close, sleep and hibernate timeouts)
 * through powercfg.
 */
using System.Runtime.InteropServices;

namespace RemoteGuard.Host.Power;

public sealed class PowerGuardService : IDisposable
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsAwayModeRequired = 0x00000040;

    [DllImport("kernel32")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public bool IsKeepAwakeActive { get; private set; }

    /// <summary>On, the request stays in force until it is turned off or the service is disposed.</summary>
    public void StartKeepAwake(bool enable)
    {
        SetThreadExecutionState(enable ? EsContinuous | EsSystemRequired | EsAwayModeRequired : EsContinuous);
        IsKeepAwakeActive = enable;
    }

    public static (bool ok, string message) ApplyAlwaysOnAndLidDoNothing(bool lidDoNothing, bool keepAwake)
    {
        var commands = new List<string>();
        var applied = new List<string>();
        if (lidDoNothing)
        {
            commands.Add("/setacvalueindex SCHEME_CURRENT SUB_BUTTONS LIDACTION 0");
            commands.Add("/setdcvalueindex SCHEME_CURRENT SUB_BUTTONS LIDACTION 0");
            applied.Add("Lid close = Do Nothing");
        }
        if (keepAwake)
        {
            foreach (var timeout in new[] { "standby-timeout-ac", "standby-timeout-dc", "hibernate-timeout-ac", "hibernate-timeout-dc" })
                commands.Add($"/change {timeout} 0");
            applied.Add("Never sleep / hibernate");
        }
        commands.Add("/setactive SCHEME_CURRENT");

        foreach (var args in commands)
        {
            var (code, output) = ProcessRunner.Run("powercfg", args);
            if (code != 0) return (false, $"powercfg {args} failed: {output}");
        }
        return (true, applied.Count == 0 ? "Power policy unchanged (nothing selected)." : $"Applied (AC and battery): {string.Join(", ", applied)}.");
    }

    public static (bool ok, string message) RestoreDefaultPowerPolicy()
    {
        var (code, output) = ProcessRunner.Run("powercfg", "/restoredefaultschemes");
        return code == 0 ? (true, "Default Windows power schemes restored.") : (false, "powercfg failed: " + output);
    }

    public void Dispose()
    {
        if (IsKeepAwakeActive) StartKeepAwake(false);
    }
}
