#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8625

using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>
    /// Dates travel as strings, Services is the only member not marked nullable, and the last four
    /// parameters default to null so they may be omitted.
    /// </summary>
    public sealed record ScContractRequest(
        Guid? PartyId,
        string? Title,
        Guid? QuotationDocId,
        Guid? OrderDocId,
        Guid? SalesmanId,
        Guid? TeamId,
        string? TermKind,
        string? StartDate,
        string? EndDate,
        string? BillingFrequency,
        string? BillingTiming,
        int? BillingDay,
        string? BillingBasis,
        bool? Prorate,
        string? InvoiceMode,
        Guid? PaymentTermId,
        bool? AutoRenew,
        int? RenewalNoticeDays,
        decimal? RenewalUpliftPct,
        string? Notes,
        List<ScServiceRequest> Services,
        string? PeriodAnchor = null,
        string? EffectiveDate = null,
        Guid? BranchId = null,
        string? BranchCode = null);

    public sealed record ScReasonRequest(string? ReasonCode, string? Note, string? EffectiveDate = null);

    /// <summary>
    /// Both values are optional.
    /// </summary>
    public sealed record ScRenewRequest(decimal? UpliftPct, string? StartDate);
}
