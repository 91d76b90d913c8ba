using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// Per-document print settings, company scope: the style and paper each document type prints
/// with, and the print profile picked for them.
/// </summary>
public static class PrintFormatPolicy
{
    /// <summary>The closed set of print styles.</summary>
    public static readonly IReadOnlyList<string> Styles = ["standard", "modern", "classic", "selmetix"];
    /// <summary>A4, A5 and two thermal roll widths.</summary>
    public static readonly IReadOnlyList<string> Papers = ["a4", "a5", "roll80", "roll58"];

    /// <summary>
    /// "A4 · Classic" → "classic" · "Thermal 80 mm" → null. The tail after the paper marker
    /// resolves by prefix and "classic selmetix" is tested before "classic".
    /// </summary>
    public static string? StyleOf(string name)
    {
        // Only A4 and A5 names carry a style; roll and custom names give null.
        var paper = PaperOf(name);
        if (paper != "a4" && paper != "a5") return null;
        var dot = paper == "a5" ? "· A5 ·" : "· A4 ·";
        var tail = name[(name.IndexOf(dot, StringComparison.Ordinal) + dot.Length)..].Trim().ToLowerInvariant();
        // This check must come before "classic", or a "classic selmetix" name would match as
        // "classic".
        if (tail.StartsWith("classic selmetix", StringComparison.Ordinal)) return "selmetix";
        if (tail.StartsWith("modern", StringComparison.Ordinal)) return "modern";
        if (tail.StartsWith("classic", StringComparison.Ordinal)) return "classic";
        // An "Arabic…" tail counts as the standard style; the Arabic flag is read separately by
        // IsArabic.
        if (tail.StartsWith("standard", StringComparison.Ordinal) || tail.StartsWith("arabic", StringComparison.Ordinal)) return "standard";
        return null;
    }

    /// <summary>"Thermal 80 mm" → "roll80", "A4 · Standard" → "a4"; null for a custom name.</summary>
    public static string? PaperOf(string name)
    {
        // Matching is ordinal and case-sensitive on the exact "· A4 ·" / "· A5 ·" markers and the
        // "Thermal … mm" endings.
        if (string.IsNullOrEmpty(name)) return null;
        if (name.Contains("· A4 ·", StringComparison.Ordinal)) return "a4";
        if (name.Contains("· A5 ·", StringComparison.Ordinal)) return "a5";
        if (name.EndsWith("Thermal 80 mm", StringComparison.Ordinal)) return "roll80";
        if (name.EndsWith("Thermal 58 mm", StringComparison.Ordinal)) return "roll58";
        return null;
    }

    /// <summary>
    /// Ordinal, case-sensitive match for "Arabic" anywhere in the name; null is false.
    /// </summary>
    public static bool IsArabic(string? name) => name is not null && name.Contains("Arabic", StringComparison.Ordinal);

    public static async Task<PrintFormatSettingsDto> LoadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition("SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
                new { CompanyId = companyId, Key = "print.format" }, cancellationToken: ct));
        // A missing, empty or invalid setting falls back to standard style on A4 paper.
        if (string.IsNullOrWhiteSpace(raw))
            return new PrintFormatSettingsDto("standard", null, "a4", null, false, false, null);
        try
        {
            var dto = (JsonSerializer.Deserialize<PrintFormatSettingsDto>(raw, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                      ?? new PrintFormatSettingsDto("standard", null, "a4", null, false, false, null)).Normalized();
            // A hand-edited company setting outside the known set must not break every receipt.
            return PrintFormatSettingsDto.Validate(dto) is null ? dto : new PrintFormatSettingsDto("standard", null, "a4", null, false, false, null);
        }
        catch (JsonException) { return new PrintFormatSettingsDto("standard", null, "a4", null, false, false, null); }
    }

    /// <summary>Effective style for one document — a known type's own entry, else the default.</summary>
    public static string For(PrintFormatSettingsDto s, string? docType) =>
        docType is not null && s.ByDoc.TryGetValue(docType.ToUpperInvariant(), out var v) && Styles.Contains(v)
            ? v
            : s.Default;

    /// <summary>Effective paper for one document — a known type's own entry, else the default paper.</summary>
    public static string PaperFor(PrintFormatSettingsDto s, string? docType) =>
        docType is not null && s.PaperByDoc.TryGetValue(docType.ToUpperInvariant(), out var v) && Papers.Contains(v)
            ? v
            : s.Paper;

    /// <summary>
    /// Picks the profile row to print with: the company's own default first when asked, then the
    /// row for the paper (a roll by paper alone, a page by paper, style and Arabic), then the A4
    /// match, then any default row, then the first row.
    /// </summary>
    internal static T? Pick<T>(
        IReadOnlyList<T> rows, Func<T, string> name, Func<T, bool> isSystem, Func<T, bool> isDefault,
        string? style, bool arabic, bool honourOwnDefault, string paper = "a4") where T : class
    {
        // Only a company's own non-system default row is taken ahead of matching by paper.
        if (honourOwnDefault)
        {
            var own = rows.FirstOrDefault(r => !isSystem(r) && isDefault(r));
            if (own is not null) return own;
        }

        T? Match(string p) => rows.FirstOrDefault(r =>
            PaperOf(name(r)) == p && StyleOf(name(r)) == style && IsArabic(name(r)) == arabic);

        // Roll names carry no style, so rolls match by paper alone; the first such row wins.
        var hit = paper is "roll80" or "roll58"
            ? rows.FirstOrDefault(r => PaperOf(name(r)) == paper)
            : Match(paper);
        // If nothing matches, the fallbacks run in order. An empty list returns null.
        return hit ?? Match("a4") ?? rows.FirstOrDefault(isDefault) ?? rows.FirstOrDefault();
    }
}
