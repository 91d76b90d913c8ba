/*
 * Immutable records carry opening-balance import figures: totals computed before writing, and a
 * post-write check that sets prepared and posted net amounts for receivables and payables side by
 * side, with per-line rows. Both records end with a list of ImportControlDto controls.
 */
namespace Talroria.Contracts;

// Kontrolní součet opening importu — PŘED zápisem.
public record OpeningTotalsDto(
    int Lines,
    int ZeroNet,
    int Excluded,
    decimal ExcludedAmount,
    decimal CustomersDebit,
    decimal CustomersCredit,
    decimal CustomersNet,
    decimal SuppliersCredit,
    decimal SuppliersDebit,
    decimal SuppliersNet,
    decimal RoundingDifference,
    decimal? StockValueExact,
    decimal? StockValueInFile,
    IReadOnlyList<ImportControlDto> Controls);

// Kontrolní součet PO zápisu: připravené a zaúčtované částky vedle sebe.
public record OpeningCheckDto(
    string? FiscalYear,
    bool FinancialPosted,
    string? DocNo,
    IReadOnlyList<OpeningCheckLineDto> Lines,
    decimal PreparedReceivableNet,
    decimal PostedReceivableNet,
    decimal PreparedPayableNet,
    decimal PostedPayableNet,
    bool StockPosted,
    IReadOnlyList<ImportControlDto> Controls);

/// <summary>
/// One row of the post-write check, pairing a prepared and a posted amount under a kind and status
/// string; the party code and name may be null.
/// </summary>
public record OpeningCheckLineDto(
    string Kind,
    string? PartyCode,
    string? PartyName,
    decimal PreparedAmount,
    decimal PostedAmount,
    string Status);
