using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// Decimals sits beside Currency, so the settings carry the rounding precision that goes with
    /// the configured currency.
    /// </summary>
    public record GarageDayCloseSettingsDto(
        decimal Tolerance,
        bool PostVariance,
        string AccountCode,
        string AccountName,
        string Currency,
        int Decimals);

    /// <summary>
    /// Tolerance and PostVariance are nullable, so a request can leave either unset and still be a
    /// valid shape.
    /// </summary>
    public record GarageDayCloseSettingsRequest(
        decimal? Tolerance,
        bool? PostVariance,
        string AccountCode);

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
    /// Each payment type is nullable, so an uncounted type stays distinct from one counted as zero.
    /// </summary>
    public record GarageDayCloseCounted(
        decimal? Cash,
        decimal? Card,
        decimal? Bank,
        decimal? Cheque);
}
