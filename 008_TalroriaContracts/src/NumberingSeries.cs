/*
 * Request records for creating and updating numbering series; both have the same numbering fields
 * and defaults, but only creation carries DocType and BranchCode.
 */
namespace Talroria.Contracts;

public record CreateNumberingSeriesRequest(
    string DocType,
    string? BranchCode = null,
    string? Prefix = null,
    short Pad = 5,
    long NextNo = 1,
    bool FiscalReset = true,
    string? Pattern = null,
    string? Suffix = null,
    long StartNo = 1,
    string? PeriodKind = null,
    string? Separator = null);

/// <summary>
/// Arguments left out take their defaults, such as Pad 5 and NextNo 1.
/// </summary>
public record UpdateNumberingSeriesRequest(
    string? Prefix = null,
    short Pad = 5,
    long NextNo = 1,
    bool FiscalReset = true,
    string? Pattern = null,
    string? Suffix = null,
    long StartNo = 1,
    string? PeriodKind = null,
    string? Separator = null);
