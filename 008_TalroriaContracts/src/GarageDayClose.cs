/*
 * Two immutable records: a day-close summary with counts, lists of modes and close records, and
 * permission flags, plus optional counted amounts.
 */
using System.Collections.Generic;

namespace Talroria.Contracts
{

    /// <summary>
    /// PostVariance defaults to false when callers omit it.
    /// </summary>
    public record GarageDayCloseDto(
        string Date,
        string Today,
        string Scope,
        string Currency,
        int Decimals,
        int Receipts,
        int Refunds,
        decimal Other,
        IReadOnlyList<GarageDayCloseModeDto> Modes,
        IReadOnlyList<GarageDayCloseRecordDto> Closes,
        bool Closed,
        bool CanClose,
        bool CanReopen,
        bool CanSeeAll,
        decimal Tolerance,
        bool PostVariance = false);

    /// <summary>
    /// Amounts are nullable, so an uncounted method differs from a count of zero.
    /// </summary>
    public record GarageDayCloseCounted(
        decimal? Cash,
        decimal? Card,
        decimal? Bank,
        decimal? Cheque);
}
