namespace Talroria.Contracts;

/// <summary>
/// Request body for creating and updating Satış Akışı enquiries.
/// </summary>
public record SaEnquiryRequest(
    string? ReceiptDate = null,
    Guid? PartyId = null,
    Guid? ProspectId = null,
    string? ContactPerson = null,
    string? SourceCode = null,
    string? Description = null,
    decimal? Qty = null,
    string? Unit = null,
    string? DeliveryLocation = null,
    string? ExpectedDate = null,
    Guid? SalesmanId = null,
    string? Priority = null,
    string? CommercialNotes = null,
    string? NextFollowUpDate = null,
    List<SaEnquiryLineRequest>? Lines = null
);
