/*
 * Defines a positional record whose init-only properties carry one party's identifiers and
 * claims-contact settings together as a single value.
 */
namespace Talroria.Contracts;

/// <summary>
/// As a record it compares by value; expiry dates stay unparsed strings, and only PartyId and
/// ClaimsContactWhatsapp cannot be null.
/// </summary>
public record GaragePartyIdsDto(
    Guid PartyId,
    string? CtTrn, string? LicenceAuthority, string? DrivingLicenceNo, string? DrivingLicenceExpiry,
    string? Nationality, string? PassportNo, string? PassportExpiry,
    string? SignatoryName, string? SignatoryEid, string? SignatoryEidExpiry, string? BankAccountName,
    string? ShortName, string? ClaimsContactName, string? ClaimsContactPhone, string? ClaimsContactEmail,
    bool ClaimsContactWhatsapp, string? ClaimEmail, string? ClaimPortalUrl, int? PayDays, string? Notes);
