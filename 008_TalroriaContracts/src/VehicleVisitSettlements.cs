namespace Talroria.Contracts;

/// <summary>An already-contra'd visit document from the vehicle-visit cross-reference (the ERP's
/// Docs section), used to build Step 11 lookup-mode rows. Kind is the VVF_LINK_KIND tag. Payment-entry
/// rows carry Mode INV/PINV/QUOT.</summary>
public record VehicleVisitSettlementDto(
    string Kind,
    Guid? DocId,
    string? DocType,
    string? DocNo,
    string? Date,
    string? Mode,
    decimal? Amount,
    bool NetOfVat,
    string? Currency);

/// <summary>An advance payment-entry candidate for an opt-in (visit-INV/PINV only).
/// DocId doubles as the opt-in reference id (Step 2).</summary>
public record VehicleVisitAdvanceDto(
    Guid DocId,
    string? DocNo,
    string? Date,
    string? Currency,
    decimal? GrandTotal,
    bool FullyApplied);

/// <summary>Fleet account terms read by my.garage at invoice time (read model).</summary>
public sealed record GarageFleetTermsDto(
    Guid PartyId,
    string Code,
    bool IsFleet,
    string PriceListCode,
    decimal DiscountPct,
    string PayType,
    int? CreditDays,
    decimal? CreditLimit);

/// <summary>One fleet receivable line — the client invoice 1:1 (companion non-statutory docs!).</summary>
public sealed record GarageFleetInvoiceDto(
    Guid InvoiceId,
    string InvoiceNo,
    string Date,
    string Plate,
    string JobNo,
    string Lpo,
    decimal Amount,
    decimal Vat,
    decimal Total,
    decimal Received,
    decimal Outstanding,
    string? ManualRef = null);
