using System.Linq;

namespace Talroria.Contracts;

/// <summary>
/// The "document.entry" setting value: the behaviour of the invoice / document entry
/// screen - which features show, which optional columns the lines grids carry, and
/// what the screen does after a save. One branch-level value (like
/// document.identity / print.documents) - behaviour rarely differs per branch, so the
/// admin sets it once company-wide.
///
/// Everything defaults to what the screen looked like before it became configurable,
/// so a company with no saved value (or stale JSON) behaves exactly as before.
/// </summary>
public record DocumentEntrySettingsDto(
    /// <summary>Show the Cost Center column/segment on voucher lines.</summary>
    bool EnableCostCenter = true,
    /// <summary>Show the Job Center column/segment on voucher lines.</summary>
    bool EnableJobCenter = false,
    /// <summary>Show the Project Center column/segment on voucher lines.</summary>
    bool EnableProjectCenter = false,
    /// <summary>
    /// Sales lines: show the per-line extended amount (Discount amount /
    /// Net Amount / VAT Amount ladder) beside the grid.
    /// </summary>
    bool EnableDirectLineTotal = false,
    /// <summary>
    /// Item Entry panel: show the sales/purchase/last/book/retail/total-qty section.
    /// </summary>
    bool ShowLineItemStats = false,
    /// <summary>
    /// Item Entry panel (purchase): show the last line-cost subtitle under the purchase rate.
    /// </summary>
    bool ShowLastPurchaseRate = false,
    /// <summary>
    /// Item Entry panel: show the profit % of the line's own rate vs item cost.
    /// </summary>
    bool ShowAverageRate = false,
    /// <summary>Item Entry panel: show the selected line-UOM quantity beside the stock.</summary>
    bool ShowAvailableQty = false,
    /// <summary>Show the line Description column on the voucher lines grids.</summary>
    bool ShowDescriptionColumn = false,
    /// <summary>Show the per-line item-history (GL-backed) dialog button.</summary>
    bool ShowItemHistory = false,
    /// <summary>
    /// Show the per-party item-history button - last deals with this
    /// customer/vendor.
    /// </summary>
    bool ShowPartyItemHistory = false,
    /// <summary>Which optional cells the sales lines grid shows (extra columns + totals row).</summary>
    DocumentEntryLineColumnsDto? SalesColumns = null,
    /// <summary>Which optional cells the purchase lines grid shows (extra columns + totals row).</summary>
    DocumentEntryLineColumnsDto? PurchaseColumns = null,
    /// <summary>
    /// Admin-defined forms: kind + UOM level + field-label layout, overlaid on the
    /// built-in voucher types. Primary types are purchase/receipt; sub types extend a
    /// primary. Legacy rows without Kind mean sales/payment. See
    /// <see cref="DocumentEntryFormSettingsDto"/>.
    /// </summary>
    List<DocumentEntryFormSettingsDto>? Forms = null,
    /// <summary>
    /// Which posted document types the per-line item-history GL query spans
    /// (drill reads them all). Null = the curated built-in set; the screen falls
    /// back to its own default when empty.
    /// </summary>
    List<string>? LineHistoryDocTypes = null,
    /// <summary>What the screen does after a successful save: print, preview, or stay.</summary>
    string AfterPostAction = "PRINT",
    /// <summary>
    /// Reset the screen to a fresh document automatically after a save, so the
    /// next one is a single click (the quick-entry flow). Defaults off so
    /// existing companies keep their current stay-and-review behaviour.
    /// </summary>
    bool AutoNewAfterPost = false,
    /// <summary>
    /// On New: carry the just-ended bill's customer/salesman/terms headers onto
    /// the next empty document instead of starting the headers blank.
    /// </summary>
    bool KeepCustomerOnNew = false,
    /// <summary>
    /// On any New (button, Alt+N or type switch): keep the current bill's
    /// customer/salesman/terms headers on the next fresh document.
    /// </summary>
    bool KeepHeaderOnNew = false,
    /// <summary>
    /// The TAB (global) scan field: merge a repeat scan into the existing bill
    /// line by summing the line quantity (no-lot) instead of adding a line.
    /// Default ON - re-scanning an item you already billed bumps that line.
    /// </summary>
    bool ScanRepeatMergesQty = true,
    /// <summary>Default salesman on a new document: the signed-in user, a person from people master, or none.</summary>
    string DefaultSalesman = "CURRENT_USER",
    /// <summary>
    /// When DefaultSalesman is FIXED, the people.people_code of the person to
    /// default - the branch/company-wide default salesman from the document
    /// settings. Empty when the mode is not FIXED.
    /// </summary>
    string DefaultSalesmanCode = "",
    /// <summary>Warn (or block) when a sales rate is below item cost. OFF | WARN | BLOCK.</summary>
    string WarnBelowCost = "WARN",
    /// <summary>Warn before saving a non-cancelled voucher whose party LPO number is already used.</summary>
    bool WarnDuplicateLpo = true,
    /// <summary>
    /// Global keyboard rule: when on, moving INTO a control inside a primary
    /// panel (cell editors, dialog controls) lands on the cell's END so Enter
    /// after typing keeps advancing field to field - no double-Enter needed.
    /// Flat select fields always open on their current option regardless.
    /// Default off (existing select-the-content behavior).
    /// </summary>
    bool EnterMovesToNextField = false,
    /// <summary>Default mode on the direct (standalone) receipt voucher: CASH / BANK / PDC.</summary>
    string VoucherDefaultPaymentMode = "CASH",
    /// <summary>Default date-filter range on the document list pages: THIS_MONTH, LAST_30, ALL.</summary>
    string ListDefaultRange = "THIS_MONTH",
    /// <summary>Default page size on the document list pages: 25, 50, 100, 200 or 500.</summary>
    int ListDefaultPageSize = 100,
    /// <summary>Remember the last-used date filter and filter text across list-page visits.</summary>
    bool ListRememberFilter = true)
{
    /// <summary>The settings key this value is stored under (via the generic settings service).</summary>
    public const string SettingKey = "document.entry";

    /// <summary>Largest number of admin forms a company may keep - a sanity bound. (Built-ins are separate.)</summary>
    public const int MaxForms = 250;

    /// <summary>Largest number of field slots one form may carry.</summary>
    public const int MaxFieldsPerForm = 120;

    /// <summary>
    /// The built-in behaviour: today's screen where additive/opt-in features are off
    /// (so upgrading adds no new columns or panels until someone enables them in the
    /// settings screen), and the standard output settings on.
    /// </summary>
    public static DocumentEntrySettingsDto Defaults { get; } = new(
        SalesColumns: DocumentEntryLineColumnsDto.Defaults,
        PurchaseColumns: DocumentEntryLineColumnsDto.Defaults,
        Forms: []);

    /// <summary>
    /// Each list holds the legal spellings for one string setting. Each must also contain the
    /// matching parameter default and the fallback passed in Normalized, or a stored default would
    /// be rewritten on every save.
    /// </summary>
    private static readonly string[] AfterPostActions = ["PRINT", "PREVIEW", "NONE"];
    private static readonly string[] DefaultSalesmanModes = ["CURRENT_USER", "FIXED", "NONE"];
    private static readonly string[] BelowCostPolicies = ["OFF", "WARN", "BLOCK"];
    /// <summary>
    /// Entries here are stored verbatim. OneOf returns the list entry, not the input, so whatever
    /// spelling appears here is the one persisted.
    /// </summary>
    private static readonly string[] VoucherPaymentModes = ["CASH", "BANK", "PDC"];
    private static readonly string[] ListDateRanges = ["THIS_MONTH", "LAST_30", "ALL"];
    /// <summary>
    /// Page sizes are compared exactly in Normalized. Any other number, such as 75 or 0, falls back
    /// to 100 rather than being rounded to a neighbour.
    /// </summary>
    private static readonly int[] ListPageSizes = [25, 50, 100, 200, 500];

    /// <summary>The document types allowed in the history scope.</summary>
    private static readonly HashSet<string> HistoryDocTypes = new(StringComparer.Ordinal)
    {
        "SQ", "SO", "DN", "PFI", "SI", "SR", "PO", "GRN", "PI", "PR",
    };

    /// <summary>
    /// Matches after trimming and ignoring case, then returns the canonical entry from the list.
    /// For example, " preview " becomes "PREVIEW". Null, empty or unknown input yields dflt, so the
    /// result is always a member of allowed or the caller's fallback.
    /// </summary>
    private static string OneOf(string? value, string[] allowed, string dflt) =>
        allowed.FirstOrDefault(a => string.Equals(a, (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? dflt;

    /// <summary>
    /// Keeps only known document types in canonical form, first occurrence order preserved. For
    /// example, [" si", "SI", "XX", null] becomes ["SI"].
    /// </summary>
    private static List<string>? CleanDocTypes(List<string>? types)
    {
        // Null means "use the curated built-in set" and must stay null, not turn into an empty
        // list.
        if (types == null)
            return null;
        // Uppercasing has to happen before the lookup because HistoryDocTypes compares ordinally.
        // Null entries become "" and are dropped, since "" is not in the set.
        var cleaned = types.Select(t => (t ?? "").Trim().ToUpperInvariant())
                           .Where(HistoryDocTypes.Contains)
                           .Distinct()
                           .ToList();
        // A list that cleans down to nothing is returned as null, so an all-invalid list means the
        // built-in set rather than a history query over no types.
        return cleaned.Count == 0 ? null : cleaned;
    }

    /// <summary>
    /// A copy with every enum in a legal set and the column flags filled - what's
    /// stored, so stale or hand-edited JSON can never break screen behaviour.
    /// </summary>
    public DocumentEntrySettingsDto Normalized() => this with
    {
        SalesColumns = SalesColumns ?? DocumentEntryLineColumnsDto.Defaults,
        PurchaseColumns = PurchaseColumns ?? DocumentEntryLineColumnsDto.Defaults,
        Forms = (Forms ?? [])
            .Select(f => f.Normalized())
            .Where(f => f.FormKey.Length > 0)
            // Last one wins on a duplicate key - duplicates are not an error, they
            // simply overlay the earlier definition.
            .GroupBy(f => f.FormKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last())
            .ToList(),
        LineHistoryDocTypes = CleanDocTypes(LineHistoryDocTypes),
        AfterPostAction = OneOf(AfterPostAction, AfterPostActions, "PRINT"),
        DefaultSalesman = OneOf(DefaultSalesman, DefaultSalesmanModes, "CURRENT_USER"),
        DefaultSalesmanCode = (DefaultSalesmanCode ?? "").Trim(),
        WarnBelowCost = OneOf(WarnBelowCost, BelowCostPolicies, "WARN"),
        VoucherDefaultPaymentMode = OneOf(VoucherDefaultPaymentMode, VoucherPaymentModes, "CASH"),
        ListDefaultRange = OneOf(ListDefaultRange, ListDateRanges, "THIS_MONTH"),
        ListDefaultPageSize = Array.IndexOf(ListPageSizes, ListDefaultPageSize) >= 0 ? ListDefaultPageSize : 100,
    };
}
