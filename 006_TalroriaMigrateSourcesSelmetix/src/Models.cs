/*
 * Immutable records carry one source issuance as read: header, lines and ledger rows, grouped by
 * SiSource, plus helpers that normalise the pattern code and flag text-only lines.
 */
namespace Talroria.Migrate.Sources.Selmetix;

public record SiHeader(
    long IssuenceId,
    DateTime Date,
    string? PatternNo,
    long IssuencePatternId,
    long? PartyId,
    string Fiscal,
    decimal TaxCalcSum,
    decimal InvDiscountSum)
{
    /// <summary>
    /// A null or whitespace-only PatternNo gives ""; " ab1 " gives "AB1".
    /// </summary>
    public string PatternCodeNorm => string.IsNullOrWhiteSpace(PatternNo) ? "" : PatternNo.Trim().ToUpperInvariant();
}

public record SiLine(
    long IssuenceId,
    string LineNo,
    long? ItemId,
    string Descr,
    decimal Qty,
    long UnitId,
    decimal Price,
    decimal AmountGross,
    decimal AmountNet,
    decimal TaxSum)
{
    /// <summary>
    /// Needs no item, zero quantity and zero price; the amounts are not checked.
    /// </summary>
    public bool IsFooterText => !ItemId.HasValue && Qty == 0m && Price == 0m;
}

public sealed record GlRow(long LedgerId, DateTime Date, decimal Debit, decimal Credit);
public sealed record LedgerInfo(long Id, string Name, long GroupId, string Code, string Tin);

public sealed record SiSource(SiHeader Header, IReadOnlyList<SiLine> Lines, IReadOnlyList<GlRow> Gl);
