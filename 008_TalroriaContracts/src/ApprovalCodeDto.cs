/*
 * Positional record carrying an approval code, its expiry as text, a line count, an optional total
 * with currency, and the minutes it stays valid.
 */
namespace Talroria.Contracts
{
    public record ApprovalCodeDto(
        string? Code,
        string? ExpiresAt,
        int LineCount,
        decimal? Total,
        string? Currency,
        int MinutesValid
    );
}
