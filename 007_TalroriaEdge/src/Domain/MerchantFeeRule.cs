namespace Talroria.Edge.Domain;

/// <summary>One row of a versioned fee tariff, effective from a given date.
/// (Scheme, CardType, Origin) identify the cards the row applies to. RatePct is a percentage;
/// Fixed and Min are absolute amounts; Cap is an optional upper limit.</summary>
public sealed record MerchantFeeRule(
    DateOnly From,
    string Scheme, string CardType, string Origin,
    decimal RatePct, decimal Fixed, decimal Min, decimal? Cap);

/// <summary>Merchant fee profile of one settlement provider (acquirer).
/// ModeCodes = the payment mode codes the profile covers; a provider can have several.
/// LagDays/Clearing = settlement timing.</summary>
public sealed record MerchantFeeProfile(
    string Id,
    IReadOnlyList<string> ModeCodes,
    string AcquirerPartyCode,
    string BankAccountCode,
    int LagDays,
    string Clearing,
    string Bearer,
    IReadOnlyList<MerchantFeeRule> Rules,
    decimal ChargebackFee,
    decimal ReservePct);

/// <summary>Ledger accounts used for booking merchant fees.</summary>
public sealed record MerchantFeeAccounts(
    string FeeExpense,
    string FeeVatInput,
    string ChargebackReceivable,
    string SettlementDifference,
    string MerchantReserve,
    string AccruedFees,
    string UnidentifiedReceipts,
    string ChargebackExpense = "6910",
    string FxGainLoss = "4910");

/// <summary>Reconciliation tolerances for matching bank rows.</summary>
public sealed record MerchantFeeTolerance(
    decimal FeeAbs,
    decimal FeePct,
    decimal GrossAbs,
    int DateWindowDays,
    decimal VatAbs);
