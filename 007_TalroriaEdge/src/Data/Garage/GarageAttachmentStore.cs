using Dapper;
using Npgsql;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// The job card's attachment rows (doc_attachment) that garage checklists write: photos and signatures,
/// with the byte checks they need.
/// </summary>
internal static class GarageAttachmentStore
{
    /// <summary>The image type of the bytes by their signature (JPEG, PNG, WebP or HEIC), or null.</summary>
    internal static string? SniffImage(byte[] b)
    {
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        if (IsPng(b)) return "image/png";
        if (b.Length >= 12 && Ascii(b, 0, "RIFF") && Ascii(b, 8, "WEBP")) return "image/webp";
        if (b.Length >= 12 && Ascii(b, 4, "ftyp") &&
            (Ascii(b, 8, "heic") || Ascii(b, 8, "heix") || Ascii(b, 8, "mif1") || Ascii(b, 8, "msf1")))
            return "image/heic";
        return null;
    }

    /// <summary>True when the bytes start with the PNG signature.</summary>
    internal static bool IsPng(byte[] b) =>
        b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
        && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A;

    private static bool Ascii(byte[] b, int at, string s)
    {
        for (var i = 0; i < s.Length; i++)
            if (b[at + i] != (byte)s[i]) return false;
        return true;
    }

    /// <summary>The file's own name without any path, control characters dropped, at most 200 characters; null when nothing is left.</summary>
    internal static string? CleanFilename(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var leaf = name.Replace('\\', '/').Split('/').Last();
        var clean = new string(leaf.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (clean.Length > 200) clean = clean[^200..];
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>The bytes of a base64 text (a data: URL prefix is allowed), or null when it is not base64.</summary>
    internal static byte[]? TryDecode(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        var text = base64.Trim();
        var comma = text.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? text.IndexOf(',') : -1;
        if (comma >= 0) text = text[(comma + 1)..];
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// The photo's real type and its filename: the type comes from the bytes, never from the claimed mime
    /// or the extension. Null when the bytes are not a photo.
    /// </summary>
    internal static (string Mime, string Filename)? ResolvePhoto(string? claimedMime, string filename, byte[] bytes) =>
        SniffImage(bytes) is { } mime ? (mime, filename) : null;

    /// <summary>Adds an attachment of the given garage kind to the job card and returns its id.</summary>
    internal static Task<Guid> InsertAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId, string filename,
        string mime, byte[] bytes, Guid userId, string kind, CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc_attachment (doc_id, filename, mime, bytes, uploaded_by, updated_by, garage_kind)
            VALUES (@DocId, @Filename, @Mime, @Bytes, @UserId, @UserId, @Kind)
            RETURNING id
            """, new { DocId = jobId, Filename = filename, Mime = mime, Bytes = bytes, UserId = userId, Kind = kind },
            tx, cancellationToken: ct));

    /// <summary>Soft-deletes one attachment.</summary>
    internal static Task SoftDeleteAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid attachmentId, Guid userId,
        CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc_attachment SET is_deleted = true, updated_by = @UserId WHERE id = @Id AND NOT is_deleted",
            new { Id = attachmentId, UserId = userId }, tx, cancellationToken: ct));
}
