using System.Security.Cryptography;
using System.Text;

namespace Talroria.Edge.Relay;

/// <summary>
/// Keeps the activation secret the licence activation hands back, so the relay token request
/// (RemoteLinksApi) can prove this install later. One small file per activation under the
/// program's data folder; DPAPI (LocalMachine) on Windows, the plain text elsewhere — as JwtKeys does.
/// </summary>
internal static class EdgeRelayCredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Talroria.EdgeRelayCredential.v1");

    private static string Folder =>
        Environment.GetEnvironmentVariable("TALRORIA_RELAY_CREDENTIALS_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroriaGarage", "relay");

    // Keyed by the activation: the relay / licence id is the same install either way.
    private static string PathFor(string activationId) =>
        Path.Combine(Folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(activationId.Trim()))) + ".cred");

    public static bool TrySave(string relayId, string activationId, string activationSecret)
    {
        if (string.IsNullOrWhiteSpace(activationId) || string.IsNullOrWhiteSpace(activationSecret)) return false;
        try
        {
            Directory.CreateDirectory(Folder);
            var plain = Encoding.UTF8.GetBytes(activationSecret);
#pragma warning disable CA1416 // gated by OperatingSystem.IsWindows()
            var bytes = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine)
                : plain;
#pragma warning restore CA1416
            File.WriteAllBytes(PathFor(activationId), bytes);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>The stored secret, or null when none is stored or it cannot be read here.</summary>
    public static string? TryLoad(string licenceId, string activationId)
    {
        if (string.IsNullOrWhiteSpace(activationId)) return null;
        try
        {
            var path = PathFor(activationId);
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllBytes(path);
#pragma warning disable CA1416
            var plain = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine)
                : raw;
#pragma warning restore CA1416
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
