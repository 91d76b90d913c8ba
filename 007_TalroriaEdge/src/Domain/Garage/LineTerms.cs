using System.Globalization;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One line's commercial terms, as the office price list stamped them - what
/// actually gets compared. Values rather than a Guid id, so a merged
/// ro.import_lines row and a stamped pxn.sales_lines row compare directly.
/// </summary>
public sealed record LineTerms(
    Guid? ItemId,
    string? Description,
    decimal Qty,
    Guid? UomId,
    decimal Rate,
    decimal DiscPct,
    Guid? TaxCodeId,
    decimal Net,
    decimal Total);

/// <summary>
/// The shop's change taxonomy for a sold review line, against what the shop
/// quoted the customer.
/// </summary>
public static class GarageLineChanges
{
    /// <summary>
    /// These strings are compared by value in AppliesAtOnce, so renaming one changes which lines
    /// apply at once.
    /// </summary>
    public const string Added = "ADDED";
    public const string Increased = "INCREASED";
    public const string Decreased = "DECREASED";
    public const string Changed = "CHANGED";
    public const string Removed = "REMOVED";

    /// <summary>The approval_step role a change of this kind routes through.</summary>
    public const string ShopApprover = "Workshop";

    /// <summary>
    /// Classify a changed line. A line that exists on one side only is
    /// ADDED/REMOVED; a like-for-like line whose figures moved the way that
    /// lets the shop apply it at once is DECREASED or INCREASED; anything the
    /// office repriced another way (item, uom, tax code, description, or figure
    /// move that wouldn't be like-for-like) is CHANGED.
    /// </summary>
    public static string Classify(LineTerms? before, LineTerms? after)
    {
        // When both sides are null this returns ADDED, because the before check runs first.
        if (before is null)
            return Added;
        if (after is null)
            return Removed;

        // Description is compared trimmed and case-sensitive, and null counts as empty. A
        // different item, uom or tax code always yields CHANGED.
        bool sameItem = before.ItemId == after.ItemId && before.UomId == after.UomId
            && before.TaxCodeId == after.TaxCodeId
            && string.Equals((before.Description ?? "").Trim(),
                             (after.Description ?? "").Trim(),
                             StringComparison.Ordinal);
        if (sameItem)
        {
            // Every figure must move the same way: Qty and Rate no higher and DiscPct no lower.
            // Otherwise a trade such as a higher rate against a bigger discount falls to CHANGED
            // even when Net drops.
            bool lowered = after.Qty <= before.Qty && after.Rate <= before.Rate
                && after.DiscPct >= before.DiscPct;
            // A strict drop in Net is also required, so an identical or offsetting line is never
            // DECREASED. With qty 2 at 50 falling to qty 1 at 50, Net goes 100 to 50.
            if (lowered && after.Net < before.Net) return Decreased;

            bool raised = after.Qty >= before.Qty && after.Rate >= before.Rate
                && after.DiscPct <= before.DiscPct;
            if (raised && after.Net > before.Net) return Increased;
        }
        return Changed;
    }

    /// <summary>Decreases land the same minute - the shop is not delaying saving money.</summary>
    public static bool AppliesAtOnce(string kind) => kind == Decreased;

    /// <summary>The decision-log note a DECREASED line carries.</summary>
    public static string DecreaseNote(decimal wasTotal, decimal nowTotal) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Lowered from {wasTotal:0.00} to {nowTotal:0.00} (with VAT) - no customer approval needed");
}
