/*
 * Carries a date as a string, a counted-values record and an optional note for a day close.
 */
namespace Talroria.Contracts;

public record GarageDayCloseRequest(string Date, GarageDayCloseCounted Counted, string? Note);
