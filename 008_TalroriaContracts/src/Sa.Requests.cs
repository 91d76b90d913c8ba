/*
 * Declares one request record whose fields, each optional and null by default, describe a visit:
 * who, when, check-in and check-out positions, outcome and linked documents.
 */
using System;

namespace Talroria.Contracts
{
    /// <summary>
    /// Dates and timestamps are unparsed strings, so their format is checked wherever they are
    /// read; as a record, two requests with equal values compare equal.
    /// </summary>
    public record SaVisitRequest(
        Guid? ClientUuid = null, Guid? PlanLineId = null, Guid? SalesmanId = null,
        string? VisitDate = null, Guid? PartyId = null, Guid? ProspectId = null,
        string? ActivityType = null, string? PurposeCode = null, string? PersonsMet = null,
        string? CheckInAt = null, string? CheckOutAt = null,
        decimal? CheckInLat = null, decimal? CheckInLng = null, decimal? CheckInAccuracy = null,
        decimal? CheckOutLat = null, decimal? CheckOutLng = null,
        string? Discussion = null, string? Outcome = null, string? NextAction = null,
        string? NextActionDue = null, string? Status = null, bool? NextActionDone = null,
        Guid? EnquiryId = null, Guid? QuotationDocId = null,
        Guid? OrderDocId = null, Guid? CollectionDocId = null,
        string? Source = null, string? DeviceKey = null);
}
