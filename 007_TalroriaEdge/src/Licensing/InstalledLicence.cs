using System.Text.Json;
using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

/// <summary>Reads the installed licence file's id (the update catalogue asks for this licence's builds).</summary>
public static class InstalledLicence
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The licence id, or null when no licence file is installed or it cannot be read.</summary>
    public static Guid? TryReadLicenceId(IConfiguration configuration)
    {
        var path = configuration["Talroria:License:Path"] ?? LicenseActivationPaths.DefaultLicensePath;
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            if (!LicenseFile.TryParse(File.ReadAllText(path), out var payloadBytes, out _, out _)) return null;
            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, Json);
            return Guid.TryParse(payload?.LicenseId, out var id) ? id : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
