/*
 * Private record shapes carry a contract, its services and computed bill lines through the
 * service-contract billing code; the contract record also works out its own billing periods and
 * eligibility.
 */
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>
    /// The branch fields are optional and default to null, with BranchActive defaulting to true
    /// when no branch is given.
    /// </summary>
    private sealed record BillContract(Guid Id, string No, Guid PartyId, string PartyCode, string Status, DateOnly Start, DateOnly End,
        string Frequency, string Timing, int? Day, string Basis, bool Prorate, string Mode, string PaymentTermCode,
        Guid? SalesmanId, string SalesmanCode, string JobCenterCode, bool Activated, string Anchor, int Decimals,
        string? BranchCode = null, Guid? BranchId = null, string? BranchName = null, bool BranchActive = true)
    {
        /// <summary>
        /// Recomputes periods through ServiceContractSchedule on each call, from the contract's
        /// Start, End, Frequency and Anchor.
        /// </summary>
        public List<ServiceContractSchedule.BillPeriod> Periods() => ServiceContractSchedule.Periods(Start, End, Frequency, Anchor);
        /// <summary>
        /// Requires activation plus one of three statuses, so an activated contract with any other
        /// status, or an unactivated ACTIVE one, is not billable.
        /// </summary>
        public bool Billable => Activated && Status is "ACTIVE" or "EXPIRED" or "CANCELLED";
    }

    /// <summary>
    /// Links a line to its source service by ServiceId and to the visits it covers through
    /// VisitIds.
    /// </summary>
    private sealed record BillLine(Guid ServiceId, string ItemCode, string Description, decimal Qty, decimal Rate, Guid[] VisitIds);

    private sealed partial record BillService(Guid Id, string ItemCode, string Description, string SiteName, decimal MonthlyFee, decimal VisitRate,
        string Basis, DateOnly? From, DateOnly? To);
}
