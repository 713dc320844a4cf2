/*
 * Keeps the host's settings, master password hash, pairing code and trusted devices in one JSON
 * file, and the audit log beside it. The dashboard and the background service are two processes
 * sharing the same folder, so each reads the file again with `Reload` before it decides anything.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemoteGuard.Host.Security;

public sealed class TrustedDevice
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>SHA-256 of the device token, base64; the token itself is only ever held by the phone.</summary>
    public string TokenHash { get; set; } = "";
    public string LastTrustedIp { get; set; } = "";
    public DateTime LastSeenUtc { get; set; }
}

public sealed class HostConfig
{
    public int Port { get; set; } = 8765;
    public string HostName { get; set; } = Environment.MachineName;
    public string CustomTunnelToken { get; set; } = "";
    public bool LidCloseDoNothing { get; set; } = true;
    public bool KeepAwake24x7 { get; set; } = true;
    public bool AllowLockScreenAccess { get; set; } = true;
    public bool RequirePcConfirmationForNewDevice { get; set; } = true;
    public bool RequirePcConfirmationWhenUnlocked { get; set; }
    public string? MasterPasswordSalt { get; set; }
    public string? MasterPasswordHash { get; set; }
    public string? PairingCode { get; set; }
    public DateTime PairingCodeExpiresUtc { get; set; }
    public List<TrustedDevice> TrustedDevices { get; set; } = new();
}

public sealed class SecurityStore
{
    private const int Pbkdf2Iterations = 100_000;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _sync = new();
    private readonly string _configPath;
    private readonly string _auditPath;

    public event Action<string>? AuditLogged;

    public HostConfig Config { get; private set; } = new();

    public SecurityStore(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteGuard");
        Directory.CreateDirectory(folder);
        _configPath = Path.Combine(folder, "config.json");
        _auditPath = Path.Combine(folder, "audit.log");
        Reload();
    }

    public bool HasMasterPassword => !string.IsNullOrEmpty(Config.MasterPasswordHash);

    /// <summary>The pairing code while it is still valid, else null.</summary>
    public string? ActivePairingCode => Config.PairingCodeExpiresUtc > DateTime.UtcNow ? Config.PairingCode : null;

    public void Reload()
    {
        lock (_sync)
        {
            if (File.Exists(_configPath))
                Config = JsonSerializer.Deserialize<HostConfig>(File.ReadAllText(_configPath)) ?? new HostConfig();
        }
    }

    public void SaveConfig()
    {
        lock (_sync)
            File.WriteAllText(_configPath, JsonSerializer.Serialize(Config, JsonOptions));
    }

    public void SetMasterPassword(string password)
    {
        if (password.Length < 8)
            throw new ArgumentException("The master password must be at least 8 characters long.");

        var salt = RandomBytes(16);
        Config.MasterPasswordSalt = Convert.ToBase64String(salt);
        Config.MasterPasswordHash = Convert.ToBase64String(DeriveKey(password, salt));
        SaveConfig();
        Audit("Master password set");
    }

    /// <summary>Compares in constant time, so the time taken does not tell how much of a guess was right.</summary>
    public bool VerifyMasterPassword(string password)
    {
        if (!HasMasterPassword) return false;
        var expected = Convert.FromBase64String(Config.MasterPasswordHash!);
        var actual = DeriveKey(password, Convert.FromBase64String(Config.MasterPasswordSalt!));
        int diff = expected.Length ^ actual.Length;
        for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++)
            diff |= expected[i] ^ actual[i];
        return diff == 0;
    }

    public string GeneratePairingCode(TimeSpan lifetime)
    {
        var code = (BitConverter.ToUInt32(RandomBytes(4), 0) % 1_000_000).ToString("D6");
        Config.PairingCode = code;
        Config.PairingCodeExpiresUtc = DateTime.UtcNow + lifetime;
        SaveConfig();
        Audit($"Pairing code generated (valid {lifetime.TotalMinutes:0} min)");
        return code;
    }

    /// <summary>The trusted device with this id whose stored hash matches the token, else null.</summary>
    public TrustedDevice? FindTrustedDevice(string deviceId, string? token)
    {
        if (token == null) return null;
        var hash = HashToken(token);
        return Config.TrustedDevices.FirstOrDefault(d => d.DeviceId == deviceId && d.TokenHash == hash);
    }

    /// <summary>
    /// Records an accepted connection. With `pair` the device gets a new token, replacing any earlier
    /// entry with its id, and the pairing code is used up; the new token is returned, else null.
    /// </summary>
    public string? AcceptDevice(string deviceId, string deviceName, string ip, bool pair)
    {
        string? token = null;
        lock (_sync)
        {
            var device = Config.TrustedDevices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (pair)
            {
                token = Convert.ToBase64String(RandomBytes(32));
                Config.TrustedDevices.RemoveAll(d => d.DeviceId == deviceId);
                device = new TrustedDevice { DeviceId = deviceId, DeviceName = deviceName, TokenHash = HashToken(token) };
                Config.TrustedDevices.Add(device);
                Config.PairingCode = null;
            }
            device!.LastTrustedIp = ip;
            device.LastSeenUtc = DateTime.UtcNow;
            SaveConfig();
        }
        return token;
    }

    public void RevokeDevice(string deviceId)
    {
        Config.TrustedDevices.RemoveAll(d => d.DeviceId == deviceId);
        SaveConfig();
        Audit($"Device revoked: {deviceId}");
    }

    public void Audit(string text)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}";
        lock (_sync)
            File.AppendAllText(_auditPath, line + Environment.NewLine);
        AuditLogged?.Invoke(line);
    }

    public string[] ReadRecentAuditLines(int count)
    {
        lock (_sync)
        {
            if (!File.Exists(_auditPath)) return Array.Empty<string>();
            var lines = File.ReadAllLines(_auditPath);
            return lines.Skip(Math.Max(0, lines.Length - count)).ToArray();
        }
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }

    private static string HashToken(string token)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token)));
    }

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }
}
