using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain;

// ------------------------------------------------------------------ gl-context sub-shape (positional)
//
// The figures a ledger posting is built from: document totals, payment legs and
// resolved accounts. Money is decimal.
public sealed record GlContext(
    Guid?                                     PartyId,
    decimal                                    Taxable,
    decimal                                    VatTotal,
    decimal                                    Rounding,
    decimal                                    GrandTotal,
    IReadOnlyList<PaymentLeg>                 Payments,
    decimal                                    CogsValue,
    decimal                                    PiStockNet,
    decimal                                    PiServiceNet,
    Guid?                                     AgainstDocId       = null,
    IReadOnlyList<(Guid, decimal)>?           Allocations        = null,
    IReadOnlyDictionary<Guid, AccountRef>?    ModeAccounts       = null,
    decimal                                    FxSettlementDelta  = 0m,
    decimal                                    Discount           = 0m,
    AccountRef?                               FixedAssetAccount  = null,
    IReadOnlyList<AdvanceApplicationLeg>?     AdvanceApplications = null,
    decimal                                    ReturnTolerance    = 0m,
    decimal                                    PriceVariance      = 0m,
    decimal                                    RcmSelfAssessed    = 0m,
    decimal                                    DiscountVat        = 0m,
    IReadOnlyList<ChargeLeg>?                 ChargeLegs         = null,
    decimal                                    VatNonRecoverable  = 0m,
    decimal                                    RcmNonRecoverable  = 0m,
    decimal                                    LandedCogs         = 0m,
    IReadOnlyList<GrniLeg>?                   Grni               = null,
    decimal                                    GrnPriceDiffToStock = 0m,
    decimal                                    FxRoundingThreshold = 0.01m,
    bool                                        StageCreditNote    = false);
