namespace Talroria.Contracts;

/// <param name="PeppolParticipantId">
/// Receiver's PEPPOL participant identifier (electronic address).
/// </param>
/// <param name="EndpointSchemeId">
/// PEPPOL endpoint scheme identifier.
/// </param>
/// <param name="TerritoryCode">
/// Code of the party's primary market.
/// </param>
/// <param name="PriceListCode">
/// Explicit price list for the party.
/// </param>
/// <param name="SalesmanCode">
/// Sales rep assigned to the party.
/// </param>
public record UpdatePartyRequest(
    string Name,
    string? NameAr = null,
    string? Trn = null,
    decimal? CreditLimit = null,
    int? CreditDays = null,
    string? Type = null,
    string? Phone = null,
    string? Mobile = null,
    string? Email = null,
    string? AddressLine1 = null,
    string? City = null,
    string? Emirate = null,
    string? Country = null,
    string? PoBox = null,
    string? ContactPerson = null,
    string? PaymentTerms = null,
    bool IsActive = true,
    string? Tin = null,
    string? LegalName = null,
    string? PeppolParticipantId = null,
    string? EndpointSchemeId = null,
    string? TerritoryCode = null,
    string? PriceListCode = null,
    string? SalesmanCode = null,
    string? ReceivableAccountCode = null,
    string? PayableAccountCode = null,
    string? TaxTreatment = null,
    bool RcmApplicable = false,
    string? TradeLicenseNo = null,
    string? TradeLicenseExpiry = null,
    string? EmiratesId = null,
    string? EmiratesIdExpiry = null,
    string? BankName = null,
    string? BankAccountNo = null,
    string? Iban = null,
    string? Swift = null,
    string? BankBranch = null,
    bool? IsInsurer = null,
    // Optimistic concurrency (null = no check) and the party's print-discount setting (null = keep).
    long? ExpectedRowVersion = null,
    string? PrintDiscount = null);
