/*
 * Carries one customer list row; contact, credit, visit and balance fields may be null, and
 * NextDocExpiry defaults to null.
 */
namespace Talroria.Contracts;

public record GarageCustomerRowDto(Guid PartyId, string? Code, string Name,
    string? NameAr, string? Mobile, string? Phone, string? Email, string? Trn,
    string? LegalName, string PayType, int? CreditDays, decimal? CreditLimit,
    string CustomerType, int CarCount, string? LastVisitDate, decimal? Balance,
    bool IsActive, string? NextDocExpiry = null);
