namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    private sealed partial record VisitHead
    {
        /// <summary>
        /// Status and ContractStatus are plain strings; nothing in this record restricts them to
        /// known values.
        /// </summary>
        public string Status { get; init; }
        public string Origin { get; init; }
        public DateOnly Date { get; init; }
        /// <summary>
        /// Null when the visit has a date but no set time of day.
        /// </summary>
        public TimeOnly? Time { get; init; }
        public int Duration { get; init; }
        public Guid? TeamId { get; init; }
        public string ContractStatus { get; init; }
        public DateOnly ContractStart { get; init; }
        public DateOnly ContractEnd { get; init; }
    }
}
