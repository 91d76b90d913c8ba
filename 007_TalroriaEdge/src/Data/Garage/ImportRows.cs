/*
 * Holds one import batch and one staged import row, keeping their JSON columns as raw text and
 * parsing them on demand through ImportJson. The batch exposes a parsed cutover date and manifest
 * cells. The row record splits its warnings, parses its payload and projects itself into a
 * StagedRow. ImportJson's readers absorb malformed JSON, returning an empty dictionary or null
 * instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using Npgsql;
using Talroria.Edge.Domain.Garage.Import;

namespace Talroria.Edge.Data.Garage;

internal sealed class ImportBatchRow {
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public int BatchNo { get; set; }
    public string SourceScope { get; set; }
    public string? CutoverDate { get; set; }
    public string FiscalYearCode { get; set; }
    public string DefaultPlateRegion { get; set; }
    public Guid? TargetWarehouseId { get; set; }
    public string? TargetWarehouseCode { get; set; }
    public string Currency { get; set; }
    public bool CurrencyConfirmed { get; set; }
    public string Status { get; set; } = "";
    public string Note { get; set; } = "";
    public bool AcceptCountMismatch { get; set; }
    public string Manifest { get; set; } = "{}";
    public string? CheckHash { get; set; }
    public string Summary { get; set; } = "{}";
    public DateTime? CheckedAt { get; set; }
    public DateTime? ApplyStartedAt { get; set; }
    public DateTime? AppliedAt { get; set; }
    public string? ApplyPhase { get; set; }
    public bool HasErrors { get; set; }
    public DateTime? RolledBackAt { get; set; }
    public string RollbackReason { get; set; } = "";
    public DateTime? PayloadClearedAt { get; set; }
    public long RowVersion { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Parsed on every read; stored text in any other layout throws FormatException rather than
    /// giving null.
    /// </summary>
    public DateOnly? Cutover => CutoverDate is null
        ? null
        : DateOnly.ParseExact(CutoverDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reparsed on each access, so callers reading several cells should keep the returned
    /// dictionary.
    /// </summary>
    public Dictionary<string, string> ManifestCells => ImportJson.Cells(Manifest);
}

internal sealed class ImportRowRecord {
    public Guid Id { get; set; }
    public string Entity { get; set; } = "";
    public int RowNo { get; set; }
    public string SourceKey { get; set; } = "";
    public string Payload { get; set; }
    public string ContentHash { get; set; } = "";
    public string Action { get; set; }
    public string? ReasonCode { get; set; }
    public string? ReasonText { get; set; }
    public string? Warnings { get; set; }
    public int? MergeRowNo { get; set; }
    public string? MatchTable { get; set; }
    public Guid? MatchId { get; set; }
    public string? MatchBasis { get; set; }
    public string? Decision { get; set; }
    public Guid? TargetId { get; set; }
    public string CreatedRefs { get; set; } = "[]";
    public string Status { get; set; } = "";
    public string? ErrorCode { get; set; }
    public string? ErrorText { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Warnings are stored as one pipe-joined string, so "a|b" yields two entries and null or empty
    /// yields none.
    /// </summary>
    public IReadOnlyList<string> WarningList =>
        string.IsNullOrEmpty(Warnings) ? Array.Empty<string>() : Warnings.Split('|');

    public Dictionary<string, string> Cells => ImportJson.Cells(Payload);

    /// <summary>
    /// Action, match and status fields are not carried into the staged row; only identity,
    /// position, key, parsed cells, hash and decision are.
    /// </summary>
    public StagedRow ToStaged() => new(
        Id,
        Entity,
        RowNo,
        SourceKey,
        Cells,
        ContentHash,
        Decision);
}

internal static class ImportJson {
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static Dictionary<string, string> Cells(string? json) {
        // Blank text, a JSON null and malformed JSON all give an empty dictionary, so callers
        // never get null. A numeric cell such as 5 also throws JsonException and empties the whole
        // result.
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, string>(StringComparer.Ordinal);
        try {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json, Options)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
        } catch (JsonException) {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string? json) where T : class {
        // "{}" counts as absent, matching the Manifest and Summary defaults, so an unset column
        // yields null rather than an empty instance.
        if (string.IsNullOrWhiteSpace(json) || json == "{}") return null;
        try {
            return JsonSerializer.Deserialize<T>(json, Options);
        } catch (JsonException) {
            return null;
        }
    }
}
