/*
 * Carries one search hit: document id, number, type, status, and a date held as text.
 */
namespace Talroria.Contracts;

public record ManualRefMatchDto(
    Guid Id,
    string DocNo,
    string Type,
    string Date,
    string Status);
