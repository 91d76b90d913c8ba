/*
 * Record giving a document's id, number, type, date and status, all required.
 */
namespace Talroria.Contracts;

public record ManualRefMatchDto(
    Guid Id,
    string DocNo,
    string Type,
    string Date,
    string Status);
