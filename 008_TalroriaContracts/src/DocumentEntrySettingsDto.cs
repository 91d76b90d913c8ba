/*
 * Holds the administrator settings for the new-entry screen as an immutable record, and the
 * parameter defaults give the values a fresh record starts with. Normalized builds a clamped copy
 * through `with` and leaves the original unchanged. In that copy, free-text modes are matched
 * against fixed allow-lists through OneOf, and unknown modes, page sizes or doc-type lists fall
 * back to defaults. Missing line arrangements take DocumentEntryLineColumnsDto.Defaults, and each
 * form passes through its own Normalized. Forms with an empty key are then dropped, and forms are
 * grouped by key ignoring case. Each group keeps the position of its first form but the content of
 * its last, so "A" then "a" yields the second form in the first one's place.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

/// <summary>
/// Admin-editable new-entry screen configuration (key <see cref="SettingKey"/> in
/// <c>SchemaSetting</c>). <see cref="Normalized"/> clamps the values to their allow-lists.
/// </summary>
/// <param name="ShowItemHistory">Customer/Item dropdown per-row hover previews (last sales/purchases).</param>
/// <param name="ShowPartyItemHistory">“&lt;customer&gt; ⇄ &lt;item&gt;” recent-transactions panel in the new-entry header.</param>
/// <param name="SalesColumns">Sales (SO/DN voucher modes) line arrangement. Null = default arrangement.</param>
/// <param name="PurchaseColumns">Purchase (PO/GRN voucher modes) line arrangement. Null = default arrangement.</param>
/// <param name="LineHistoryDocTypes">Doc-type volume codes whose per-line last/min/max chips show. Null = all 10.</param>
/// <param name="AfterPostAction">PRINT | PREVIEW | NONE — what to do with the report right after post.</param>
/// <param name="DefaultSalesman">CURRENT_USER | FIXED | NONE.</param>
/// <param name="DefaultSalesmanCode">Salesman master Code used when DefaultSalesman = FIXED.</param>
/// <param name="WarnBelowCost">OFF | WARN | BLOCK when a line is priced under its item cost.</param>
/// <param name="VoucherDefaultPaymentMode">CASH | BANK | PDC.</param>
/// <param name="ListDefaultRange">THIS_MONTH | LAST_30 | ALL.</param>
/// <param name="RequireItemLongDescription">Item Long Description is mandatory on new-entry lines.</param>
public record DocumentEntrySettingsDto(
    // ---- Feature toggles ---------------------------------------------------
    bool EnableCostCenter = true,
    bool EnableJobCenter = false,
    bool EnableProjectCenter = false,
    bool EnableDirectLineTotal = false,

    // ---- Line stats ("Person from the street") -----------------------------
    bool ShowLineItemStats = false,
    bool ShowLastPurchaseRate = false,
    bool ShowAverageRate = false,
    bool ShowAvailableQty = false,
    bool ShowDescriptionColumn = false,

    // ---- History -----------------------------------------------------------
    bool ShowItemHistory = false,
    bool ShowPartyItemHistory = false,

    // ---- Line layout -------------------------------------------------------
    DocumentEntryLineColumnsDto? SalesColumns = null,
    DocumentEntryLineColumnsDto? PurchaseColumns = null,

    // ---- Custom forms (Duplicate & edit) ------------------------------------
    List<DocumentEntryFormSettingsDto>? Forms = null,

    // ---- Line-history (same Item + same doc-type picker) ---------------------
    List<string>? LineHistoryDocTypes = null,

    // ---- Behaviour after save / on new -------------------------------------
    string AfterPostAction = "PRINT",
    bool AutoNewAfterPost = false,
    bool KeepCustomerOnNew = false,
    bool KeepHeaderOnNew = false,
    bool ScanRepeatMergesQty = true,

    // ---- Safety / policy ---------------------------------------------------
    string DefaultSalesman = "CURRENT_USER",
    string DefaultSalesmanCode = "",
    string WarnBelowCost = "WARN",
    bool WarnDuplicateLpo = true,
    bool EnterMovesToNextField = false,

    // ---- Voucher-mode defaults ---------------------------------------------
    string VoucherDefaultPaymentMode = "CASH",

    // ---- "Same list" report defaults ---------------------------------------
    string ListDefaultRange = "ALL",
    int ListDefaultPageSize = 100,
    bool ListRememberFilter = true,

    // ---- Form-level line dimensions (admin-configurable; optional per line) ----
    List<DimensionRuleDto>? DimensionRules = null,
    bool RequireItemLongDescription = false)
{
    public const string SettingKey = "document.entry";
    public const int MaxForms = 250;
    public const int MaxFieldsPerForm = 120;

    /// <summary>
    /// Differs from a parameterless constructor only in that both line arrangements and the form
    /// list are filled in rather than null, so code reading Defaults never has to handle those
    /// three as missing.
    /// </summary>
    public static DocumentEntrySettingsDto Defaults { get; } = new(
        SalesColumns: DocumentEntryLineColumnsDto.Defaults,
        PurchaseColumns: DocumentEntryLineColumnsDto.Defaults,
        Forms: new List<DocumentEntryFormSettingsDto>());

    /// <summary>
    /// Allow-lists consumed by OneOf; the fallback for each is passed separately in Normalized
    /// rather than taken from the first entry, so an unknown below-cost policy becomes WARN, not
    /// OFF, and an unknown list range becomes ALL, not THIS_MONTH.
    /// </summary>
    private static readonly string[] AfterPostActions = { "PRINT", "PREVIEW", "NONE" };
    private static readonly string[] DefaultSalesmanModes = { "CURRENT_USER", "FIXED", "NONE" };
    private static readonly string[] BelowCostPolicies = { "OFF", "WARN", "BLOCK" };
    private static readonly string[] VoucherPaymentModes = { "CASH", "BANK", "PDC" };
    private static readonly string[] ListDateRanges = { "THIS_MONTH", "LAST_30", "ALL" };
    /// <summary>
    /// Only these exact sizes survive Normalized; any other value, such as 75, 0 or a negative
    /// number, becomes 100.
    /// </summary>
    private static readonly int[] ListPageSizes = { 25, 50, 100, 200, 500 };
    /// <summary>
    /// The ten codes accepted for line history; the set compares ordinally and so is
    /// case-sensitive, which is why CleanDocTypes upper-cases each entry before the lookup.
    /// </summary>
    private static readonly HashSet<string> HistoryDocTypes = new(new[]
        {"SQ","SO","DN","PFI","SI","SR","PO","GRN","PI","PR"}, System.StringComparer.Ordinal);

    /// <summary>
    /// Trims the input and compares it ignoring case, but returns the allow-list's own spelling, so
    /// " preview " becomes "PREVIEW"; null, blank or unmatched input returns dflt.
    /// </summary>
    private static string OneOf(string? value, string[] allowed, string dflt) =>
        allowed.FirstOrDefault(a => string.Equals(a, (value ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)) ?? dflt;

    private static List<string>? CleanDocTypes(List<string>? types)
    {
        // A null list is kept as null, which the settings treat as showing all ten doc types.
        if (types == null) return null;
        // Null entries become empty strings and drop out with other unknown codes, and Distinct
        // keeps first-seen order; for example ["so", " GRN", "SO", "XX", null] becomes ["SO",
        // "GRN"].
        var clean = types.Select(t => (t ?? "").Trim().ToUpperInvariant())
            .Where(HistoryDocTypes.Contains).Distinct().ToList();
        return clean.Count > 0 ? clean : null;  // empty selection degrades to "all" (never 0 chips)
    }

    /// <summary>Clamped copy safe to store/serve: allow-listed enums, missing line arrangements
    /// filled with defaults, form presets normalised/deduped.</summary>
    public DocumentEntrySettingsDto Normalized() => this with
    {
        SalesColumns = SalesColumns ?? DocumentEntryLineColumnsDto.Defaults,
        PurchaseColumns = PurchaseColumns ?? DocumentEntryLineColumnsDto.Defaults,
        Forms = (Forms ?? new List<DocumentEntryFormSettingsDto>()).Select(f => f.Normalized())
            .Where(f => f.FormKey.Length > 0)
            .GroupBy(f => f.FormKey, System.StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last()).ToList(),  // last wins
        LineHistoryDocTypes = CleanDocTypes(LineHistoryDocTypes),
        AfterPostAction = OneOf(AfterPostAction, AfterPostActions, "PRINT"),
        DefaultSalesman = OneOf(DefaultSalesman, DefaultSalesmanModes, "CURRENT_USER"),
        DefaultSalesmanCode = (DefaultSalesmanCode ?? "").Trim(),
        WarnBelowCost = OneOf(WarnBelowCost, BelowCostPolicies, "WARN"),
        VoucherDefaultPaymentMode = OneOf(VoucherDefaultPaymentMode, VoucherPaymentModes, "CASH"),
        ListDefaultRange = OneOf(ListDefaultRange, ListDateRanges, "ALL"),
        ListDefaultPageSize = System.Array.IndexOf(ListPageSizes, ListDefaultPageSize) >= 0 ? ListDefaultPageSize : 100,
        DimensionRules = DimensionRuleDto.Clean(DimensionRules),
    };
}
