/*
 * PausedUntil arrives as nullable text, not as a typed date.
 */
namespace Talroria.Contracts;

public record LoanPauseRequest(
    string? PausedUntil
);
