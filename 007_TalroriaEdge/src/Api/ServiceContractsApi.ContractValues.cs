/*
 * Declares the nested, immutable input records for the partial service-contracts API:
 * contract-level terms, per-service line settings, and a snapshot of a stored line. They are
 * positional records, so they compare by value. Anchor defaults to "START" when a caller omits it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    // ---- input records (nested) -------------------------------------------
    private sealed partial record ContractValues(
        Guid PartyId, string Title, DateOnly Start, DateOnly End, string TermKind,
        string Frequency, string Timing, int? BillingDay, string Basis, bool Prorate,
        string InvoiceMode, bool AutoRenew, int NoticeDays, decimal Uplift,
        string Anchor = "START");

    /// <summary>
    /// Id and SiteId may be null, and BillBasis defaults to null when omitted. Custom dates and the
    /// checklist are carried as raw JSON strings, not parsed values.
    /// </summary>
    private sealed record ServiceValues(
        Guid? Id, Guid? SiteId, Guid ItemId, string? Description, string FreqKind,
        int IntervalN, string? Weekdays, int? MonthDay, string? CustomDatesJson,
        TimeOnly? VisitTime, int Duration, Guid? TeamId, decimal MonthlyFee,
        decimal VisitRate, string ChecklistJson, bool IsActive, string? BillBasis = null);

    private sealed partial record ExistingLine(Guid Id, DateOnly? EffectiveFrom, DateOnly? EffectiveTo,
        decimal MonthlyFee, decimal VisitRate, string BillBasis, Guid ItemId, Guid? SiteId,
        int LineNo, string Description);
}
