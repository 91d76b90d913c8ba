using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

/// <summary>
/// The printed side of the settlement discount. Only the document types for which
/// <see cref="VoucherDiscountTax.Applies"/> holds carry it, and only when the discount is shown
/// for the document.
///
/// <para>The discount's tax basis (<see cref="VoucherDiscountMode"/>, from JournalEntry.ExtraJson)
/// decides the figures: under "after" the document shows the discount GROSS, the VAT it deducts
/// and the discount NET; under "before" the discount carries no printed VAT unless the split yields
/// some. A document with no recorded basis keeps the old "Settlement discount" shape: net equals
/// gross, no VAT is printed, and the settled figure is the tender plus the full discount. Figures
/// are shown in the document's own currency.</para>
/// </summary>
public static class VoucherDiscountPrint
{
    public const string BeforeText = "Discount (before tax)";
    public const string AfterText = "Discount (after tax, VAT-inclusive)";
    public const string LegacyText = "Settlement discount";

    /// <param name="showDiscount">Whether the discount is shown for the document.</param>
    /// <param name="extraJson">JournalEntry.ExtraJson, which names the basis. Null or unrecorded reads as <see cref="VoucherDiscountMode.Legacy"/>.</param>
    public static Figures Shape(bool showDiscount, string docType, string? extraJson,
        decimal discount, decimal tender, int decimals)
    {
        // Nothing is printed for a zero or negative discount, for a hidden discount, or for a
        // document type that carries none; every field of the result is then null and the mode
        // text is empty.
        if (!showDiscount || discount <= 0m || !VoucherDiscountTax.Applies(docType))
            return Figures.None;

        // A corrupt ExtraJson must not be able to block a sale's printing: fall back to the
        // legacy shape rather than throwing.
        VoucherDiscountMode mode = VoucherDiscountMode.Legacy;
        // A zero rate stands until Parse succeeds, so a failed parse leaves the legacy mode and no
        // rate.
        decimal rate = 0m;
        try { (mode, rate) = VoucherDiscountTax.Parse(extraJson, docType); }
        catch (TalroriaPostingException) { }

        if (mode == VoucherDiscountMode.Legacy)
            // The pre-category shape: net only, the balance reduces the cash side alone, so the
            // settled total is the full gross (avoids an apparent VAT gain).
            return new Figures(discount, discount, null, LegacyText, tender + discount);

        // The split runs at a unit rate with the document's own decimals on both sides, so the
        // gross, net and VAT come out in the document currency without conversion.
        var unit = new FxContext("DOC", "DOC", 1m, decimals, decimals);
        VoucherDiscountTax.Parts parts = VoucherDiscountTax.Split(unit, discount, rate, mode);
        // A zero VAT is printed as absent rather than as 0.00; the settled figure adds the gross,
        // not the net. For example, a tender of 95.00 with a gross discount of 5.00 settles
        // 100.00.
        return new Figures(parts.DocGross, parts.DocNet, parts.DocVat > 0m ? parts.DocVat : null,
            mode == VoucherDiscountMode.Before ? BeforeText : AfterText, tender + parts.DocGross);
    }

    /// <summary>
    /// Every figure is nullable so that None can leave the whole discount block off the document.
    /// </summary>
    public sealed record Figures(decimal? Gross, decimal? Net, decimal? Vat, string Mode, decimal? Settled)
    {
        public static Figures None { get; } = new(null, null, null, "", null);
    }
}
