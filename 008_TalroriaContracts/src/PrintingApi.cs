using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Admin print personality. <c>Default</c> is the style used for every document type.
/// <c>ByDocType</c> overrides it per document type, keyed by the DocType name with value
/// standard|modern|classic|selmetix. A DocType that is not listed follows Default.
/// </summary>
public record PrintFormatSettingsDto(
    string Default = "standard",
    Dictionary<string, string>? ByDocType = null,
    string Paper = "a4",
    Dictionary<string, string>? PaperByDocType = null,
    bool ShowItemLongDescription = false,
    bool ShowItemCode = false,
    Dictionary<string, PrintProfileDto>? ProfileByDocType = null)
{
    public const string SettingKey = "print.format";
    public static readonly IReadOnlyList<string> Styles = new[] { "standard", "modern", "classic", "selmetix" };

    /// <summary>Supported paper sizes: A4, A5 and two receipt rolls.</summary>
    public static readonly IReadOnlyList<string> Papers = new[] { "a4", "a5", "roll80", "roll58" };

    public PrintFormatSettingsDto Normalized()
    {
        // normalise once so the runtime's lookups are stable.
        var def = (Default ?? "").Trim().ToLowerInvariant();
        // Two keys that differ only in case or surrounding spaces, such as "invoice" and "Invoice ",
        // end up with the same key; GroupBy keeps the last one in enumeration order.
        var byDoc = (ByDocType ?? new Dictionary<string, string>())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .GroupBy(kv => kv.Key.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.Last().Value.Trim().ToLowerInvariant());
        var paper = (Paper ?? "").Trim().ToLowerInvariant();
        var paperByDoc = (PaperByDocType ?? new Dictionary<string, string>())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .GroupBy(kv => kv.Key.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.Last().Value.Trim().ToLowerInvariant());
        // Keys are trimmed and upper-cased, and profiles that normalise to all defaults are
        // dropped, so only real overrides are stored. When two keys collapse to the same name, for
        // example "invoice" and " INVOICE", GroupBy keeps the last one in enumeration order.
        var profileByDoc = (ProfileByDocType ?? new Dictionary<string, PrintProfileDto>())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && kv.Value is not null)
            .Select(kv => (Key: kv.Key.Trim().ToUpperInvariant(), Profile: kv.Value.Normalized()))
            .Where(x => !x.Profile.IsDefault)
            .GroupBy(x => x.Key)
            .ToDictionary(g => g.Key, g => g.Last().Profile);
        // An empty or whitespace-only Default or Paper falls back to "standard" or "a4". Values
        // that are not empty are kept as they are, and Validate rejects them later.
        return new PrintFormatSettingsDto(
            def.Length > 0 ? def : "standard",
            byDoc,
            paper.Length > 0 ? paper : "a4",
            paperByDoc,
            ShowItemLongDescription,
            ShowItemCode,
            profileByDoc);
    }

    /// <summary>Output step per DocType; never null.</summary>
    [JsonIgnore]
    public Dictionary<string, PrintProfileDto> ProfileByDoc => ProfileByDocType ?? new();
    /// <summary>Paper size per DocType; never null.</summary>
    [JsonIgnore]
    public Dictionary<string, string> PaperByDoc => PaperByDocType ?? new();
    /// <summary>
    /// Style per DocType; never null. The fallback is a new empty dictionary on each read, so
    /// adding to it is not kept.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string> ByDoc => ByDocType ?? new();

    public static string? Validate(PrintFormatSettingsDto s)
    {
        // Validation runs in a fixed order: profiles, then styles, then papers. Only the first
        // error is returned. Comparisons are exact and case-sensitive, so Normalized must run
        // before this.
        foreach (var (doc, p) in s.ProfileByDoc)
        {
            var err = PrintProfileDto.Validate(p);
            if (err is not null) return $"{doc}: {err}";
        }
        if (!Styles.Contains(s.Default)) return "default must be standard, modern, classic or selmetix.";
        foreach (var (doc, fmt) in s.ByDoc)
            if (!Styles.Contains(fmt)) return $"{doc}: format must be standard, modern, classic or selmetix.";
        if (!Papers.Contains(s.Paper)) return "paper must be a4, a5, roll80 or roll58.";
        foreach (var (doc, p) in s.PaperByDoc)
            if (!Papers.Contains(p)) return $"{doc}: paper must be a4, a5, roll80 or roll58.";
        return null;
    }
}

