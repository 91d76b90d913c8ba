/*
 * Holds per-step settings for a document flow in a sealed record whose properties are all nullable
 * and init-only. An instance cannot change once built, and two instances compare equal when every
 * setting matches. String options are free text that is not checked here.
 */
namespace Talroria.Contracts
{
    /// <summary>
    /// One intra-module step. A field left unset means "use the flow default".
    /// Null fields are therefore meaningful.
    /// </summary>
    public sealed record DocFlowStepDto
    {
        public string? Mode { get; init; }
        public bool? MultiSource { get; init; }
        public bool? MixedSourceTypes { get; init; }
        public bool? SameBranch { get; init; }
        public bool? SameWarehouse { get; init; }
        public bool? SameTerms { get; init; }
        public bool? SamePriceList { get; init; }
        public bool? SameSalesman { get; init; }
        public bool? SameLocation { get; init; }
        /// <summary>
        /// The int and decimal limits from here down are stored exactly as given, with no bound or
        /// sign check on init.
        /// </summary>
        public int? MaxDateSpreadDays { get; init; }
        public int? MaxDocuments { get; init; }
        public string? Partial { get; init; }
        public int? MaxSplitsPerLine { get; init; }
        public decimal? QtyTolerancePct { get; init; }
        public string? QtyBeyondAction { get; init; }
        public decimal? QtyHardCapPct { get; init; }
        public string? PriceOnPull { get; init; }
        public string? PriceEdit { get; init; }
        public decimal? PriceVariancePct { get; init; }
        public string? PriceVarianceDirection { get; init; }
        public string? PriceBeyondAction { get; init; }
        public string? DiscountEdit { get; init; }
        public decimal? DiscountVariancePct { get; init; }
        public string? DiscountBeyondAction { get; init; }
        public bool? CarryLpo { get; init; }
        public bool? CarryLocation { get; init; }
        public bool? CarryNotes { get; init; }
        public bool? CarryTerms { get; init; }
        public bool? CarrySalesman { get; init; }
        public bool? CarryDimensions { get; init; }
        public bool? CarryManualRef { get; init; }
        public bool? CarryDocDiscount { get; init; }
        /// <summary>
        /// Unlike the other Carry settings, CarrySerial is a string rather than a bool, so it can
        /// hold more than an on/off choice.
        /// </summary>
        public string? CarrySerial { get; init; }
        public bool? CarryBatchExpiry { get; init; }
        public string? Uom { get; init; }
        public bool? ReturnSerialMustMatch { get; init; }
        public int? WindowDays { get; init; }
        public string? WindowFrom { get; init; }
        public string? WindowBeyondAction { get; init; }
        public bool? ReasonRequiredWhenLinked { get; init; }
        public string? SkipAction { get; init; }
        /// <summary>
        /// Null here stays distinct from false, and a with-expression can set it while copying
        /// every other setting unchanged.
        /// </summary>
        public bool? EveryLineSourced { get; init; }
    }
}
