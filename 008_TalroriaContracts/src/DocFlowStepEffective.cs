/*
 * Immutable positional record holding one document-flow step's settings: which sources may be
 * combined, how far quantity, price and discount may vary and the action beyond those limits,
 * which header fields carry over, and time-window rules.
 */
namespace Talroria.Contracts;

/// <summary>
/// Record equality compares every member by value; EveryLineSourced is the only parameter with a
/// default (false), so callers can omit it.
/// </summary>
public sealed record DocFlowStepEffective(
    string Step, string Mode, bool MultiSource, bool MixedSourceTypes,
    bool SameBranch, bool SameWarehouse, bool SameTerms, bool SamePriceList,
    bool SameSalesman, bool SameLocation, int? MaxDateSpreadDays, int? MaxDocuments,
    string Partial, int? MaxSplitsPerLine, decimal QtyTolerancePct, string QtyBeyondAction,
    decimal? QtyHardCapPct, string PriceOnPull, string PriceEdit, decimal? PriceVariancePct,
    string PriceVarianceDirection, string PriceBeyondAction, string DiscountEdit,
    decimal? DiscountVariancePct, string DiscountBeyondAction, bool CarryLpo, bool CarryLocation,
    bool CarryNotes, bool CarryTerms, bool CarrySalesman, bool CarryDimensions, bool CarryManualRef,
    bool CarryDocDiscount, string CarrySerial, bool CarryBatchExpiry, string Uom,
    bool ReturnSerialMustMatch, int? WindowDays, string WindowFrom, string WindowBeyondAction,
    bool ReasonRequiredWhenLinked, string SkipAction, bool EveryLineSourced = false);
