namespace Talroria.Contracts;

/// <summary>
/// Toggles + admin-supplied custom text for the header block printed on
/// every export. Defaults: logo, company name, TRN, Report Title, Filters,
/// and Generated At all on; address off, custom text empty.
/// </summary>
public record ExportHeaderSettings(
    bool ShowLogo = true,
    bool ShowCompanyName = true,
    bool ShowTrn = true,
    bool ShowAddress = false,
    bool ShowReportTitle = true,
    bool ShowFilters = true,
    bool ShowGeneratedAt = true,
    string CustomText = ""
)
{
    /// <summary>
    /// One shared instance holding the constructor defaults. Positional record properties are
    /// init-only, so callers derive variants with `with` rather than changing this one.
    /// </summary>
    public static ExportHeaderSettings Default { get; } = new();
}

/// <summary>
/// Toggles + admin-supplied custom text for the footer on every page of
/// every export. Defaults show page numbers, printed-by, and timestamp
/// and leave custom text empty.
/// </summary>
public record ExportFooterSettings(
    bool ShowPageNumbers = true,
    bool ShowPrintedBy = true,
    bool ShowTimestamp = true,
    string CustomText = ""
)
{
    /// <summary>
    /// A single shared instance with every parameter default, matching the header's Default.
    /// </summary>
    public static ExportFooterSettings Default { get; } = new();
}
