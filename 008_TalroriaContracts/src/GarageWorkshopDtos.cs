using System;

namespace Talroria.Contracts;

/// <summary>One customer row on the garage Customers list (Party + optional FleetProfile).</summary>
public record GarageCustomerRowDto(
    Guid PartyId,                 // Party.PartyId — used for Customers/{partyId} drill-down
    string Code,                  // Party.Code
    string Name,                  // display name (Arabic fallback to English)
    string? NameAr,
    string? Mobile,               // first Mobile/* contact
    string? Phone,                // first Phone/* contact
    string? Email,                // first Email/* contact
    string? Trn,                  // PartyTaxReg.TaxRegistrationNumber — UAE VAT/TRN on the invoice
    string? LegalName,            // PartyTaxReg.LegalName
    string PayType,               // FleetProfile.Type, else Party.Type; "Cash" default
    int? CreditDays,              // FleetProfile.CreditDays nullable
    decimal? CreditLimit,         // FleetProfile.CreditLimit nullable
    string CustomerType,          // "Walk-in" | "Regular" | "Fleet"
    int CarCount,                 // total garage_car for this customer (all statuses)
    string? LastVisitDate,        // yyyy-MM-dd, max garage_work_order.CheckInDate (NULL if none)
    decimal? Balance,             // fleet customers only: AR billed - AR paid; null otherwise (do NOT mask)
    bool IsActive);               // Party.IsActive

/// <summary>One page of the garage Customers list + the caller's amount-visibility and scope.</summary>
public record GarageCustomerListDto(PagedResult<GarageCustomerRowDto> Page, bool AmountsHidden, string Currency,
                                    int FleetCustomers = 0, int FleetCars = 0);

/// <summary>PUT garage-customers/{partyId}/type — change a customer's pay/pricing type.</summary>
public record SetGarageCustomerTypeRequest(string Type, decimal? FleetDiscountPct = null);
