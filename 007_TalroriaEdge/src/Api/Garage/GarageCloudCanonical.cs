using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Talroria.Edge.Api.Garage;

/// <summary>The one serialization the approval snapshot is sized and hashed with (written from GarageApprovalSnapshot's
/// calls): web names, no indentation, declaration order, and the hash as lower-case SHA-256 hex of its UTF-8 bytes.</summary>
internal static class GarageCloudCanonical
{
    /// <summary>camelCase, compact, unescaped non-ASCII text, so the same snapshot always gives the same bytes.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Lower-case hex SHA-256 of the bytes.</summary>
    internal static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>The snapshot's hash: SHA-256 of its canonical JSON.</summary>
    internal static string SnapshotHash<T>(T snapshot) => Sha256Hex(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot, Json)));
}
