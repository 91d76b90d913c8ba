/*
 * Holds the data for one vehicle gate pass as a single immutable record, gathering the release,
 * job, customer, vehicle, override, invoice and company details in one place.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// The first 27 parameters are required and the last nine default to null, so a caller may
    /// leave them out. Record equality compares the List members by reference, not by their
    /// contents.
    /// </summary>
    public record GatePassDto(
        Guid ReleaseId,
        string GatePassNo,
        string ReleasedAt,
        string JobNo,
        string JobDate,
        string CustomerName,
        string CustomerPhone,
        string PlateText,
        string Make,
        string Model,
        string Colour,
        string Vin,
        decimal? OdometerIn,
        decimal? OdometerOut,
        string FuelLevelIn,
        string FuelLevelOut,
        string ReleasedToName,
        string ReleasedToPhone,
        string ReleasedByName,
        string AdvisorName,
        bool IsOverride,
        string OverrideReasonCode,
        string OverrideReason,
        string OverrideByName,
        List<string> Checklist,
        string Note,
        List<string> InvoiceNos,
        int? ModelYear = null,
        string ReceivedAt = null,
        List<GatePassWorkDto> Work = null,
        string CompanyName = null,
        string CompanyNameAr = null,
        string CompanyAddress = null,
        string CompanyPhone = null,
        string CompanyTrn = null,
        string CustomerNameAr = null);
}
