/*
 * Declares immutable record types for label cipher settings and for adjustment journal requests
 * and results; they hold data only, with no behavior beyond a masked ToString.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

public record LabelCipherDto(
    bool Configured,
    string Method,
    string SourceRate,
    int Decimals,
    string Wrapper,
    string ExtraPayload,
    string EffectiveFrom,
    bool CanSeeCost,
    string Keyword);

public record LabelCipherSaveRequest(
    string Method,
    string Keyword,
    string SourceRate = "MAVG",
    int Decimals = 2,
    string Wrapper = null,
    string ExtraPayload = null)
{
    /// <summary>
    /// Replaces the generated record ToString so that Keyword prints as *** and Wrapper and
    /// ExtraPayload are left out, while value equality still compares every property.
    /// </summary>
    public override string ToString() =>
        $"LabelCipherSaveRequest {{ Method = {Method}, Keyword = ***, SourceRate = {SourceRate}, Decimals = {Decimals} }}";
}

public record AdjustmentAllocation(
    System.Guid DocId,
    decimal Amount,
    string Account = null);

public record AdjustmentJvRequest(
    string PartyCode,
    string Kind,
    List<AdjustmentAllocation> Debits,
    List<AdjustmentAllocation> Credits,
    string DifferenceAccountCode = null,
    decimal WriteOffTolerance = 5m,
    string Date = null,
    string Notes = null,
    string? BranchCode = null);

public record AdjustmentJvResult(
    System.Guid DocId,
    string DocNo,
    decimal TotalDebit,
    decimal TotalCredit);
