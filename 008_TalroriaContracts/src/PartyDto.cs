/*
 * Carries one party record as a flat shape whose values are fixed at creation through init-only
 * properties. The contact list is the exception: it stays settable so it can be filled in after
 * the object is built.
 */
namespace Talroria.Contracts;

public sealed class PartyDto
{
    public Guid    Id { get; init; }
    /// <summary>
    /// Required text fields default to an empty string rather than null, so Code, Name, Kind and
    /// Type can be read without a null check.
    /// </summary>
    public string  Code { get; init; } = "";
    public string  Name { get; init; } = "";
    public string  Kind { get; init; } = "";
    public string  Type { get; init; } = "";
    public string? NameAr { get; init; }
    public string? Trn { get; init; }
    public string? Tin { get; init; }
    public string? LegalName { get; init; }
    public string? PeppolParticipantId { get; init; }
    public string? EndpointSchemeId { get; init; }
    public string? Phone { get; init; }
    public string? Mobile { get; init; }
    public string? Email { get; init; }
    public string? AddressLine1 { get; init; }
    public string? City { get; init; }
    public string? Emirate { get; init; }
    public string? Country { get; init; }
    public string? PoBox { get; init; }
    public string? ContactPerson { get; init; }
    /// <summary>
    /// CreditLimit and CreditDays are value types, so a party built without them reads as zero
    /// rather than as missing.
    /// </summary>
    public decimal CreditLimit { get; init; }
    public int     CreditDays { get; init; }
    public string? PaymentTerms { get; init; }
    public string? TerritoryCode { get; init; }
    public string? TerritoryName { get; init; }
    public string? PriceListCode { get; init; }
    public string? SalesmanCode { get; init; }
    public string? SalesmanName { get; init; }
    public string? ReceivableAccountCode { get; init; }
    public string? PayableAccountCode { get; init; }
    /// <summary>
    /// TaxTreatment starts as "NA" when no value is given, unlike the other required strings, which
    /// start empty.
    /// </summary>
    public string  TaxTreatment { get; init; } = "NA";
    public bool    RcmApplicable { get; init; }
    public string? TradeLicenseNo { get; init; }
    /// <summary>
    /// Expiry values are held as strings, so no date parsing or format check happens here.
    /// </summary>
    public string? TradeLicenseExpiry { get; init; }
    public string? EmiratesId { get; init; }
    public string? EmiratesIdExpiry { get; init; }
    public string? BankName { get; init; }
    public string? BankAccountNo { get; init; }
    public string? Iban { get; init; }
    public string? Swift { get; init; }
    public string? BankBranch { get; init; }
    /// <summary>
    /// Both flags are false unless set, so a party built without IsActive reads as inactive.
    /// </summary>
    public bool    IsActive { get; init; }
    public bool    IsInsurer { get; init; }
    /// <summary>The party's contact people, attached after the party rows are read (main contact first).</summary>
    public List<PartyContactDto>? Contacts { get; set; }
}
