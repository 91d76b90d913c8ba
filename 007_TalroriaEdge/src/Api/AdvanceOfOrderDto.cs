namespace Talroria.Edge.Api;

/// <summary>
/// One advance-payment document raised against an Order of Sale, with its
/// typed totals.
/// </summary>
public sealed record AdvanceOfOrderDto(
    Guid Id,
    string DocNo,
    string Date,
    string Status,
    decimal Gross,
    decimal Assessable,
    decimal Vat);

/// <summary>
/// One open advance-payment source row: the source document, its party and
/// currency, the order value before VAT, what has been advanced so far, the
/// room still left, and the advances raised against it.
/// </summary>
public sealed record AdvanceRoomDto(
    Guid SourceId,
    string SourceDocNo,
    string SourceDocType,
    string SourceStatus,
    Guid? PartyId,
    string Currency,
    decimal OrderValueBeforeVat,
    decimal Advanced,
    decimal Room,
    IReadOnlyList<AdvanceOfOrderDto> Advances,
    string SupersededBy);
