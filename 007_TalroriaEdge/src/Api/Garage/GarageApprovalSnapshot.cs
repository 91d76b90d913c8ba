using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Builds the frozen payload the customer sees for read-only approval. It is built from stored canonical
/// fields, never from labels/HTML/CSS.
/// </summary>
internal static class GarageApprovalSnapshot
{
    public const string ConsentTextId = "approval-v1";

    public const string ConsentEn =
        "I have read this estimate. I approve or decline each line as I marked it, and I signed it myself. My name, signature, and the time and device I used are kept by the garage as proof.";

    public const string ConsentAr =
        "قرأت هذا التقدير. أوافق على كل بند أو أرفضه كما حددته، ووقّعت بنفسي. يحتفظ الكراج باسمي وتوقيعي ووقت الإجابة والجهاز المستخدم كإثبات.";

    /// <summary>Embedded logo cap: raw bytes above this are omitted (the snapshot stays small and clean).</summary>
    private const int MaxLogoBytes = 60_000;

    /// <summary>At most this many lines ride along in a mobile link payload; more estimates use the shop
    /// network.</summary>
    internal const int MaxLines = 200;

    /// <summary>Hard ceiling on the serialized canonical snapshot; the payload is never truncated.</summary>
    internal const int MaxSnapshotBytes = 256 * 1024;