/// <summary>How ONE output step runs. <c>direct</c> = print straight to the named (or
/// default) printer, <c>copies</c> times. <c>preview</c> = produce the document for
/// preview instead.</summary>
public record PrintProfileDto(
    string Mode = "direct",
    int Copies = 1,
    string? PrinterId = null,
    bool AutoSavePdf = false,
    bool HeaderImage = true,
    bool FooterImage = true)
{
    public static readonly IReadOnlyList<string> Modes = new[] { "direct", "preview" };
    public const int MaxCopies = 20;

    /// <summary>
    /// Copies is clamped rather than rejected. For example, 0 becomes 1 and 50 becomes 20, so a
    /// normalised profile never fails the copies check. An unknown Mode is still kept and is caught
    /// by Validate.
    /// </summary>
    public PrintProfileDto Normalized()
    {
        var mode = (Mode ?? "").Trim().ToLowerInvariant();
        return this with
        {
            Mode = mode.Length > 0 ? mode : "direct",
            Copies = Math.Clamp(Copies, 1, MaxCopies),
            PrinterId = string.IsNullOrWhiteSpace(PrinterId) ? null : PrinterId.Trim()
        };
    }

    public static string? Validate(PrintProfileDto p)
    {
        // This check is case-sensitive. "Direct" fails unless the profile was normalised first.
        if (!Modes.Contains(p.Mode)) return "mode must be direct or preview.";
        if (p.Copies is < 1 or > MaxCopies) return $"copies must be 1 to {MaxCopies}.";
        return null;
    }

    /// <summary>True when the profile carries no configuration beyond the defaults.</summary>
    [JsonIgnore]
    public bool IsDefault =>
        Mode == "direct" && Copies == 1 && string.IsNullOrEmpty(PrinterId)
        && !AutoSavePdf && HeaderImage && FooterImage;
}

/// <summary>Print brand overrides. Empty string means "use the stock colours" for that
/// slot; anything else must be #rrggbb.</summary>
public record PrintBrandSettingsDto(
    string Primary = "",
    string Accent = "")
{
    public const string SettingKey = "print.brand";
    public PrintBrandSettingsDto Normalized() =>
        this with { Primary = (Primary ?? "").Trim().ToLowerInvariant(), Accent = (Accent ?? "").Trim().ToLowerInvariant() };

    /// <summary>
    /// The value must be exactly '#' followed by six hex digits. Three-digit shorthand such as
    /// "#abc" fails.
    /// </summary>
    private static bool IsHex(string v) => v.Length == 7 && v[0] == '#' && v.Skip(1).All(Uri.IsHexDigit);
    public static string? Validate(PrintBrandSettingsDto s)
    {
        // The empty string means stock colours and is allowed. Normalized turns null or whitespace
        // into "" so that it reaches this case.
        if (s.Primary != "" && !IsHex(s.Primary)) return "primary must be a colour like #0f4c4a.";
        if (s.Accent != "" && !IsHex(s.Accent)) return "accent must be a colour like #b7791f.";
        return null;
    }
}

/// <summary>Discount presentation for the print format. <c>show</c> (the default) keeps
/// the discount lines; <c>hide</c> leaves them out.</summary>
public record PrintDiscountSettingsDto(
    string Mode = "show")
{
    public const string SettingKey = "print.discounts";
    public static readonly IReadOnlyList<string> Modes = new[] { "show", "hide" };
    /// <summary>
    /// Null or blank becomes "", which is not in Modes. This record has no Validate method, so
    /// callers have to check the result against Modes themselves.
    /// </summary>
    public PrintDiscountSettingsDto Normalized() => this with { Mode = (Mode ?? "").Trim().ToLowerInvariant() };
    public static PrintDiscountSettingsDto Defaults { get; } = new("show");
}
