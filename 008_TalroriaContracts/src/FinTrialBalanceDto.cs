/*
 * Immutable record that bundles a From/To range held as strings, a read-only list of rows, one
 * totals record and two decimal difference amounts.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public sealed record FinTrialBalanceDto(
    string From,
    string To,
    IReadOnlyList<FinTbRowDto> Rows,
    FinTbTotalsDto Totals,
    decimal Difference,
    decimal OpeningDifference
);
