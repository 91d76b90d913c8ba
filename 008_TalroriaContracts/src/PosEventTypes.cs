using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// POS business-event types.
/// String constants rather than an enum; values are carried verbatim.
/// </summary>
public static class PosEventTypes
{
    // Recordable business events.
    public const string PriceOverride = "PRICE_OVERRIDE";
    /// <summary>
    /// Each recordable type is a member of Recordable below, so any new one added here also has to
    /// be added to that list.
    /// </summary>
    public const string LineVoid = "LINE_VOID";
    public const string ManualDiscount = "MANUAL_DISCOUNT";
    public const string ReceiptReprint = "RECEIPT_REPRINT";

    // Manager approval — not part of the recordable set.
    public const string Approval = "APPROVAL";

    /// <summary>
    /// Approval is deliberately left out, so a membership check against this list rejects it.
    /// </summary>
    public static readonly IReadOnlyList<string> Recordable =
    [
        PriceOverride,
        LineVoid,
        ManualDiscount,
        ReceiptReprint,
    ];
}
