namespace Talroria.Contracts;

/// <summary>
/// Org-wide flow rules sub-block of <see cref="DocFlowOverrideDto"/>. Same
/// <c>{{settings.docFlow.global.*}}</c> namespace the doc_flow_global seed publishes;
/// a consumer overriding one of these MUST set
/// <c>doc_flow_global_override.is_admin_override = true</c>.
/// </summary>
public sealed record DocFlowGlobalDto
{
    /// <summary><c>deferred|immediate</c> — when stock is reserved.</summary>
    public string? DraftReservation { get; init; }

    /// <summary>Allow pulling from another branch's stock.</summary>
    public bool? CrossBranchPull { get; init; }

    /// <summary>Credit-check before SalesOrder creation.</summary>
    public bool? CreditAtOrder { get; init; }

    /// <summary>Credit-check before Delivery.</summary>
    public bool? CreditAtDelivery { get; init; }

    /// <summary>Credit-check before Invoice.</summary>
    public bool? CreditAtInvoice { get; init; }

    /// <summary>Skip the credit cascade when the source row carries credit_status.checked_by.</summary>
    public bool? CreditSkipWhenSourceChecked { get; init; }

    /// <summary>Include <c>transactions.is_pdc=true</c> non-bounced cheques in exposure.</summary>
    public bool? CreditPdcInExposure { get; init; }

    /// <summary>What to do when a bounce is detected: <c>keep|negative_balance|reverse</c>.</summary>
    public string? CreditBouncedPdc { get; init; }

    /// <summary><c>delivery|invoice</c> — when sales-side stock movements fire.</summary>
    public string? StockSalesMovesOn { get; init; }

    /// <summary><c>receipt|invoice</c> — when purchase-side stock movements fire.</summary>
    public string? StockPurchaseMovesOn { get; init; }
}
