namespace Talroria.Contracts;

/// <summary>
/// Request to create a party (customer, supplier or both). Written from its caller
/// (PartiesApi.CreateAsync; declared nowhere): the UpdatePartyRequest fields plus Code, Kind and the
/// duplicate-name confirmation.
/// </summary>
public record CreatePartyRequest(
    string? Code,
    string Name,
    string? Kind,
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
    bool ConfirmDuplicate = false);
