using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Talroria.ClientCore;

/// <summary>Everything the app persists about a paired remote PC.</summary>
public sealed record DesktopRemoteState(
    string PlatformUrl,
    string PcId,
    string Credential,
    string ShopName,
    string DeviceName,
    DateTimeOffset PairedAt);

/// <summary>
/// DPAPI-protected store in the given data directory. State is written through a temporary file
/// and then moved into place. Decrypt or parse failures make the state "not paired" rather than
/// throwing.
/// </summary>
public sealed class DpapiRemoteStore : IDesktopRemoteStore
{
    /// <summary>
    /// The same entropy is needed to decrypt; changing it makes every saved state unreadable, which
    /// Load reports as not paired.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Talroria.ClientCore.remote.v1");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _directory;

    public DpapiRemoteStore(string directory)
    {
        _directory = directory;
    }

    private string StatePath => Path.Combine(_directory, "remote.dat");

    private string DeviceKeyPath => Path.Combine(_directory, "device.key");

    public DesktopRemoteState? Load()
    {
        try
        {
            if (!File.Exists(StatePath)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(StatePath), Entropy, DataProtectionScope.CurrentUser);
            var state = JsonSerializer.Deserialize<DesktopRemoteState>(plain, Json);
            // A state missing its id, credential or URL counts as not paired, so a half-written or
            // older file never reaches the session call.
            return state is { PcId.Length: > 0, Credential.Length: > 0, PlatformUrl.Length: > 0 } ? state : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save(DesktopRemoteState state)
    {
        Directory.CreateDirectory(_directory);
        var plain = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // Writing to a side file first means an interrupted save leaves the previous state file
        // intact.
        var temp = StatePath + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, StatePath, overwrite: true);
    }

    public void Clear()
    {
        try
        {
            // Failures are swallowed so unpairing never throws; a file that could not be deleted
            // stays loadable.
            if (File.Exists(StatePath)) File.Delete(StatePath);
        }
        catch { }
    }

    /// <summary>
    /// A stable, obfuscated identifier for this PC: SHA-256 of the Windows MachineGuid when it is
    /// readable, otherwise a random key stored in the data directory. Never a hostname or user name.
    /// </summary>
    public string DeviceKey()
    {
        var machineGuid = TryMachineGuid();
        if (machineGuid is not null)
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("talroria-desktop-pc:" + machineGuid))).ToLowerInvariant();

        try
        {
            if (File.Exists(DeviceKeyPath))
            {
                var existing = File.ReadAllText(DeviceKeyPath).Trim();
                // Shorter or empty contents are replaced with a fresh key rather than reused.
                if (existing.Length >= 16) return existing;
            }

            Directory.CreateDirectory(_directory);
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            File.WriteAllText(DeviceKeyPath, key);
            return key;
        }
        catch
        {
            // If the file cannot be written, the key is random per call, so this PC will not
            // present the same key next time.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        }
    }

    private static string? TryMachineGuid()
    {
#pragma warning disable CA1416 // Registry access is guarded by the Windows-only runtime check.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same MachineGuid
            // as a 64-bit one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid") as string;
            return value is { Length: > 0 } ? value : null;
        }
        catch
        {
            return null;
        }
#pragma warning restore CA1416
    }
}

/// <summary>Where this app is talking right now.</summary>
public enum ConnectionMode
{
    /// <summary>Talking over the local network.</summary>
    Lan,

    /// <summary>Paired remote shell, online.</summary>
    Remote,

    /// <summary>Paired remote shell, offline.</summary>
    Offline,
}
