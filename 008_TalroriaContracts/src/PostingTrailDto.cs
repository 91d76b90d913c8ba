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
    System.Collections.Generic.List<PostingTrailVatDto> Vat);

/// <summary>GL 전기 흔적 한 줄.</summary>
public record PostingTrailGlDto(
    string? DebitAccountCode,
    decimal? DebitAmount,
    string? CreditAccountCode,
    decimal? CreditAmount);

/// <summary>재고 이동 흔적 한 줄.</summary>
public record PostingTrailStockDto(
    string WarehouseCode,
    string ItemCode,
    decimal QtyChange,
    string? CreatedAt);

/// <summary>VAT 공급·매입 전표 흔적 한 줄.</summary>
public record PostingTrailVatDto(
    string? TaxFlag,
    string? FormType,
    decimal SupplyAmount,
    decimal VatAmount,
    decimal TotalAmount);
