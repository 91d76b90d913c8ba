/*
 * Immutable record for one day-end check result; Link defaults to null.
 */
namespace Talroria.Contracts;

public record DayEndCheckDto(
    string Key,
    string Title,
    string Severity,
    int Count,
    string Detail,
    string? Link = null);
