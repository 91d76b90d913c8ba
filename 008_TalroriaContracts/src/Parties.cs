/*
 * Positional records carry these shapes between layers; being records, they compare by value and
 * expose init-only properties, so an instance keeps its values after construction.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only ClaimsContactWhatsapp is non-nullable, so every other field may be left null, and expiry
/// dates arrive as unparsed strings rather than date types.
/// </summary>
public record SaveGaragePartyIdsRequest(
    string? CtTrn, string? LicenceAuthority,
    string? DrivingLicenceNo, string? DrivingLicenceExpiry,
    string? Nationality,
    string? PassportNo, string? PassportExpiry,
    string? SignatoryName, string? SignatoryEid, string? SignatoryEidExpiry,
    string? BankAccountName,
    string? ShortName,
    string? ClaimsContactName, string? ClaimsContactPhone,
    string? ClaimsContactEmail, bool ClaimsContactWhatsapp,
    string? ClaimEmail, string? ClaimPortalUrl,
    int? PayDays, string? Notes);

public record GaragePartyIdSettingsDto(bool StrictIds);

/// <summary>One expiring party ID for the Parties "Expiring IDs" dashboard box.</summary>
public record GaragePartyDocExpiryDto(
    Guid PartyId, string? Code, string Name, string Role,
    string DocKind, string? Number, string ExpiryDate, int DaysLeft,
    string? Mobile, bool Whatsapp, string? ContactName);