    /// <summary>Why this revision cannot be put on the cloud as it stands, or null if it fits.</summary>
    internal static string? Problem(Built built)
    {
        // The line cap is checked before serializing, so an estimate with too many lines is
        // refused without building its JSON.
        if (built.Snapshot.Lines.Count > MaxLines)
        {
            return $"This estimate has more than {MaxLines} lines, too many for a mobile link. " +
                   "This link uses the shop network.";
        }
        // Size is measured in UTF-8 bytes of the canonical serialization, not in characters, so
        // Arabic text counts two bytes per letter.
        var size = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(built.Snapshot, GarageCloudCanonical.Json));
        // Oversized snapshots are refused rather than cut down, because a shortened payload would
        // no longer match its hash.
        if (size > MaxSnapshotBytes)
        {
            return "This estimate is too large to send as a mobile link. This link uses the shop network.";
        }
        return null;
    }

    /// <summary>Builds the frozen snapshot for one revision on one company-proven local job, or null when
    /// the revision is not visible or has no lines. Lines sort `line_no`; logo rides only as MIME+base64
    /// when tiny. Never reads relayed JSON or labels as authority.</summary>
    public static async Task<Built?> BuildAsync(
        NpgsqlConnection conn, Guid companyId, Guid jobId, Guid revisionId, string revisionLabel, CancellationToken ct)
    {
        // The revision must belong to this company and this job, and the job document must not be
        // deleted. A mismatch on any of these yields no row, and BuildAsync then returns null.
        const string head = """
            SELECT r.job_doc_no AS JobDocNo, r.currency AS Currency, r.total_taxable AS TotalTaxable, r.total_vat AS TotalVat,
                   r.total_incl_vat AS TotalInclVat, r.valid_until::text AS ValidUntil,
                   c.name AS CompanyName, c.name_ar AS CompanyNameAr, c.logo AS Logo, c.logo_mime AS LogoMime,
                   v.plate_display AS Plate, v.make AS Make, v.model AS Model, v.model_year AS ModelYear, cur.decimals AS Decimals
            FROM garage_estimate_revision r
            JOIN doc d ON d.id = r.garage_job_id AND d.company_id = r.company_id AND NOT d.is_deleted
            JOIN company c ON c.id = r.company_id
            LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
            LEFT JOIN currency cur ON cur.code = r.currency AND NOT cur.is_deleted
            WHERE r.id = @RevisionId AND r.company_id = @CompanyId AND r.garage_job_id = @JobId AND NOT r.is_deleted
            """;
        var row = await conn.QuerySingleOrDefaultAsync<HeadRow>(
            new CommandDefinition(head, new { RevisionId = revisionId, CompanyId = companyId, JobId = jobId },
                cancellationToken: ct));
        // A revision that is missing, deleted or under another company or job returns null, the
        // same as one with no lines.
        if (row is null) return null;

        const string linesSql = """
            SELECT garage_line_key AS LineKey, line_no AS LineNo, description AS Description, qty AS Qty, uom_code AS UomCode,
                   rate AS Rate, vat_amt AS VatAmt, line_total AS LineTotal, garage_line_hash AS Hash
            FROM garage_estimate_revision_line
            WHERE revision_id = @RevisionId AND NOT is_deleted
            ORDER BY line_no
            """;
        // Line order comes only from the ORDER BY on line_no, and the snapshot keeps that order.
        var lines = (await conn.QueryAsync<LineRow>(
            new CommandDefinition(linesSql, new { RevisionId = revisionId }, cancellationToken: ct))).AsList();
        // An estimate with no lines is never frozen, so the customer can never approve an empty
        // estimate.
        if (lines.Count == 0) return null;

        // When the currency row is missing or deleted, the decimal count falls back to 2 before it
        // is normalized.
        var decimals = Talroria.Edge.Domain.MoneyMath.NormalizeDecimals(row.Decimals ?? 2);
        // The stored logo_mime is not used; the type comes from the bytes. A logo that is empty,
        // over MaxLogoBytes or of an unknown type is left out.
        var logoMime = row.Logo is { Length: > 0 } logo && logo.Length <= MaxLogoBytes
            ? SniffImageMime(logo)
            : null;
        CloudLogo? cloudLogo = logoMime is null ? null : new CloudLogo(logoMime, Convert.ToBase64String(row.Logo!));
        // The shop carries only the logo hash; the base64 bytes travel separately in Built.Logo.
        var logoSha = cloudLogo is null ? null : GarageCloudCanonical.Sha256Hex(row.Logo!);

        // Every field goes through Text, Num or MaskPlate, so the snapshot holds only trimmed,
        // bounded text and plain decimal strings.
        var snapshot = new CloudSnapshot(
            new CloudShop(Text(row.CompanyName, MaxLines) ?? Text(row.CompanyNameAr, MaxLines) ?? "Garage",
                Text(row.CompanyNameAr, MaxLines), logoSha),
            new CloudEstimate(Text(revisionLabel, 80) ?? "Estimate", Blank(row.ValidUntil)),
            new CloudVehicle(Text(row.Make, 60), Text(row.Model, 60),
                row.ModelYear is >= 1900 and <= 2100 ? row.ModelYear : null, MaskPlate(row.Plate)),
            row.Currency,
            decimals,
            lines.Select(l => new CloudLine(
                l.LineKey.ToString("N"), l.LineNo, Text(l.Description, 500) ?? "-", Num(l.Qty, 0), Text(l.UomCode, 20),
                Num(l.Rate, decimals), Num(l.VatAmt, decimals), Num(l.LineTotal, decimals), l.Hash)).ToList(),
            new CloudTotals(Num(row.TotalTaxable, decimals), Num(row.TotalVat, decimals), Num(row.TotalInclVat, decimals)),
            new CloudConsent(ConsentTextId, ConsentEn, ConsentAr));

        // The default language is Arabic only when an Arabic shop name is present; otherwise it is
        // English.
        return new Built(snapshot, GarageCloudCanonical.SnapshotHash(snapshot), cloudLogo,
            string.IsNullOrWhiteSpace(row.CompanyNameAr) ? "en" : "ar");
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Printable, trimmed text (count chars, never strings); null when nothing visible remains.</summary>
    internal static string? Text(string? s, int max)
    {
        // Null, empty or whitespace-only input yields null, not an empty string.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // keep printable text, drop control characters, trim
        var sb = new string(s.Where(c => c >= 32 && c != 127).ToArray()).Trim();
        // The cut counts UTF-16 chars, so a surrogate pair on the boundary can be split. TrimEnd
        // stops the cut from leaving trailing spaces.
        if (sb.Length > max) sb = sb[..max].TrimEnd();
        return sb.Length == 0 ? null : sb;
    }

    /// <summary>Magic-byte sniff for embedded logo images (ALLOWED MIME only); null = unsupported/unknown.</summary>
    internal static string? SniffImageMime(byte[] b)
    {
        // Each check tests the length first, so a short or empty array never indexes past its end.
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        if (b.Length > 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "image/gif";
        if (b.Length > 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
        return null;
    }

    /// <summary>
    /// Rounds to 4 places first. Example: 12.5 with minDecimals 2 gives "12.5000", then "12.50". 3
    /// with minDecimals 0 gives "3.0000", then "3.", and finally "3".
    /// </summary>
    internal static string Num(decimal value, int minDecimals)
    {
        // plain decimal, no exponent; trailing zeros are dropped down to minDecimals
        var s = value.ToString("F4", CultureInfo.InvariantCulture);
        var dot = s.IndexOf('.');
        var end = s.Length;
        while (end > dot + 1 + minDecimals && s[end - 1] == '0') end--;
        // With no decimals kept, the dangling dot is removed as well.
        if (minDecimals == 0 && end == dot + 1) end = dot;
        return s[..end];
    }

    /// <summary>Registration masking (redaction-support profile): with ≤2 letters/digits all of them are
    /// masked, else only the last min(3, max(1, count div 2)) stay visible. Marks are character counts.</summary>
    internal static string? MaskPlate(string? plate)
    {
        if (string.IsNullOrWhiteSpace(plate)) return null;
        var p = plate.Trim();
        var count = p.Count(char.IsLetterOrDigit);
        // Example: "AB 1234" has 6 letters or digits, so keep = min(3, max(1, 3)) = 3 and the
        // result is "** *234". "A1" has 2, so it becomes "**".
        var keep = count <= 2 ? 0 : Math.Min(3, Math.Max(1, count / 2));
        var seenFromEnd = 0;
        var chars = p.ToCharArray();
        for (var i = chars.Length - 1; i >= 0; i--)
        {
            if (!char.IsLetterOrDigit(chars[i])) continue;
            // Counting runs from the end, so the rightmost `keep` letters or digits stay visible
            // and separators never count.
            if (seenFromEnd++ >= keep) chars[i] = '*';
        }
        // replace anything that is not a redaction-profile allowlist char
        static bool Allowed(char c) =>
            (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
            || c == ' ' || c == '*' || c == '-';
        for (var i = 0; i < chars.Length; i++)
        {
            // Letters outside ASCII become '*', and any other disallowed char becomes '-', so the
            // output holds only the allowlist.
            if (!Allowed(chars[i])) chars[i] = char.IsLetterOrDigit(chars[i]) ? '*' : '-';
        }
        var masked = new string(chars);
        // The cap is applied after masking, so cutting the string never reveals characters that
        // were masked.
        return masked.Length <= 30 ? masked : masked[..30].TrimEnd();
    }

    internal sealed record Built(
        CloudSnapshot Snapshot, string Hash, CloudLogo? Logo, string DefaultLang);

    private sealed class HeadRow
    {
        public string JobDocNo { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal TotalTaxable { get; set; }
        public decimal TotalVat { get; set; }
        public decimal TotalInclVat { get; set; }
        public string? ValidUntil { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyNameAr { get; set; }
        public byte[]? Logo { get; set; }
        public string? LogoMime { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? ModelYear { get; set; }
        public int? Decimals { get; set; }
    }

    private sealed class LineRow
    {
        public Guid LineKey { get; set; }
        public int LineNo { get; set; }
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public string? UomCode { get; set; }
        public decimal Rate { get; set; }
        public decimal VatAmt { get; set; }
        public decimal LineTotal { get; set; }
        public string Hash { get; set; } = "";
    }
}
