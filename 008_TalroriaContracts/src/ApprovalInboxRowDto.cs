/*
 * Immutable record for one approval inbox row: request and document keys, total, level, requester,
 * age and two flags.
 */
namespace Talroria.Contracts;

public record ApprovalInboxRowDto(
    Guid RequestId, Guid DocId, string DocType, string DocNo, DateOnly DocDate, string PartyName,
    decimal GrandTotal, string Currency, string MatrixName, int Level, int TopLevel,
    string RequestedBy, DateTime RequestedAt, int AgeHours, bool IsMine, bool SelfBlocked);
