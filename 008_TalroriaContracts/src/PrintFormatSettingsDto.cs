/*
 * Holds the print style and paper size settings, cleans up entered values and checks them against
 * fixed lists. Normalized trims and lower-cases the defaults and by-type values, upper-cases the
 * type keys and drops blank entries. Validate then compares values exactly, so it is meant to run
 * on the normalized copy.
 */
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// The printed-output scheme: a default design style and paper size,
/// each with optional per-document-type ("By type") overrides. A
/// document prints in the style and on the paper named for its own type
/// when "By type" names it; otherwise the defaults apply.
/// </summary>
public record PrintFormatSettingsDto(
    string Default = "standard",
    Dictionary<string, string>? ByDocType = null,
    string Paper = "a4",
    Dictionary<string, string>? PaperByDocType = null,
    bool ShowItemLongDescription = false,
    bool ShowItemCode = false)
{
    /// <summary>
    /// Allowed values for Default and for every by-type style; Validate matches them exactly and
    /// case-sensitively.
    /// </summary>
    public static readonly IReadOnlyList<string> Styles =
        new[] { "standard", "modern", "classic", "selmetix" };

    /// <summary>
    /// Paper sizes, with the same defaults-plus-by-type shape as the
    /// design style.
    /// </summary>
    public static readonly IReadOnlyList<string> Papers =
        new[] { "a4", "a5", "roll80", "roll58" };

    public const string SettingKey = "print.format";

    /// <summary>
    /// Never null: a missing map reads as a new empty dictionary each time, so entries added to it
    /// are not kept, and JsonIgnore keeps it out of the stored JSON.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string> PaperByDoc =>
        PaperByDocType ?? new();

    /// <summary>
    /// Per-document-type design overrides ("By type"), keyed by doc type,
    /// value one of Styles; a type absent here uses the single Default.
    /// Null reads as none.
    /// </summary>
    public Dictionary<string, string>? ByDocType { get; init; } = ByDocType;

    [JsonIgnore]
    public Dictionary<string, string> ByDoc => ByDocType ?? new();

    /// <summary>
    /// A blank Default or Paper falls back to standard or a4, but an unknown value such as fancy is
    /// kept for Validate to reject. Keys that collide after trimming and upper-casing, such as inv
    /// and INV, make ToDictionary throw.
    /// </summary>
    public PrintFormatSettingsDto Normalized() => new(
        (Default ?? "").Trim().ToLowerInvariant() is { Length: > 0 } d ? d : "standard",
        (ByDocType ?? new())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(
                kv => kv.Key.Trim().ToUpperInvariant(),
                kv => kv.Value.Trim().ToLowerInvariant()),
        (Paper ?? "").Trim().ToLowerInvariant() is { Length: > 0 } p ? p : "a4",
        (PaperByDocType ?? new())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(
                kv => kv.Key.Trim().ToUpperInvariant(),
                kv => kv.Value.Trim().ToLowerInvariant()),
        ShowItemLongDescription,
        ShowItemCode);

    /// <summary>
    /// Returns the first validation error, or null when the settings are valid.
    /// </summary>
    public static string? Validate(PrintFormatSettingsDto s)
    {
        // Checks run in a fixed order, style before paper, and stop at the first failure; by-type
        // messages start with the doc-type key.
        if (!Styles.Contains(s.Default))
            return "default must be standard, modern, classic or selmetix.";
        foreach (var kv in s.ByDoc)
            if (!Styles.Contains(kv.Value))
                return $"{kv.Key}: format must be standard, modern, classic or selmetix.";
        if (!Papers.Contains(s.Paper))
            return "paper must be a4, a5, roll80 or roll58.";
        foreach (var kv in s.PaperByDoc)
            if (!Papers.Contains(kv.Value))
                return $"{kv.Key}: paper must be a4, a5, roll80 or roll58.";
        return null;
    }
}
