using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// One UAE corporate-tax rate banding (Cabinet Decision 81 of
/// 2023). A row per banding, carrying its
/// effective dates so every result can be stamped with the rule version it was
/// computed under.
/// </summary>
public sealed record CorporateTaxRuleDto(
    /// <summary>
    /// Taxable-income band taxed at 0% — the first AED 375,000 (CD
    /// 81/2023(1)(a)). Taxable income above this is taxed at the standard rate.
    /// </summary>
    decimal ZeroRateBand,
    /// <summary>
    /// Headline rate on taxable income above the zero-rate band, and the rate
    /// the Small Business Relief outcome is measured against — 9%.
    /// </summary>
    decimal StandardRate,
    /// <summary>
    /// Revenue ceiling for the optional Small Business Relief election — AED
    /// 3,000,000 of revenue in the year AND in EVERY earlier tax period
    /// (CD 81/2023 ART 21). AgentZero receives total revenue, not a separate
    /// prior-years figure; once a business outgrows this threshold it is out of
    /// relief for good.
    /// </summary>
    decimal SmallBusinessReliefRevenueCap,
    /// <summary>
    /// Last period the Small Business Relief election can be made in — for tax
    /// periods starting in financial years beginning on or before 1 January
    /// 2026 (CD 81/2023 ART 21(1)(b)) this is 31 December 2026. Computed
    /// against the rule version whose EffectiveFrom/EffectiveTo window the
    /// period falls in — not assumed from the rule DATA alone.
    /// </summary>
    string SmallBusinessReliefLastPeriodEnd,
    /// <summary>
    /// Inclusive start of the window this rule version applies to. Always
    /// present, even for the default, so a result's rule can be
    /// traced to the date range it was computed under.
    /// </summary>
    string EffectiveFrom,
    /// <summary>
    /// Window end for the rule VERSION in force under this tax-return period's
    /// start date — null means the current, still-effective rule. Disambiguates
    /// which version is in force after a legislative change so the number is
    /// reproducible later.
    /// </summary>
    string? EffectiveTo,
    /// <summary>
    /// Legal citation for the rule version. Must be traceable to the
    /// UAE Federal Decree-Law 47/2022 on the taxation of corporations and
    /// businesses and Cabinet Decision 81 of 2023,
    /// as in force at the time the result is computed.
    /// </summary>
    string Source);

/// <summary>
/// A UAE corporate-tax computation a caller can verify by hand. The caller
/// supplies the FINANCIAL-STATEMENT PROFIT (P&amp;L bottom line) and the
/// add-backs/deductions; the engine adjusts the profit INTO CHARGEABLE INCOME
/// — it does not compute the tax on a blank P&amp;L line. The reconciliation
/// from profit to chargeable income is recorded via the explicit Adjustments
/// list so nothing is silently dropped.
/// </summary>
public sealed record CorporateTaxResultDto(
    /// <summary>Null when the result was computed but not yet saved.</summary>
    System.Guid? Id,
    string PeriodFrom,
    string PeriodTo,
    /// <summary>Total revenue for the period — the basis of the elective Small Business Relief test.</summary>
    decimal Revenue,
    /// <summary>
    /// Accounting profit from the financial statements — the starting point the
    /// caller supplies. This is a P&amp;L bottom line, NOT tax payable.
    /// </summary>
    decimal AccountingProfit,
    decimal AddBacks,
    decimal Deductions,
    /// <summary>
    /// Accounting profit adjusted to chargeable income, BEFORE any Small
    /// Business Relief — the pre-relief figure.
    /// </summary>
    decimal TaxableBeforeRelief,
    bool ReliefElected,
    bool ReliefEligible,
    /// <summary>"applied" | "ineligible" | "not-elected".</summary>
    string ReliefOutcome,
    string ReliefNote,
    /// <summary>Chargeable income the election zeroed out (TaxableBeforeRelief) when ReliefOutcome = "applied"; 0 otherwise.</summary>
    decimal ReliefApplied,
    /// <summary>
    /// True when the entity is recognised as a Qualifying Free Zone Person under
    /// CD 81/2023 ART 18 and chargeable income was treated as 0.
    /// </summary>
    bool FreeZone,
    /// <summary>
    /// Chargeable income after adjustments, before/after the relief. This is
    /// the adjusted profit, never a tax amount — tax is TaxPayable, a SEPARATE
    /// figure (TaxableIncome does not equal TaxPayable; do not conflate them).
    /// </summary>
    decimal TaxableIncome,
    /// <summary>The portion of TaxableIncome sitting in the 0% zero-rate band.</summary>
    decimal ZeroRateBand,
    /// <summary>The portion of TaxableIncome above the zero-rate band, charged at the standard rate.</summary>
    decimal TaxableAtRate,
    decimal StandardRate,
    /// <summary>The tax amount itself — NOT chargeable income; a separate, smaller figure for ordinary UAE profits.</summary>
    decimal TaxPayable,
    /// <summary>ISO alpha from company settings.</summary>
    string Currency,
    CorporateTaxRuleDto Rule,
    IReadOnlyList<CorporateTaxAdjustmentDto> Adjustments,
    string? ComputedAt = null,
    string? Note = null);
