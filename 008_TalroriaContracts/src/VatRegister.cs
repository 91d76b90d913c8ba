namespace Talroria.Contracts;

/// <summary>
/// One row of the import-VAT register.
/// </summary>
public record ImportVatRowDto(
    Guid DocId,
    string DocNo,
    string Date,
    string DeclarationNo,
    string DeclarationDate,
    string PortOfEntry,
    string SupplierName,
    decimal CustomsValue,
    decimal VatAmount,
    short Box,
    string Status,
    bool Filed);

/// <summary>
/// Import-VAT register for a period.
/// </summary>
public record ImportVatRegisterDto(
    string Period,
    string Start,
    string End,
    decimal TotalCustomsValue,
    decimal TotalVat,
    decimal Box6Vat,
    decimal Box7Vat,
    List<ImportVatRowDto> Rows);

/// <summary>
/// Request to record an import-VAT event or an adjustment.
/// </summary>
public record ImportVatRequest(
    decimal CustomsValue,
    decimal VatAmount,
    string DeclarationNo,
    string DeclarationDate,
    string? Date = null,
    string? PortOfEntry = null,
    string? SupplierName = null,
    bool Adjustment = false,
    string? Notes = null);

/// <summary>
/// Result of recording an import-VAT event.
/// </summary>
public record ImportVatResultDto(
    Guid DocId,
    string DocNo,
    decimal CustomsValue,
    decimal VatAmount,
    short Box,
    short RecoveryBox);
