namespace Talroria.Contracts;

/// <summary>
/// Posted doc 의 GL / 재고 / VAT 흔적 + 차대 합계.
/// </summary>
public record PostingTrailDto(
    System.Guid DocId,
    string DocNo,
    string DocType,
    string DocDate,
    string Status,
    string PartyCode,
    string PartyName,
    string Currency,
    decimal FxRate,
    decimal Taxable,
    decimal VatTotal,
    decimal GrandTotal,
    string PostedAt,
    int AmendSeq,
    decimal TotalDebit,
    decimal TotalCredit,
    bool Balanced,
    System.Collections.Generic.List<PostingTrailGlDto> Gl,
    System.Collections.Generic.List<PostingTrailStockDto> Stock,
    System.Collections.Generic.List<PostingTrailVatDto> Vat,
    // The garage job, plate and VIN the document belongs to, when it belongs to one.
    string? JobNo = null, string? Plate = null, string? Vin = null);
