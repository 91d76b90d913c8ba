using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>The division-row totals over the declared-lines set: the customer subtotals (Quoted/Approved/Declined/
/// Pending) and the direct subtotals (Unissued/Withdrawn/Direct). Billable is Approved plus Direct.</summary>
public sealed record ServiceApprovalTotals(
    decimal Quoted, decimal Approved, decimal Declined, decimal Pending,
    decimal Unissued, decimal Withdrawn, decimal Direct)
{
    /// <summary>
    /// Billable adds Approved and Direct only; Declined, Pending, Unissued and Withdrawn add
    /// nothing to it.
    /// </summary>
    public decimal Billable => Approved + Direct;
}
