/*
 * Bundles a document's party, totals, payment legs and cost values with optional links,
 * allocations, account map and adjustments into one immutable record.
 */
namespace Talroria.Edge.Domain;

public sealed record GlContext(
    Guid? PartyId,
    decimal Taxable, decimal VatTotal, decimal Rounding, decimal GrandTotal,
    IReadOnlyList<PaymentLeg> Payments,
    decimal CogsValue, decimal PiStockNet, decimal PiServiceNet,
    Guid? AgainstDocId    = null,
    IReadOnlyList<(Guid SiId, decimal Amount)>? Allocations = null,
    IReadOnlyDictionary<Guid, AccountRef>? ModeAccounts = null,
    decimal FxSettlementDelta = 0m,
    decimal Discount          = 0m,
    AccountRef? FixedAssetAccount = null,
    IReadOnlyList<AdvanceApplicationLeg>? AdvanceApplications = null,
    decimal ReturnTolerance   = 0m);
