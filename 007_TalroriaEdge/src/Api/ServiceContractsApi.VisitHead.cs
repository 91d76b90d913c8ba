/*
 * Groups status, origin, scheduling and contract-date values into a private nested record whose
 * properties are all init-only, so `with` expressions can change them after construction.
 */
namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    private sealed partial record VisitHead
    {
        /// <summary>
        /// Each initializer reads the same-named positional parameter of the record, so the
        /// constructor argument becomes the starting value; this and every following property work
        /// the same way.
        /// </summary>
        public string Status { get; init; } = Status;
        public string Origin { get; init; } = Origin;
        public DateOnly Date { get; init; } = Date;
        public TimeOnly? Time { get; init; } = Time;
        public int Duration { get; init; } = Duration;
        public Guid? TeamId { get; init; } = TeamId;
        public string ContractStatus { get; init; } = ContractStatus;
        public DateOnly ContractStart { get; init; } = ContractStart;
        public DateOnly ContractEnd { get; init; } = ContractEnd;
    }
}
