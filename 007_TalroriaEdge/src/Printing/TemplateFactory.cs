/*
 * Generates report-layout JSON by hand for each document profile on each paper format. Build
 * either hands off to GarageStandardLayout or stacks the header, line table, optional sections
 * table, summary, footer and page-strip bands. Each band is drawn by its own method into a fresh
 * Elements collector, with a local y cursor (hy, y, fy) moving down the band. Band wraps the
 * collected elements and grows any declared height to fit them. An optional
 * GaragePrintSettings.Choice switches fields and columns on or off through chips and Gone checks.
 * With no choice, the designed defaults and the legacy footer apply.
 */
using System.Globalization;
using System.Text;
using Talroria.Edge.Domain;
using Talroria.Edge.Reports;

namespace Talroria.Edge.Printing;

/// <summary>
/// Builds a Reporting designer layout (the report/.json contract) for every
/// supported document type. A seeded template is one of these definitions saved
/// as a report, so everything printable comes through the shared renderer and
/// every saved design renders.
///
/// Every element sits at an absolute position on the configured paper and
/// sizes come from the configured type scale.
/// </summary>
public static class TemplateFactory
{
    // Accent palette.
    private const string Ink = "#102a2a";
    /// <summary>
    /// Every use of these colours is guarded by styled paper, either directly or through an A5 or
    /// non-continuous check; on continuous stock the calls pass null instead.
    /// </summary>
    private const string Muted = "#5f6f6f";
    internal const string Brand = "#0f4c4a";
    internal const string Accent = "#b7791f";
    private const string Soft = "#eef6f3";
    private const string Pale = "#f8fbfa";
    private const string Line = "#c8d8d3";
    private const string White = "#ffffff";

    /// <summary>Invariant number formatting, up to two decimals.</summary>
    internal static string N(double v) => v.ToString("0.##", Inv);

    /// <summary>
    /// Invariant culture keeps the decimal point a '.' whatever the server culture, so the numbers
    /// written into the JSON stay parseable; under a comma-decimal culture 2.5 would print as
    /// "2,5". N uses it with "0.##", so 3.14159 becomes "3.14" and 20.0 becomes "20".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Quotes a string as a JSON literal.</summary>
    internal static string S(string? v) => v is null ? "null" : "\"" +
        v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ") + "\"";

    /// <summary>Point size to millimetres (4/3 px per pt, 1.25 line height).</summary>
    internal static double LineMm(double size) => size * (4.0 / 3.0) * 1.25 * 25.4 / 96.0;

    /// <summary>Styled paper (anything but continuous stock): bordered bands, tinted tables, coloured rules.</summary>
    private static bool Styled(PaperFormat f) => f.Class != PaperClass.Continuous;

    /// <summary>Name of the seeded insurance tax invoice.</summary>
    public const string InsuranceInvoiceName = "Tax Invoice — Insurance (A4)";

    /// <summary>
    /// Lower-cases first because TextInfo.ToTitleCase leaves words that are entirely upper case
    /// untouched, treating them as acronyms. An all-caps "SALES INVOICE" therefore becomes "Sales
    /// Invoice" only because of the lowering step.
    /// </summary>
    private static string Title(string upper) =>
        System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(upper.ToLowerInvariant());

    /// <summary>
    /// Default insurance invoice: the SI stock choice with its tax flag set, on the classic A4
    /// format. The overload below resolves the format with Single, which throws
    /// InvalidOperationException when no format, or more than one, carries the id.
    /// </summary>
    public static string BuildInsuranceInvoice() => BuildInsuranceInvoice(GaragePrintSettings.StockChoice("SI", true));

    /// <summary>
    /// The sales tax invoice with the insurance block added under the party.
    /// </summary>
    public static string BuildInsuranceInvoice(GaragePrintSettings.Choice choice,
        string paperFormatId = "a4-classic") =>
        Build(DocProfiles.For("SI"), PaperFormats.All.Single(f => f.Id == paperFormatId), choice, insurance: true);

    /// <summary>
    /// The seed set: every document in a seeded paper format, except the
    /// classic A4 sales invoice.
    /// </summary>
    public static IEnumerable<(DocProfile Profile, PaperFormat Format, string Name, string Json)> Seeded() =>
        All().Where(t =>
            PaperFormats.SeededIds.Contains(t.Format.Id)
            && !(t.Profile.DocType == "SI" && t.Format.Id == "a4-classic"));

    /// <summary>
    /// Every document type against every paper format, named the way the
    /// picker shows them.
    /// </summary>
    public static IEnumerable<(DocProfile Profile, PaperFormat Format, string Name, string Json)> All()
    {
        // Yields lazily, so each layout JSON is built only when the caller reaches it. The count
        // is profiles times formats, less the estimate and job-card pairs on the A5 docket.
        foreach (var profile in DocProfiles.All)
            foreach (var f in PaperFormats.All)
            {
                // Estimates and job cards are not laid out on the A5 docket.
                if (f.Id == "a5-docket" && profile.Family is DocFamily.Estimate or DocFamily.JobCard) continue;
                // NameFor joins the title-cased title and the format label with " · ", e.g. a
                // title "DELIVERY NOTE" on a format labelled "A4" gives "Delivery Note · A4".
                yield return (profile, f, NameFor(profile, f), Build(profile, f));
            }
    }

    /// <summary>
    /// Garage documents in the detailed sections variant, at A4 and A5, where
    /// the detailed layout applies; named ", Sections".
    /// </summary>
    public static IEnumerable<(DocProfile Profile, PaperFormat Format, string Name, string Json)> SeededSections()
    {
        // Only types that the garage print settings apply to are considered, and each is tried at
        // the A4 and A5 size keys; GarageDocPrint picks the concrete format for each pair.
        foreach (var p in DocProfiles.All.Where(x => GaragePrintSettings.Applies(x.DocType)))
            foreach (var sizeKey in new[] { "A4", "A5" })
            {
                var f = GarageDocPrint.FormatFor(p.DocType, sizeKey);
                // The effective choice starts from the default settings for the type's family and
                // size, forced to the "detailed" variant and given the profile's tax-invoice flag;
                // both trailing arguments are null.
                var o = GaragePrintSettings.Effective(GaragePrintSettings.Defaults(),
                    GaragePrintSettings.FamilyOfDocType(p.DocType), sizeKey, "detailed",
                    p.IsTaxInvoice, null, null);
                // IsDetailed filters out pairs where the detailed shape cannot apply, such as
                // non-invoice families or continuous stock. A type can therefore yield zero, one
                // or two sections layouts.
                if (IsDetailed(p, f, o))
                    yield return (p, f, NameFor(p, f) + " · Sections", Build(p, f, o));
            }
    }

    public static string NameFor(DocProfile p, PaperFormat f) => Title(LegacyNameTitle(p)) + " · " + f.Label;

    /// <summary>
    /// The journal's upper-case title only where a seeded file name depends on
    /// it — title-casing "Adjustment Journal" would rename the published files.
    /// </summary>
    private static string LegacyNameTitle(DocProfile p) =>
        p.DocType == "ADJ" ? "ADJUSTMENT JOURNAL" : p.TitleEn;

    /// <summary>
    /// The detailed variant: section-grouped line table and a sections band.
    /// Falls back to the plain layout where the shapes don't apply.
    /// </summary>
    internal static bool IsDetailed(DocProfile p, PaperFormat f, GaragePrintSettings.Choice? o) =>
        o is { Variant: "detailed" } && p.HasLines && p.HasMoney &&
        p.Family == DocFamily.Invoice && f.Class != PaperClass.Continuous;

    /// <summary>
    /// One report JSON per document profile and paper format, built from the
    /// type's stock choice.
    /// </summary>
    public static string Build(DocProfile p, PaperFormat f) =>
        Build(p, f, GaragePrintSettings.StockChoice(p.DocType, p.IsTaxInvoice), false);

    /// <summary>
    /// Built from an explicit choice; only standard-layout types use it.
    /// </summary>
    public static string Build(DocProfile p, PaperFormat f, GaragePrintSettings.Choice? choice) =>
        Build(p, f, GaragePrintSettings.UsesStandard(p.DocType) ? choice : null, false);

    /// <summary>
    /// Assembles the bands: header, line table, sections (detailed only),
    /// summary, footer and the page strip.
    /// </summary>
    private static string Build(DocProfile p, PaperFormat f, GaragePrintSettings.Choice? o,
        bool insurance)
    {
        // Standard-layout types build through the standard layout where it
        // covers the format.
        if (GaragePrintSettings.UsesStandard(p.DocType) && GarageStandardLayout.Uses(p, f))
            return GarageStandardLayout.Build(p, f, o, insurance);

        // detailed needs a choice with the "detailed" variant, lines, money, the invoice family
        // and non-continuous paper. When true it switches the table to section grouping and
        // inserts the sections band.
        var detailed = IsDetailed(p, f, o);
        var sb = new StringBuilder();
        // PageSizeJson is inserted verbatim, so it must already be valid JSON; the mono key is
        // written only when it is true.
        sb.Append("{\n  \"pageSize\": ").Append(f.PageSizeJson).Append(',');
        if (f.Mono) sb.Append("\n  \"mono\": true,");
        sb.Append("\n  \"bands\": [\n");
        // Bands are written in print order. Each is followed by a comma except the footer, which
        // ends the list unless the page strip follows. Any band added here must keep that
        // separator pattern or the JSON breaks.
        sb.Append(HeaderBand(p, f, insurance, o)).Append(",\n");
        sb.Append(TableBand(p, f, o, detailed)).Append(",\n");
        if (detailed) sb.Append(SectionsBand(p, f, o)).Append(",\n");
        sb.Append(SummaryBand(p, f, insurance, o, detailed)).Append(",\n");
        sb.Append(FooterBand(p, f, o));
        // Continuous stock returns null here, so the array ends at the footer with no trailing
        // comma.
        var strip = PageStripBand(f);
        if (strip is not null) sb.Append(",\n").Append(strip);
        sb.Append('\n');
        sb.Append("  ]\n}");
        return sb.ToString();
    }

    /// <summary>Header: name, addresses, TRN, barcode, doc title, party block.</summary>
    private static string HeaderBand(DocProfile p, PaperFormat f, bool insurance = false,
        GaragePrintSettings.Choice? o = null)
    {
        // Each band draws into its own Elements with y measured from the band's top. hy is the
        // running cursor that every printed row advances, so a dropped row leaves no gap.
        var e = new Elements(f);
        double right = f.MarginX + f.ContentW;
        double halfW = f.ContentW / 2;
        bool styled = Styled(f);
        double hy = 0;
        // The compact A5 layout with a choice packs phone and e-mail beside
        // the TRN and address lines.
        bool fmt = f.Class == PaperClass.A5 && o is not null;

        // The styled header is a pale card whose height depends on the paper class (A4 23 mm, A5
        // 17 mm, others 19 mm), topped by a 3.2 mm brand bar. hy then skips past the bar: 3.6 mm
        // on A5, 5 mm otherwise.
        if (styled)
        {
            e.Box(f.MarginX, hy, f.ContentW,
                f.Class == PaperClass.A4 ? 23 : f.Class == PaperClass.A5 ? 17 : 19,
                fill: Pale, stroke: Line, strokePt: 0.2);
            e.Box(f.MarginX, hy, f.ContentW, 3.2, fill: Brand, stroke: Brand, strokePt: 0.1);
            // The logo takes the top-right 22 x 14 mm slot only when the content is at least 180
            // mm wide, which keeps it off narrower formats.
            if (f.ContentW >= 180)
            {
                e.Image("company.logo", right - 24, hy + 5, 22, 14, fit: "contain");
            }
            hy += f.Class == PaperClass.A5 ? 3.6 : 5.0;
        }

        // The English name fills the left half and the Arabic name is right-aligned in the right
        // half, on the same row. Only the English name takes the 2 mm card inset.
        e.Field("company.name", f.MarginX + (styled ? 2 : 0), hy, halfW, f.BodyPx + 3, 800,
            color: styled ? Brand : null);
        e.Field("company.nameAr", f.MarginX + halfW, hy, halfW, f.BodyPx + 1, 700, align: "right",
            rtl: true, color: styled ? Brand : null);
        // Row step under the names: a fixed 5.4 mm on A5, otherwise scaled from the body size. For
        // example, BodyPx 10 gives 10 x 0.55 + 3 = 8.5 mm.
        hy += f.Class == PaperClass.A5 ? 5.4 : f.BodyPx * 0.55 + 3;
        // On the compact layout the TRN takes half the width, so the right-aligned phone fits
        // beside it on the same row.
        e.Field("company.trn", f.MarginX + (styled ? 2 : 0), hy,
            fmt ? f.ContentW * 0.5 : halfW, f.BodyPx - 1.5, 700,
            label: "TRN", color: styled ? Ink : null);
        // Compact A5 packs four fields into two 4.4 mm rows: TRN and phone, then address and
        // e-mail. Phone and e-mail are right-aligned and truncated to their slices.
        if (fmt)
        {
            e.Field("company.phone", f.MarginX + f.ContentW * 0.52, hy, f.ContentW * 0.46,
                f.BodyPx - 2, 400, align: "right", color: Muted, truncate: true);
            hy += 4.4;
            e.Field("company.address", f.MarginX + 2, hy, f.ContentW * 0.62,
                f.BodyPx - 2, 400, color: Muted);
            e.Field("company.email", f.MarginX + f.ContentW * 0.64, hy, f.ContentW * 0.34,
                f.BodyPx - 2, 400, align: "right", color: Muted, truncate: true);
            hy += 4.4;
        }
        else
        {
            // Full layout: the address gets its own row, then phone and e-mail sit side by side.
            // Continuous stock skips the contact row and its step.
            hy += f.Class == PaperClass.A5 ? 4.4 : f.BodyPx * 0.42 + 1.5;
            e.Field("company.address", f.MarginX + (styled ? 2 : 0), hy, f.ContentW * 0.62,
                f.BodyPx - 2, 400, color: styled ? Muted : null);
            hy += f.Class == PaperClass.A5 ? 4.4 : f.BodyPx * 0.42 + 1.5;
            if (f.Class != PaperClass.Continuous)
            {
                e.Field("company.phone", f.MarginX + 2, hy, f.ContentW * 0.24, f.BodyPx - 2,
                    400, color: Muted, truncate: true);
                e.Field("company.email", f.MarginX + f.ContentW * 0.28, hy, f.ContentW * 0.28,
                    f.BodyPx - 2, 400, color: Muted, truncate: true);
                hy += f.Class == PaperClass.A5 ? 4.6 : f.BodyPx * 0.42 + 2;
            }
        }

        // Document title; the compact A5 layout caps the title size.
        double titleW = f.ContentW * (p.AdvanceTaxInvoice ? 0.62 : 0.5);
        // For example, TitlePx 16 on the compact layout prints at 12.5; every other layout uses
        // TitlePx as it is.
        double titleSize = fmt ? Math.Min(f.TitlePx, 12.5) : f.TitlePx;
        // Advance tax invoices bind the title to doc.title in a wider 62 % box. Other types print
        // the profile's fixed English title with the Arabic title as its right-to-left binding.
        if (p.AdvanceTaxInvoice)
        {
            e.Field("doc.title", f.MarginX + (f.ContentW - titleW) / 2, hy, titleW, titleSize,
                800, align: "center", color: styled ? Brand : null);
            hy += titleSize * 0.3 + 6;
        }
        else
        {
            e.Text(p.TitleEn, f.MarginX + (f.ContentW - titleW) / 2, hy, titleW, titleSize, 800,
                align: "center", rtlBinding: p.TitleAr, color: styled ? Brand : null);
            // The step covers two title lines (English and Arabic) plus 1.5 mm. LineMm turns 16 pt
            // into 16 x 4/3 x 1.25 x 25.4 / 96 ≈ 7.06 mm, so the step is about 15.6 mm.
            hy += 2 * LineMm(titleSize) + 1.5;
        }
        // The caveat gets two lines of height when it has an Arabic twin, otherwise a single
        // scaled step of BodyPx x 0.5 + 2.
        if (p.Caveat is not null)
        {
            e.Text(p.Caveat, f.MarginX, hy, f.ContentW, f.BodyPx - 2.5, 700, align: "center",
                rtlBinding: p.CaveatAr);
            hy += p.CaveatAr is null ? f.BodyPx * 0.5 + 2 : 2 * LineMm(f.BodyPx - 2.5) + 1;
        }

        // Estimates (JCE) add a bilingual revision-title row, with each half truncated to fit its
        // width.
        if (p.DocType == "JCE")
        {
            e.Field("doc.revisionTitle", f.MarginX, hy, halfW, f.BodyPx - 1, 700,
                color: styled ? Brand : null, truncate: true);
            e.Field("doc.revisionTitleAr", f.MarginX + halfW, hy, halfW, f.BodyPx - 1, 700,
                align: "right", rtl: true, color: styled ? Brand : null, truncate: true);
            hy += RowStep(f);
        }

        // Copy marking, and a QR on comprehensive tax invoices.
        bool comprehensive = p.CarriesTaxParticulars && f.Class == PaperClass.A4 && f.Style != FormatStyle.Modern;
        // The copy marking and the QR both hang from the top edge of the band rather than from hy.
        // On comprehensive tax invoices, ORIGINAL moves 28 mm further left to clear the 22 mm QR
        // of doc.docNo at the right. A5 never carries the marking.
        if (p.NeedsCopyMarking && f.Class != PaperClass.A5)
            e.Text("ORIGINAL", right - 40 - (comprehensive ? 28 : 0), 0, 40, f.BodyPx - 2.5, 700,
                align: "right");
        if (comprehensive)
        {
            e.Barcode("QR", "doc.docNo", right - 24, 5, 22, 22);
        }

        // Id block: No | Date one row, then the document's own reference rows,
        // each dropped when the choice removes its fields.
        double halfValue = f.ContentW * 0.16; // label width
        // This geometry is shared by every later two-column row: labels take 16 % of the width,
        // values 30 %, and the right column starts 4 mm after them. With a 190 mm content width
        // the label is 30.4 mm, the value 57 mm, dateX is margin + 91.4 mm and dateW is 98.6 mm.
        double figW = f.ContentW * 0.3;       // value width
        double dateX = f.MarginX + halfValue + figW + 4;
        double dateW = f.ContentW - (halfValue + figW + 4);
        // Advance tax invoices bind their number label; every other type uses NumberLabel's fixed
        // text, chosen by family.
        if (p.AdvanceTaxInvoice)
            e.Field("doc.numberLabel", f.MarginX, hy, halfValue, f.BodyPx - 2, 400);
        else
            e.Text(NumberLabel(p), f.MarginX, hy, halfValue, f.BodyPx - 2);
        e.Field("doc.docNo", f.MarginX + halfValue, hy, figW, f.BodyPx, 700);
        e.Text("Date", f.MarginX + halfValue + figW + 4, hy, halfValue, f.BodyPx - 2);
        // The Date label sits at dateX, and its value is offset by one more label width, mirroring
        // the number on the left.
        e.Field("doc.date", f.MarginX + 2 * halfValue + figW + 4, hy, figW, f.BodyPx - 1, 400, null, "date");
        hy += RowStep(f);
        // Advance tax invoices add a receipt-date row and a full-width reference row. Both step by
        // BodyPx x 0.45 + 2 rather than RowStep, so on A5 they are spaced differently from the 5.4
        // mm rows.
        if (p.AdvanceTaxInvoice)
        {
            e.Text("Date of Receipt", f.MarginX, hy, halfValue, f.BodyPx - 2);
            e.Field("doc.receiptDate", f.MarginX + halfValue, hy, figW, f.BodyPx - 1, 400, null, "date");
            e.Field("doc.fxNote", f.MarginX + halfValue + figW + 4, hy,
                f.ContentW - halfValue - figW - 4, f.BodyPx - 2, align: "right");
            hy += f.BodyPx * 0.45 + 2;
            e.Field("doc.advanceAgainst", f.MarginX, hy, f.ContentW, f.BodyPx - 2, 700,
                "Reference", color: styled ? Ink : null);
            hy += f.BodyPx * 0.45 + 2;
        }
        // Hidden is always false without a choice, so with none the supply-date row prints on
        // every tax invoice. With a choice, the row depends on the choice's Gone check for both
        // paths.
        if (p.IsTaxInvoice && !Hidden("doc.supplyDate", "doc.fxNote"))
        {
            e.Text("Date of Supply", f.MarginX, hy, halfValue, f.BodyPx - 2);
            e.Field("doc.supplyDate", f.MarginX + halfValue, hy, figW, f.BodyPx - 1, 400, null, "date");
            e.Field("doc.fxNote", f.MarginX + halfValue + figW + 4, hy,
                f.ContentW - halfValue - figW - 4, f.BodyPx - 2, align: "right");
            hy += RowStep(f);
        }
        // The reference rows apply only to the sales and purchase families; each row that prints
        // advances hy by RowStep.
        if (p.Family is DocFamily.Invoice or DocFamily.Purchase)
        {
            // Print-only documents leave out the LPO, payment-term and warehouse rows.
            if (!p.PrintOnly && !Hidden("doc.lpoNo", "doc.lpoDate"))
            {
                e.Field("doc.lpoNo", f.MarginX, hy, halfValue + figW, f.BodyPx - 2, 400, "LPO",
                    color: styled ? Ink : null, truncate: true);
                e.Field("doc.lpoDate", dateX, hy, dateW, f.BodyPx - 2, 400, "LPO Date", "date",
                    color: styled ? Ink : null, truncate: true);
                hy += RowStep(f);
            }
            if (!Hidden("doc.manualRef"))
            {
                e.Field("doc.manualRef", f.MarginX, hy, halfValue + figW, f.BodyPx - 2, 400, "Reference",
                    color: styled ? Ink : null, truncate: true);
                hy += RowStep(f);
            }
            // The person and currency row always prints for these families; purchases relabel the
            // person as Buyer.
            e.Field("doc.salesmanName", f.MarginX, hy, halfValue + figW, f.BodyPx - 2, 400,
                p.Family == DocFamily.Purchase ? "Buyer" : "Salesperson",
                color: styled ? Ink : null, truncate: true);
            e.Text("Currency", f.MarginX + halfValue + figW + 4, hy, halfValue, f.BodyPx - 2.5,
                color: styled ? Muted : null);
            e.Field("doc.currency", f.MarginX + 2 * halfValue + figW + 4, hy, figW,
                f.BodyPx - 2);
            hy += RowStep(f);
            // The compact layout also drops the payment-term and warehouse rows to save height.
            if (!p.PrintOnly && !fmt && !Hidden("doc.paymentTermName", "doc.dueDate"))
            {
                e.Field("doc.paymentTermName", f.MarginX, hy, halfValue + figW, f.BodyPx - 2,
                    400, "Payment Term", color: styled ? Ink : null, truncate: true);
                e.Field("doc.dueDate", dateX, hy, dateW, f.BodyPx - 2, 400, "Due Date", "date",
                    color: styled ? Ink : null, truncate: true);
                hy += RowStep(f);
            }
            if (!p.PrintOnly && !fmt && !Hidden("doc.warehouse", "doc.location"))
            {
                e.Field("doc.warehouse", f.MarginX, hy, halfValue + figW, f.BodyPx - 2, 400,
                    "Warehouse", color: styled ? Ink : null, truncate: true);
                e.Field("doc.location", dateX, hy, dateW, f.BodyPx - 2, 400, "Location",
                    color: styled ? Ink : null, truncate: true);
                hy += RowStep(f);
            }
            // Source/delivery refs print when the type carries them; on the
            // estimate this row is the vehicle, gated by the plate chip.
            var srcRef = SourceReference(p);
            // For estimates the source row is the vehicle, so it appears only when there is no
            // choice or the plate chip is on. Other types skip the chip test and depend only on
            // Hidden.
            if (p.DocType != "JCE" || o is null || o.On("plate"))
            {
                if (!Hidden(srcRef.Binding))
                {
                    e.Field(srcRef.Binding, f.MarginX, hy, f.ContentW, f.BodyPx - 2, 400,
                        srcRef.Label, color: styled ? Ink : null, truncate: true);
                    hy += RowStep(f);
                }
            }
            // The estimate's id block carries its validity and the VIN.
            if (p.DocType == "JCE" && !Hidden("doc.validUntil", "vehicle.vin"))
            {
                // The row prints when there is no choice, when the VIN chip is on, or while the
                // validity date is not gone. Valid Until is always placed inside the row; the VIN
                // is placed only under its chip.
                if (o is null || o.On("vin") || !Hidden("doc.validUntil"))
                {
                    e.Field("doc.validUntil", f.MarginX, hy, halfValue + figW, f.BodyPx - 2,
                        400, "Valid Until", "date", color: styled ? Ink : null, truncate: true);
                    if (o is null || o.On("vin"))
                        e.Field("vehicle.vin", dateX, hy, dateW, f.BodyPx - 2, 400, "VIN",
                            color: styled ? Ink : null, truncate: true);
                    hy += RowStep(f);
                }
            }
            // Purchases add a row with the supplier's own invoice number and date.
            if (p.Family == DocFamily.Purchase)
            {
                e.Field("doc.supplierInvoiceNo", f.MarginX, hy, halfValue + figW, f.BodyPx - 2, 400,
                    "Supplier Inv.", color: styled ? Ink : null, truncate: true);
                e.Field("doc.supplierInvoiceDate", dateX, hy, dateW, f.BodyPx - 2, 400, "Supplier Date", "date",
                    color: styled ? Ink : null, truncate: true);
                hy += RowStep(f);
            }
        }

        // Vehicle rows on documents that carry a vehicle.
        if (GarageVehiclePrint.Carries(p.DocType) && p.DocType != "JCE" && !insurance)
        {
            // Vehicle rows skip estimates, whose vehicle row is in the id block, and insurance
            // invoices, whose insurance block carries the plate and job number. Shown is true with
            // no choice, so then all four fields print.
            if (fmt)
            {
                // One field per row on the compact layout.
                if (Shown("plate") && !Hidden("vehicle.display"))
                {
                    e.Field("vehicle.display", f.MarginX, hy, f.ContentW, f.BodyPx - 2, 400,
                        "Vehicle", color: styled ? Ink : null, truncate: true);
                    hy += RowStep(f);
                }
                // VIN takes 55 % of the width and the odometer the right-aligned 43 % after a 2 %
                // gap. The row is kept when either chip is on, and dropped whole when the choice
                // reports both paths gone.
                if (Shown("vin") || Shown("odometerIn"))
                {
                    if (!Hidden("vehicle.vin", "vehicle.km"))
                    {
                        if (Shown("vin"))
                            e.Field("vehicle.vin", f.MarginX, hy, f.ContentW * 0.55, f.BodyPx - 2,
                                400, "VIN", color: styled ? Ink : null, truncate: true);
                        if (Shown("odometerIn"))
                            e.Field("vehicle.km", f.MarginX + f.ContentW * 0.57, hy, f.ContentW * 0.43,
                                f.BodyPx - 2, 400, "Odometer (km)", null, "right",
                                color: styled ? Ink : null, truncate: true);
                        hy += RowStep(f);
                    }
                }
                if (Shown("jobNo") && !Hidden("vehicle.jobNo"))
                {
                    e.Field("vehicle.jobNo", f.MarginX, hy, f.ContentW, f.BodyPx - 2, 400,
                        "Job Card", color: styled ? Ink : null, truncate: true);
                    hy += RowStep(f);
                }
            }
            else
            {
                // The full layout pairs plate with VIN, and odometer with job card, on the
                // id-block columns. Each pair takes one row when either of its chips is on.
                if (Shown("plate") || Shown("vin"))
                {
                    if (!Hidden("vehicle.display", "vehicle.vin"))
                    {
                        if (Shown("plate"))
                            e.Field("vehicle.display", f.MarginX, hy, halfValue + figW, f.BodyPx - 2,
                                400, "Vehicle", color: styled ? Ink : null, truncate: true);
                        if (Shown("vin"))
                            e.Field("vehicle.vin", dateX, hy, dateW, f.BodyPx - 2, 400, "VIN",
                                color: styled ? Ink : null, truncate: true);
                        hy += RowStep(f);
                    }
                }
                if (Shown("odometerIn") || Shown("jobNo"))
                {
                    if (!Hidden("vehicle.km", "vehicle.jobNo"))
                    {
                        if (Shown("odometerIn"))
                            e.Field("vehicle.km", f.MarginX, hy, halfValue + figW, f.BodyPx - 2,
                                400, "Odometer (km)", color: styled ? Ink : null, truncate: true);
                        if (Shown("jobNo"))
                            e.Field("vehicle.jobNo", dateX, hy, dateW, f.BodyPx - 2, 400,
                                "Job Card", color: styled ? Ink : null, truncate: true);
                        hy += RowStep(f);
                    }
                }
            }
        }

        // Garage job-card cells from the choice, two per row, each under its
        // own chip.
        if (o is not null && GaragePrintSettings.Applies(p.DocType))
        {
            // Cells are collected in a fixed order and laid two per row, so a dropped cell shifts
            // every later one into the other column; the fuel chip adds two cells. Five cells, for
            // example, fill rows of 2, 2 and 1, the last with only a left cell.
            var cells = new List<(string Path, string Label)>();
            // Gate dereferences o without a null test; that holds because this block runs only
            // when a choice is present.
            void Add(string chip, string path, string label)
            { if (Gate(chip, path)) cells.Add((path, label)); }
            Add("checkIn", "garage.checkIn", "Check-in");
            Add("checkOut", "garage.checkOut", "Check-out");
            Add("promised", "garage.promised", "Promised");
            Add("advisor", "garage.advisor", "Advisor");
            Add("fuel", "garage.fuelIn", "Fuel in");
            Add("fuel", "garage.fuelOut", "Fuel out");
            Add("odometerOut", "garage.odometerOut", "Odometer out");
            Add("bay", "garage.bay", "Bay");
            for (int i = 0; i < cells.Count; i += 2)
            {
                e.Field(cells[i].Path, f.MarginX, hy, halfValue + figW, f.BodyPx - 2, 400, cells[i].Label,
                    color: styled ? Ink : null, truncate: true);
                if (i + 1 < cells.Count)
                    e.Field(cells[i + 1].Path, dateX, hy, dateW, f.BodyPx - 2, 400,
                        cells[i + 1].Label, color: styled ? Ink : null, truncate: true);
                hy += RowStep(f);
            }
            // Technicians, insurance and complaints each take the full content width on a row of
            // their own.
            if (Gate("technicians", "garage.technicians"))
            {
                e.Field("garage.technicians", f.MarginX, hy, f.ContentW, f.BodyPx - 2, 400,
                    "Technicians", color: styled ? Ink : null, truncate: true);
                hy += RowStep(f);
            }
            // Insurance line on sales and proforma invoices, full width.
            if ((p.DocType is "SI" or "PFI") && Gate("insurance", "garage.insuranceLine"))
            {
                e.Field("garage.insuranceLine", f.MarginX, hy, f.ContentW, f.BodyPx - 2, 400,
                    "Insurance", color: styled ? Ink : null, truncate: true);
                hy += RowStep(f);
            }
            // The client's stated complaints, two lines high.
            if (Gate("complaints", "garage.complaints"))
            {
                // The complaints field is declared two body lines tall: BodyPx 10 gives 2 x
                // LineMm(8) ≈ 7.06 mm. hy then moves past it plus 1.4 mm.
                e.Field("garage.complaints", f.MarginX, hy, f.ContentW, f.BodyPx - 2, 400,
                    "Complaints", color: styled ? Ink : null, truncate: true,
                    height: LineMm(f.BodyPx - 2) * 2);
                hy += LineMm(f.BodyPx - 2) * 2 + 1.4;
            }
        }


        // Customer block: heading, bilingual name, then address and TRN — in
        // a bordered card on styled paper.
        if (p.PartyLabel is not null)
        {
            // The party label is two lines tall when it has an Arabic twin, otherwise one scaled
            // step. At BodyPx 10 with an Arabic label, labelHeight is 2 x 3.53 + 0.5 ≈ 7.56 mm
            // against 5.2 mm, so cardExtra ≈ 2.36 mm.
            double labelHeight = p.PartyLabelAr is not null
                ? 2 * LineMm(f.BodyPx - 2) + 0.5
                : f.BodyPx * 0.42 + 1;
            double cardExtra = Math.Max(0, labelHeight - (f.BodyPx * 0.42 + 1));
            // cardH adds the heading, name row and address line, with 1 mm padding at each end: 1
            // + 7.56 + 6 + 3.31 + 1 ≈ 18.86 mm at BodyPx 10. The box takes the larger of this and
            // the fixed 18 mm (tax) or 15 mm card plus cardExtra, so a tax invoice gets about
            // 20.36 mm.
            double cardH = 1 + labelHeight + f.BodyPx * 0.45 + 1.5 + LineMm(f.BodyPx - 2.5) + 1;
            // The card starts 1 mm above hy so the heading text does not touch its border.
            if (styled)
                e.Box(f.MarginX, hy - 1, f.ContentW, Math.Max((p.CarriesTaxParticulars ? 18 : 15) + cardExtra, cardH),
                    fill: Pale, stroke: Line, strokePt: 0.2);
            e.Text(p.PartyLabel, f.MarginX + (styled ? 2 : 0), hy, f.ContentW, f.BodyPx - 2,
                700, rtlBinding: p.PartyLabelAr, color: styled ? Brand : null);
            hy += labelHeight;
            e.Field("party.name", f.MarginX + (styled ? 2 : 0), hy, halfW, f.BodyPx, 700,
                color: styled ? Ink : null);
            e.Field("party.nameAr", f.MarginX + halfW, hy, halfW, f.BodyPx - 1, 400,
                align: "right", rtl: true);
            hy += f.BodyPx * 0.45 + 1.5;
            var inset = f.MarginX + (styled ? 2 : 0);
            // Documents with tax particulars always print the customer TRN. Others print it only
            // under the customerTrn chip, and their address widens from 62 % to 70 % when the chip
            // is off.
            if (p.CarriesTaxParticulars)
            {
                // Comprehensive shape: address left, TRN right, one line.
                e.Field("party.address", inset, hy, f.ContentW * 0.62, f.BodyPx - 2.5,
                    color: styled ? Muted : null);
                e.Field("party.trn", f.MarginX + f.ContentW * 0.64, hy, f.ContentW * 0.36,
                    f.BodyPx - 1, 700, "TRN", align: "right");
            }
            else
            {
                // The address takes the wider line unless the customer TRN
                // chip is on.
                bool trn = o is not null && o.On("customerTrn");
                e.Field("party.address", inset, hy, trn ? f.ContentW * 0.62 : f.ContentW * 0.7,
                    f.BodyPx - 2.5, color: styled ? Muted : null);
                if (trn) e.Field("party.trn", f.MarginX + f.ContentW * 0.64, hy, f.ContentW * 0.36,
                    f.BodyPx - 1, 700, "TRN", align: "right", truncate: true);
            }
        }

        // Insurance block: insurer, policy, claim, LPO, vehicle and job under the party.
        if (insurance)
        {
            // The block starts 3 mm below the lowest element so far rather than at hy, so it
            // clears the party card and its box whatever their heights.
            hy = e.Bottom + 3;
            // The heading takes two lines (English and Arabic), then the rows step by BodyPx x
            // 0.45 + 2. The box height 1 + rowH + 4 x rowStep + 1 covers the heading and the four
            // rows.
            double rowH = 2 * LineMm(f.BodyPx - 2) + 0.5;
            double rowStep = f.BodyPx * 0.45 + 2;
            double inset = f.MarginX + (styled ? 2 : 0);
            if (styled)
                e.Box(f.MarginX, hy - 1, f.ContentW, 1 + rowH + 4 * rowStep + 1,
                    fill: Pale, stroke: Line, strokePt: 0.2);
            e.Text("Insurance", inset, hy, f.ContentW, f.BodyPx - 2, 700,
                rtlBinding: "التأمين", color: styled ? Brand : null);
            hy += rowH;
            e.Field("insurance.insurerName", inset, hy, halfW - 2, f.BodyPx - 1, 700, "Insurer",
                color: styled ? Ink : null, truncate: true);
            e.Field("insurance.insurerNameAr", f.MarginX + halfW, hy, halfW - 2, f.BodyPx - 1, 400,
                align: "right", rtl: true, truncate: true);
            hy += rowStep;
            e.Field("insurance.insurerTrn", inset, hy, halfValue + figW, f.BodyPx - 2, 400, "TRN",
                color: styled ? Ink : null, truncate: true);
            e.Field("insurance.policyNo", dateX, hy, dateW, f.BodyPx - 2, 400, "Policy No.",
                color: styled ? Ink : null, truncate: true);
            hy += rowStep;
            e.Field("insurance.claimNo", inset, hy, halfValue + figW, f.BodyPx - 2, 700, "Claim No.",
                color: styled ? Ink : null, truncate: true);
            e.Field("insurance.lpoNo", dateX, hy, dateW, f.BodyPx - 2, 400, "LPO No.",
                color: styled ? Ink : null, truncate: true);
            hy += rowStep;
            e.Field("insurance.plate", inset, hy, halfValue + figW, f.BodyPx - 2, 400, "Vehicle",
                color: styled ? Ink : null, truncate: true);
            e.Field("insurance.jobNo", dateX, hy, dateW, f.BodyPx - 2, 400, "Job No.",
                color: styled ? Ink : null, truncate: true);
        }

        // The closing rule sits 3 mm above the declared header height, or 1.5 mm under the lowest
        // element if the content runs deeper. Band then raises the height to at least Bottom + 2,
        // so the band grows to hold the rule.
        e.Rule(f.MarginX, Math.Max(f.HeaderH - 3, e.Bottom + 1.5), f.ContentW, styled ? Line : null, styled ? 0.28 : null);
        return Band("header", f.HeaderH, e);

        // With no choice, Hidden is false and Shown is true, so the designed layout prints in
        // full. Gate requires the chip to be on and the path not gone, and assumes a choice is
        // present.
        bool Hidden(params string[] paths) => o is not null && o.Gone(paths);
        bool Shown(string key) => o is null || o.On(key);
        bool Gate(string chip, string path) => o!.On(chip) && !o!.Gone(new[] { path });
    }

    /// <summary>
    /// Fixed 5.4 mm rows on A5; elsewhere the step is scaled from the body size, e.g. BodyPx 10
    /// gives 10 x 0.45 + 2 = 6.5 mm.
    /// </summary>
    private static double RowStep(PaperFormat f) =>
        f.Class == PaperClass.A5 ? 5.4 : f.BodyPx * 0.45 + 2;

    private static string NumberLabel(DocProfile p) => p.Family switch
    {
        DocFamily.Voucher => "Voucher No",
        DocFamily.Journal => "Journal No",
        _ => "No",
    };

    /// <summary>
    /// The reference row carried over from the source or delivery: one label
    /// and binding per document type.
    /// </summary>
    private static (string Label, string Binding) SourceReference(DocProfile p) => p.DocType switch
    {
        "SI" => ("DO / DN", "doc.deliveryRefs"),
        "DN" => ("SO / Quote", "doc.sourceRefs"),
        "SO" => ("Quote", "doc.sourceRefs"),
        "PFI" => ("Source", "doc.sourceRefs"),
        "SR" => ("Against Invoice", "doc.sourceRefs"),
        "GRN" => ("PO", "doc.sourceRefs"),
        "PI" => ("PO / GRN", "doc.sourceRefs"),
        "PR" => ("Against Invoice", "doc.sourceRefs"),
        "JCE" => ("Vehicle", "vehicle.display"),
        _ => ("Source", "doc.sourceRefs"),
    };

    /// <summary>
    /// Line items: repeating header row, right-aligned figures. The detailed
    /// layout groups the lines by section with a subtotal per section.
    /// </summary>
    private static string TableBand(DocProfile p, PaperFormat f, GaragePrintSettings.Choice? o, bool detailed)
    {
        var e = new Elements(f);
        ColumnSet columns;
        // The detailed table groups lines[] by the section and sectionNo bindings and passes Soft
        // and Brand as extra colours on styled paper. o is non-null here because IsDetailed
        // requires a choice.
        if (detailed)
        {
            e.Table("lines[]", f.MarginX, 0, f.ContentW, SectionColumns(p, f, o!), f.TablePx,
                Styled(f) ? Brand : null, Styled(f) ? White : null,
                Styled(f) ? Line : null, Styled(f) ? 0.18 : null, Styled(f) ? Ink : null,
                "section", "sectionNo", false, Styled(f) ? Soft : null,
                Styled(f) ? Brand : null, null);
            return Band("table", null, e);
        }

        // Advance tax invoices use their fixed VAT columns on lines[]. Other documents with lines
        // go through Columns, and documents with neither print payments[] with the voucher
        // columns. No band height is declared, so Band leaves the height to the renderer.
        columns = p.AdvanceTaxInvoice ? AdvanceColumns(f) :
            p.HasLines ? Columns(p, f, o) : PaymentColumns(f);
        e.Table(p.HasLines || p.AdvanceTaxInvoice ? "lines[]" : "payments[]",
            f.MarginX, 0, f.ContentW, columns, f.TablePx, Styled(f) ? Brand : null,
            Styled(f) ? White : null, Styled(f) ? Line : null,
            Styled(f) ? 0.18 : null, Styled(f) ? Ink : null, null, null, null, null, null, null);
        return Band("table", null, e);
    }

    /// <summary>
    /// Detailed-layout columns: number, description, qty (with unit when
    /// chosen), rate, optional discount and VAT split, total, and the
    /// approval column on the estimate. Money columns sum per section.
    /// </summary>
    private static ColumnSet SectionColumns(DocProfile p, PaperFormat f, GaragePrintSettings.Choice o)
    {
        // Widths are fractions of the content width. petro marks the estimate (JCE), whose
        // description narrows to make room for the approval column; A5 gets slightly wider figure
        // columns.
        var cs = new ColumnSet(f.ContentW);
        bool vat = p.HasVat && o.On("vatPerLine");
        bool petro = p.DocType == "JCE";
        bool narrow = f.Class == PaperClass.A5;
        // Columns carrying groupAggregate "sum" produce each section's subtotal, and the
        // description column supplies that row's label. Rate, VAT% and quantity carry no
        // aggregate.
        cs.Add("No", "", "lineNo", 0.05, align: "right");
        cs.Add("Item & Description", "الصنف والوصف", o.On("itemCodes") ? "codeDesc" : "description",
            narrow ? (petro ? 0.23 : 0.24) : petro ? 0.25 : 0.29, groupLabel: "Subtotal · المجموع الفرعي");
        // The uom chip merges quantity and unit into one wider qtyUom column; without the chip,
        // plain qty is formatted as a quantity.
        if (o.On("uom"))
            cs.Add("Qty / Hrs", "الكمية", "qtyUom", narrow ? 0.11 : 0.10, align: "right");
        else
            cs.Add("Qty", "الكمية", "qty", narrow ? 0.07 : 0.08, "qty", align: "right");
        cs.Add("Rate", "السعر", "rate", narrow ? 0.10 : 0.11, "money", align: "right");
        if (o.On("discount"))
            cs.Add("Disc", "الخصم", "discAmt", 0.08, "money", align: "right", groupAggregate: "sum");
        // The VAT split (taxable, rate, amount) needs both a VAT-bearing type and the vatPerLine
        // chip.
        if (vat)
        {
            cs.Add("Taxable", "الخاضع", "taxable", narrow ? 0.13 : 0.12, "money", align: "right",
                groupAggregate: "sum");
            cs.Add("VAT%", "النسبة", "vatPct", narrow ? 0.07 : 0.06, align: "right");
            cs.Add("VAT", "الضريبة", "vatAmt", narrow ? 0.11 : 0.10, "money", align: "right",
                groupAggregate: "sum");
        }
        cs.Add("Total", "الإجمالي", "lineTotal", narrow ? 0.13 : 0.12, "money", align: "right",
            groupAggregate: "sum");
        if (petro)
        {
            cs.Add("Approval", "الموافقة", "approval",
                narrow ? 0.16 : 0.13);
        }
        return cs;
    }

    private static ColumnSet Columns(DocProfile p, PaperFormat f, GaragePrintSettings.Choice? o = null)
    {
        // Columns are chosen by family: journals get debit and credit, stock moves and money-less
        // types get quantity and unit, and money documents get the priced layout below.
        var cs = new ColumnSet(f.ContentW);
        if (p.Family == DocFamily.Journal)
        {
            cs.Add("No", "", "lineNo", 0.06, align: "right");
            cs.Add("Account", "الحساب", "accountCode", 0.28);
            cs.Add("Narration", "البيان", "narration", 0.36);
            cs.Add("Debit", "مدين", "debit", 0.15, "money", align: "right");
            cs.Add("Credit", "دائن", "credit", 0.15, "money", align: "right");
        }
        else if (p.Family == DocFamily.StockMove || !p.HasMoney)
        {
            // Stock moves and money-less documents: quantity and unit only.
            cs.Add("No", "", "lineNo", 0.06, align: "right");
            cs.Add("Item & Description", "الصنف والوصف", "codeDesc", 0.60);
            cs.Add("Qty", "الكمية", "qty", 0.18, "qty", align: "right");
            cs.Add("Unit", "الوحدة", "uom", 0.16);
        }
        else
        {
            // Here detailed means a Detailed-style or wide format, not the sections variant; it
            // adds a separate Unit column.
            bool detailed = f.Style == FormatStyle.Detailed || f.Wide;
            // Modern narrow formats ignore the choice and fix their columns by tax status alone.
            if (f.Style == FormatStyle.Modern && !f.Wide)
            {
                // Modern narrow style: fixed columns, no chip gating.
                cs.Add("No", "", "lineNo", 0.05, align: "right");
                cs.Add("Item & Description", "الصنف", "description",
                    p.IsTaxInvoice ? 0.30 : 0.40);
                cs.Add("Qty", "الكمية", "qty", 0.09, "qty", align: "right");
                cs.Add("Rate", "السعر", "rate", 0.13, "money", align: "right");
                if (p.IsTaxInvoice)
                {
                    cs.Add("Taxable", "الخاضع", "taxable", 0.14, "money", align: "right");
                    cs.Add("VAT%", "النسبة", "vatRate", 0.07, align: "right");
                    cs.Add("VAT", "الضريبة", "vatAmt", 0.11, "money", align: "right");
                    cs.Add("Amount", "المبلغ", "lineTotal", 0.15, "money", align: "right");
                }
                else if (p.HasVat)
                {
                    cs.Add("VAT", "الضريبة", "vatAmt", 0.14, "money", align: "right");
                    cs.Add("Amount", "المبلغ", "lineTotal", 0.16, "money", align: "right");
                }
                else
                    cs.Add("Amount", "المبلغ", "lineTotal", 0.30, "money", align: "right");
                return cs;
            }
            // Chips gate columns: a missing choice keeps the designed default;
            // an off chip drops the column and its cells.
            bool codes = o is null || o.On("itemCodes");
            // Without a choice: codes are on, the Unit column appears on detailed formats, qty
            // stays plain, and VAT columns appear wherever the type carries VAT. qtyUom applies
            // only where there is no Unit column, so the unit never prints twice.
            bool unitCol = detailed && (o is null || o.On("uom"));
            bool qtyUom = !detailed && o is not null && o.On("uom");
            bool vatP = p.HasVat && (o is null || o.On("vatPerLine"));

            bool narrow = f.Class == PaperClass.A5;
            cs.Add("No", "", "lineNo", 0.05, align: "right");
            // The description width shrinks as other columns appear. On A5 it is 0.29 with VAT
            // columns and 0.44 without; elsewhere it is 0.34 on detailed formats and 0.41
            // otherwise.
            cs.Add("Item & Description", "الصنف والوصف", codes ? "codeDesc" : "description",
                narrow
                    ? vatP ? 0.29 : 0.44
                    : detailed ? 0.34 : 0.41);
            if (qtyUom)
                cs.Add("Qty", "الكمية", "qtyUom", narrow ? 0.11 : 0.10, align: "right");
            else
                cs.Add("Qty", "الكمية", "qty", narrow ? 0.07 : 0.08, "qty", align: "right");
            if (unitCol)
                cs.Add("Unit", "الوحدة", "uom", 0.07);
            cs.Add("Rate", "السعر", "rate", narrow ? 0.11 : 0.12, "money", align: "right");
            // The discount column needs an explicit choice with the chip on; with no choice there
            // is no discount column.
            if (o is not null && o.On("discount"))
                cs.Add("Disc", "الخصم", "discAmt", 0.09, "money", align: "right");
            if (vatP)
            {
                cs.Add("Taxable", "الخاضع", "taxable", narrow ? 0.13 : 0.14, "money", align: "right");
                // The VAT column here binds vatDisplay with no money kind, unlike the amount
                // columns around it.
                cs.Add("VAT", "الضريبة", "vatDisplay", narrow ? 0.17 : 0.14, align: "right");
            }
            cs.Add("Total", "الإجمالي", "lineTotal", narrow ? 0.14 : 0.13, "money", align: "right");
        }
        return cs;
    }

    /// <summary>Advance tax invoice columns.</summary>
    private static ColumnSet AdvanceColumns(PaperFormat f)
    {
        // Advance invoices show excl.-VAT amount, rate, VAT and total per line, with no quantity
        // or unit-rate columns.
        var cs = new ColumnSet(f.ContentW);
        cs.Add("No", "", "lineNo", 0.06, align: "right");
        cs.Add("Description", "الوصف", "description", 0.43);
        cs.Add("Excl. VAT", "المبلغ بدون ضريبة", "taxable", 0.17, "money", align: "right");
        cs.Add("VAT %", "نسبة الضريبة", "vatRate", 0.09, align: "right");
        cs.Add("VAT", "الضريبة", "vatAmt", 0.12, "money", align: "right");
        cs.Add("Total", "الإجمالي", "lineTotal", 0.13, "money", align: "right");
        return cs;
    }

    /// <summary>Voucher body: the payment lines.</summary>
    private static ColumnSet PaymentColumns(PaperFormat f)
    {
        // Voucher payment lines carry mode, reference and amount, with empty Arabic headers.
        var cs = new ColumnSet(f.ContentW);
        cs.Add("No", "", "lineNo", 0.08, align: "right");
        cs.Add("Mode", "", "modeName", 0.36);
        cs.Add("Reference", "", "refNo", 0.34);
        cs.Add("Amount", "", "amount", 0.22, "money", align: "right");
        return cs;
    }

    /// <summary>Section summary table on the right: net, VAT and total per section.</summary>
    private static string SectionsBand(DocProfile p, PaperFormat f, GaragePrintSettings.Choice o)
    {
        var e = new Elements(f);
        // The table is 52 % of the content width (66 % on A5), rounded to two places and pinned to
        // the right margin 3 mm into the band. With 190 mm content it is 98.8 mm wide and starts
        // at margin + 91.2 mm.
        double w = Math.Round(f.ContentW * (f.Class == PaperClass.A5 ? 0.66 : 0.52), 2);
        var cs = new ColumnSet(w);
        // Without VAT only section and total remain, at half the width each. groupLabel and the
        // summed columns give the table a total row labelled on the section column.
        cs.Add("Section", "القسم", "label", p.HasVat ? 0.34 : 0.50, groupLabel: "Total · الإجمالي");
        if (p.HasVat)
        {
            cs.Add("Net", "الصافي", "taxable", 0.22, "money", align: "right", groupAggregate: "sum");
            cs.Add("VAT", "الضريبة", "vat", 0.18, "money", align: "right", groupAggregate: "sum");
        }
        cs.Add("Total", "الإجمالي", "total", p.HasVat ? 0.26 : 0.50, "money", align: "right",
            groupAggregate: "sum");
        e.Table("sections[]", f.MarginX + f.ContentW - w, 3, w, cs, f.TablePx,
            Styled(f) ? Brand : null, Styled(f) ? White : null,
            Styled(f) ? Line : null, Styled(f) ? 0.18 : null,
            Styled(f) ? Ink : null, null, null, null, null, null, null);
        return Band("table", null, e);
    }

    /// <summary>Totals, amount in words and summaries: the last page.</summary>
    private static string SummaryBand(DocProfile p, PaperFormat f, bool insurance = false,
        GaragePrintSettings.Choice? o = null, bool detailed = false)
    {
        // y walks down the totals stack, and every row helper advances it by step.
        var e = new Elements(f);
        bool styled = Styled(f);

        // No money: a bare received line with a signature.
        if (!p.HasMoney)
        {
            // Money-less documents get only a receipt sentence and a signature line, placed 10 mm
            // and 8 mm above the foot of the summary height.
            if (styled)
                e.Box(f.MarginX, 2, f.ContentW, f.SummaryH - 4, fill: Pale, stroke: Line, strokePt: 0.18);
            e.Text("Received the goods above in good order and condition.",
                f.MarginX + (styled ? 2 : 0), 5, f.ContentW * 0.6, f.BodyPx - 2,
                color: styled ? Ink : null);
            e.Rule(f.MarginX + (styled ? 2 : 0), f.SummaryH - 10, f.ContentW * 0.32,
                styled ? Line : null, styled ? 0.2 : null);
            e.Text("Receiver's signature", f.MarginX + (styled ? 2 : 0), f.SummaryH - 8,
                f.ContentW * 0.32, f.BodyPx - 3, color: styled ? Muted : null);
            return Band("summary", f.SummaryH, e);
        }

        // Totals stack on the right; amount in words on the left.
        double stackW = f.ContentW * (f.Style == FormatStyle.Modern ? 0.42 : 0.38);
        // The totals stack hugs the right margin: 42 % wide on Modern formats, 38 % otherwise.
        // Vouchers give labels 62 % of it for their longer wording; other types give 52 %.
        double stackX = f.MarginX + f.ContentW - stackW;
        double labelW = stackW * (p.DocType is "RV" or "PV" ? 0.62 : 0.52);
        double valueW = stackW - labelW;
        double y = 2;
        // step is BodyPx x 0.45 + 1.6, e.g. 6.1 mm at BodyPx 10.
        double step = f.BodyPx * 0.45 + 1.6;

        // estimate is keyed on PrintOnly, not on the doc type. It drops the subtotal and discount
        // rows, the TOTALS heading, the payments line and the discount-carrying rows.
        bool estimate = p.PrintOnly;
        // The paid and balance rows appear only on the detailed SI.
        bool paidRows = detailed && p.DocType == "SI";
        // Discount math travels with the document type; the choice decides
        // whether the after-tax rows print.
        bool discCarried = DocDiscountMath.Carries(p.DocType) && !estimate;
        // For a discount-carrying type, a missing choice shows the three after-tax rows, while a
        // choice that hides them gets one rounding row instead. Exactly one of afterShown and
        // afterHidden is true whenever discCarried is.
        bool afterShown = discCarried && (o?.AfterShown ?? true);
        bool afterHidden = discCarried && !(o?.AfterShown ?? true);
        // The card height grows one step per extra row. For example, SummaryH 40 at BodyPx 10 with
        // insurance and the after-tax rows shown gives 36 + 6.1 + 18.3 = 60.4 mm.
        double h = f.SummaryH - 4 + (insurance ? step : 0) + (paidRows ? 2 * step : 0)
            + (afterShown ? 3 * step : 0) + (afterHidden ? step : 0);
        if (estimate)
        {
            // Estimates replace the height outright: at BodyPx 10 it is max(4.5 + 5 x 6.1, 23 + 5
            // + 7 x 0.42) = max(35, 30.94) = 35 mm.
            h = Math.Max(4.5 + 5 * step, 23 + f.BodyPx * 0.5 + (f.BodyPx - 3) * 0.42);
        }
        if (styled)
        {
            e.Box(stackX - 2, y - 1, stackW + 2, h, fill: Soft, stroke: Line, strokePt: 0.18);
            // The TOTALS heading takes a row only on styled, non-estimate paper, so on continuous
            // stock the figures start at y 2.
            if (!estimate) { e.Text("TOTALS", stackX, y, stackW, f.BodyPx - 2, 800, align: "right", color: Brand); y += step; }
        }
        // Vouchers show the received or paid amount, then discount and VAT-adjusted rows that
        // appear only when their when-bindings have values. The discount mode line, an accent rule
        // and the settled total follow; the settled total also depends on a voucher discount.
        if (p.DocType is "RV" or "PV")
        {
            double vs = f.BodyPx - 1.5;
            SummaryRow(p.DocType == "RV" ? "Received" : "Paid", "totals.grandTotal", vs);
            SummaryRow("Discount", "totals.voucherDiscountNet", vs, 400, when: "totals.voucherDiscount");
            SummaryRow("VAT adjusted", "totals.voucherDiscountVat", vs, 400, when: "totals.voucherDiscountVat");
            e.Field("totals.voucherDiscountMode", stackX, y, stackW, vs - 1, 400, align: "right",
                color: styled ? Muted : null, truncate: true);
            y += step;
            y += 1.0;
            e.Rule(stackX, y, stackW, styled ? Accent : null, styled ? 0.35 : null);
            y += 1.5;
            SummaryRow(f.Mono ? "Settled" : "Total settled against invoices", "totals.voucherSettled",
                f.BodyPx + 1, 800, when: "totals.voucherDiscount");
        }
        else
        {
            if (!estimate)
            {
                // The subtotal prints unless a VAT type has a choice that hides the before-tax
                // rows.
                if (!p.HasVat || o is null || o.BeforeShown)
                    SummaryRow("Subtotal", "totals.subtotal", f.BodyPx - 1.5);
                // On insurance invoices the discount label is an expression: 'Less: insurance
                // excess' when insurance.role is INSURER, plain 'Discount' otherwise. The value is
                // still totals.discount.
                if (insurance)
                {
                    e.FormulaText("If(insurance.role == 'INSURER', 'Less: insurance excess', 'Discount')",
                        stackX, y, labelW, f.BodyPx - 1.5, color: styled ? Muted : null);
                    e.Field("totals.discount", stackX + labelW, y, valueW, f.BodyPx - 1.5, 400,
                        align: "right", kind: "money");
                    y += step;
                }
                else
                    SummaryRow("Discount", "totals.discount", f.BodyPx - 1.5);
            }
            if (p.HasVat)
            {
                SummaryRow("Taxable", "totals.taxable", f.BodyPx - 1.5);
                SummaryRow("VAT", "totals.vatTotal", f.BodyPx - 1.5);
                // A choice that hides the after-tax rows still gets a rounding row, shown only
                // when its binding has a value.
                if (afterHidden)
                    ConditionalSummaryRow("Rounding", "totals.roundingLine", f.BodyPx - 1.5);
            }
            y += 1;
            e.Rule(stackX, y, stackW, styled ? Accent : null, styled ? 0.35 : null);
            y += 1.5;
            // This branch writes the grand-total row by hand instead of using SummaryRow because
            // its label is an expression rather than fixed text.
            if (discCarried && !estimate)
            {
                // The label reads "Total" when an after-tax discount follows.
                e.FormulaText("If(totals.afterTaxLine, 'Total', 'Grand Total')", stackX, y,
                    labelW, f.BodyPx + 1, color: styled ? Muted : null);
                e.Field("totals.grandTotal", stackX + labelW, y, valueW, f.BodyPx + 1, 800,
                    align: "right", kind: "money", color: styled ? Brand : null);
                y += step;
            }
            else
                SummaryRow("Grand Total", "totals.grandTotal",
                    f.BodyPx + 1, 800);
            // Each of the three conditional rows advances y even when blank, so their space stays
            // reserved.
            if (afterShown)
            {
                ConditionalSummaryRow("Less: discount (after tax)", "totals.afterTaxLine",
                    f.BodyPx - 1.5);
                ConditionalSummaryRow("Total payable", "totals.payableLine", f.BodyPx + 0.5,
                    800);
                ConditionalSummaryRow("VAT included", "totals.vatIncludedLine",
                    f.BodyPx - 1.5);
            }
            if (insurance)
            {
                e.Field("insurance.excessInvoiceNo", stackX, y, stackW, f.BodyPx - 2.5, 400,
                    "Excess invoice", align: "right", color: styled ? Muted : null,
                    truncate: true);
                y += step;
            }
            if (paidRows)
            {
                e.Text("Paid", stackX, y, labelW, f.BodyPx - 1.5, color: styled ? Muted : null);
                e.Field("totals.paid", stackX + labelW, y, valueW, f.BodyPx - 1.5, 400,
                    align: "right", kind: "money", truncate: true);
                y += step;
                e.Text("Balance due", stackX, y, labelW, f.BodyPx - 1, 700,
                    color: styled ? Brand : null);
                e.Field("totals.balance", stackX + labelW, y, valueW, f.BodyPx - 1, 700,
                    align: "right", kind: "money", color: styled ? Brand : null, truncate: true);
                y += step;
            }
        }
        // Estimates end the stack with full-width figures for the amount approved before and the
        // running job total.
        if (p.DocType == "JCE")
        {
            SummaryInfo("Approved before", "estimate.priorApprovedInclVat");
            SummaryInfo("Job total if approved", "estimate.runningInclVat");
        }

        // ---- Words: bilingual amount line, payment and discount summaries
        double wordsW = f.ContentW - stackW - 4;
        // The words panel matches the totals card, but on SI it grows to hold the four advance
        // rows that start at 34 + BodyPx x 0.5. At BodyPx 10: ph is 7 and step3 is 4.04, so 34 + 5
        // + 12.12 + 4.2 - 2 = 53.32 mm.
        double panelH = h;
        if (p.DocType == "SI")
            panelH = Math.Max(panelH, 34 + f.BodyPx * 0.5 + 3 * ((f.BodyPx - 3) * 0.42 + 1.1) + (f.BodyPx - 3) * 0.6 - 2);
        if (styled)
            e.Box(f.MarginX, 2, wordsW, panelH, fill: Pale, stroke: Line, strokePt: 0.18);
        // The text uses fixed offsets: heading at 4 mm, English words at 10 mm, and Arabic words
        // one half-body plus 2 mm lower. The words come from AmountInWords expressions on
        // totals.grandTotal passed through FormulaText.
        e.Text("AMOUNT IN WORDS", f.MarginX + (styled ? 2 : 0), 4, wordsW - 2, f.BodyPx - 3, 800,
            color: styled ? Brand : null);
        e.FormulaText("AmountInWords(totals.grandTotal, 'en')", f.MarginX + (styled ? 2 : 0), 10,
            wordsW - 2, f.BodyPx - 2.5, color: styled ? Ink : null);
        e.FormulaText("AmountInWords(totals.grandTotal, 'ar')", f.MarginX + (styled ? 2 : 0),
            10 + f.BodyPx * 0.5 + 2, wordsW - 2, f.BodyPx - 2.5, rtl: true, color: styled ? Ink : null);
        // Estimates drop the payments line and move the discounts line up from 28 to 22 mm, into
        // its slot.
        if (!estimate)
            e.Field("doc.paymentSummary", f.MarginX + (styled ? 2 : 0), 22 + f.BodyPx * 0.5,
                wordsW - 2, f.BodyPx - 3, 400, "Payments", color: styled ? Muted : null, truncate: true);
        e.Field("doc.discountSummary", f.MarginX + (styled ? 2 : 0),
            (estimate ? 22 : 28) + f.BodyPx * 0.5, wordsW - 2, f.BodyPx - 3, 400, "Discounts",
            color: styled ? Muted : null, truncate: true);

        // SI carries the advance-deduction rows on the left. step3 = ph x 0.42 + 1.1 spaces them
        // more tightly than the totals stack.
        if (p.DocType == "SI")
        {
            double px = f.MarginX + (styled ? 2 : 0);
            double ph = f.BodyPx - 3;
            double step3 = ph * 0.42 + 1.1;
            double py = 34 + f.BodyPx * 0.5;
            e.Field("doc.advanceRefs", px, py, wordsW - 2, ph, 400, "Advance Tax Invoice",
                color: styled ? Muted : null, truncate: true);
            py += step3;
            e.Field("doc.advanceNet", px, py, wordsW - 2, ph, 400, "Less: Advance", "money",
                color: styled ? Muted : null, truncate: true);
            py += step3;
            e.Field("doc.advanceVat", px, py, wordsW - 2, ph, 400, "Less: VAT on advance", "money",
                color: styled ? Muted : null, truncate: true);
            py += step3;
            e.Field("doc.advanceBalance", px, py, wordsW - 2, ph, 700, "Balance Net Value", "money",
                color: styled ? Ink : null, truncate: true);
        }

        // Estimates declare 0, so Band sizes the band to its content. Other types declare SummaryH
        // plus the after-tax or rounding steps, and Band still raises that to Bottom + 2 if the
        // insurance or paid rows reach lower.
        return Band("summary", estimate ? 0 : f.SummaryH +
            (afterShown ? 3 * step : 0) + (afterHidden ? step : 0), e);

        // Label and value share the same when binding, so both appear or both vanish. The value
        // takes the brand colour only for bold rows on styled paper.
        void SummaryRow(string label, string binding, double size, int weight = 400, string? when = null)
        {
            e.Text(label, stackX, y, labelW, size, weight, color: styled ? Muted : null, when: when);
            e.Field(binding, stackX + labelW, y, valueW, size, weight, align: "right",
                kind: "money", color: styled && weight >= 700 ? Brand : null, when: when);
            y += step;
        }

        // Summary row shown only when its binding has a value; the label
        // and the value share the same condition.
        void ConditionalSummaryRow(string label, string binding, double size, int weight = 400)
        {
            // The label is spliced between single quotes in an If expression, and the labels
            // passed here contain none. The value field is bound directly and stays blank when the
            // binding is empty.
            e.FormulaText($"If({binding}, '{label}', '')", stackX, y, labelW, size,
                color: styled ? (weight >= 700 ? Brand : Muted) : null);
            e.Field(binding, stackX + labelW, y, valueW, size, weight, align: "right",
                kind: "money", color: styled && weight >= 700 ? Brand : null, truncate: true);
            y += step;
        }

        // A labelled money field that spans the whole stack width, right-aligned, taking one step.
        void SummaryInfo(string label, string binding)
        {
            // A labelled figure across the full stack width.
            e.Field(binding, stackX, y, stackW, f.BodyPx - 2, 400, label, "money", align: "right",
                color: styled ? Muted : null, truncate: true);
            y += step;
        }
    }

    /// <summary>
    /// Footer from the choice: bank, terms, remarks, warranty, terms text,
    /// reverse-charge statement, signatures and the received-by line. The
    /// footer is laid out once to measure it, then again inside a box of the
    /// measured height.
    /// </summary>
    private static string FooterBand(DocProfile p, PaperFormat f, GaragePrintSettings.Choice? o)
    {
        // Without a choice the fixed legacy footer is used; everything below reads chips and Gone
        // from o.
        if (o is null) return FooterBandLegacy(p, f);
        var styled = Styled(f);
        var a5 = f.Class == PaperClass.A5;
        double size = f.BodyPx - 3;           // key line face
        // size is 3 points under the body size. step is a fixed 4.6 mm on A5, otherwise BodyPx x
        // 0.42 + 1, e.g. 5.2 mm at BodyPx 10.
        double step = a5 ? 4.6 : f.BodyPx * 0.42 + 1;
        double x0 = f.MarginX + (styled ? 2 : 0);
        // The terms texts are empty unless the terms chip is on, and the terms block runs only
        // when at least one of them is non-empty.
        var termsEn = o.On("terms") ? o.TermsEn : "";
        var termsAr = o.On("terms") ? o.TermsAr : "";

        // Lays the footer into e and returns the content height, which is the last cursor plus 1.
        // The pale box is drawn only when boxH is positive, so the first pass measures without a
        // box and the second draws one at that height. Both passes must lay the same content, or
        // the box and the content disagree.
        double Lay(Elements e, double boxH)
        {
            if (styled && boxH > 0)
                e.Box(f.MarginX, 1, f.ContentW, boxH - 2, fill: Pale, stroke: Line, strokePt: 0.18);
            e.Rule(f.MarginX, 1, f.ContentW, styled ? Line : null, styled ? 0.2 : null);
            double fy = 3;
            // Bank details need a money document, and the terms rows are dropped for print-only
            // documents. Notes and warranty need their chips, and the warranty also needs a garage
            // type.
            if (p.HasMoney && !o.Gone(new[] { "company.bankDetails" }))
            {
                e.Field("company.bankDetails", x0, fy, f.ContentW * 0.56, size,
                    label: "Bank", color: styled ? Muted : null, truncate: true);
                fy += step;
            }
            if (!p.PrintOnly && !o.Gone(new[] { "doc.paymentTermName", "doc.dueDate" }))
            {
                e.Field("doc.paymentTermName", x0, fy, f.ContentW * 0.28, size,
                    label: "Terms", color: styled ? Muted : null, truncate: true);
                e.Field("doc.dueDate", f.MarginX + f.ContentW * 0.31, fy, f.ContentW * 0.25,
                    size, 400, "Due", "date", color: styled ? Muted : null, truncate: true);
                fy += step;
            }
            if (o.On("notes") && !o.Gone(new[] { "doc.notes" }))
            {
                e.Field("doc.notes", x0, fy, f.ContentW * 0.96, size, 400, "Remarks",
                    color: styled ? Ink : null, truncate: true);
                fy += step;
            }
            if (o.On("warranty") && !o.Gone(new[] { "garage.warrantyLine" }) && GaragePrintSettings.Applies(p.DocType))
                { e.Field("garage.warrantyLine", x0, fy, f.ContentW * 0.96, size, color: styled ? Ink : null, truncate: true); fy += step; }
            // Terms text, English then Arabic on the right, each declared at
            // the height of its wrapped lines.
            if (termsEn.Length > 0 || termsAr.Length > 0)
            {
                // A rough wrap estimate: characters per line scale with the width and inversely
                // with size/3, with a floor of 20. With 190 mm and size 7, 294.5 / 2.33 ≈ 126
                // characters, so 300 characters take ceil(2.38) = 3 lines, 3 x LineMm(7) ≈ 9.26
                // mm.
                int charsPerLine = Math.Max(20, (int)(f.ContentW * 1.55 / Math.Max(1.0, size / 3.0)));
                if (termsEn.Length > 0)
                {
                    e.Text(termsEn, x0, fy,
                        f.ContentW - 4, size,
                        color: styled ? Ink : null,
                        height: LineMm(size) * Math.Max(1.0, Math.Ceiling((double)termsEn.Length / charsPerLine)));
                    fy += LineMm(size) * Math.Max(1.0, Math.Ceiling((double)termsEn.Length / charsPerLine)) + 0.8;
                }
                if (termsAr.Length > 0)
                {
                    var termsArH = LineMm(size) * Math.Max(1.0, Math.Ceiling((double)termsAr.Length / charsPerLine));
                    e.Text(termsAr, x0, fy,
                        f.ContentW - 4, size, align: "right",
                        color: styled ? Ink : null, height: termsArH);
                    fy += termsArH + 0.8;
                }
            }
            // Bilingual reverse-charge statement on tax invoices.
            if (p.IsTaxInvoice)
            {
                // The reverse-charge statement prints in English, then in Arabic one step lower.
                // The pair always takes two steps on tax invoices, even when the bindings are
                // empty.
                e.Field("doc.rcmStatement", x0, fy, f.ContentW - 4, size, 700, truncate: true);
                e.Field("doc.rcmStatementAr", x0, fy + step, f.ContentW - 4, size,
                    700, align: "right", rtl: true, truncate: true);
                fy += 2 * step;
            }
            // The customer signature needs a money document and its chip; the advisor signature
            // needs only its chip.
            bool signatures = p.HasMoney && o.On("signatureCustomer");
            bool advisor = o.On("signatureAdvisor");
            if (signatures || advisor)
            {
                // Signature blocks are 36 % of the width on A5 and 28 % elsewhere, and 9.5 or 15
                // mm tall. Images fill the top sigH - 5 mm, the rule sits 4 mm above the block's
                // foot, and its caption starts 0.8 mm below the rule.
                double sigW = f.ContentW * (a5 ? 0.36 : 0.28);
                double sigH = a5 ? 9.5 : 15;
                double lineY = fy + sigH - 4;
                double advisorX = f.MarginX + f.ContentW - sigW;
                if (signatures)
                {
                    // Only styled estimates show the captured approval-signature image above the
                    // customer line.
                    if (p.DocType == "JCE" && styled)
                        e.Image("estimate.approvalSignature", f.MarginX, fy, sigW, sigH - 5, fit: "contain");
                    e.Rule(f.MarginX, lineY, sigW);
                    e.Text("Receiver's Signature", f.MarginX, lineY + 0.8, sigW, size);
                }
                if (advisor)
                {
                    if (styled)
                    {
                        // The stamp sits to the left of the advisor column (26 mm out on full
                        // size, 14 mm on A5), and the signature image is inset 4 mm inside the
                        // column.
                        e.Image("company.stamp", advisorX - (a5 ? 14 : 26), fy,
                            a5 ? 12 : 24, sigH - 5, fit: "contain");
                        e.Image("company.signature", advisorX + 4, fy, sigW - 8, sigH - 5, fit: "contain");
                    }
                    e.Rule(advisorX, lineY, sigW);
                    e.Text("Authorised Signatory", advisorX, lineY + 0.8, sigW, size, align: "right");
                }
                // The cursor moves past the signature block plus one text line for the captions.
                fy += sigH + LineMm(size);
            }
            // Received by / Date line on money documents.
            if (o.On("receivedBy") && p.HasMoney)
            {
                // The received-by line is a 14 % label and a 42 % rule; on garage types the
                // garage.receivedBy name is printed on that rule. A Date label follows 4 mm on,
                // then a 20 % rule. Both rules sit 0.4 mm above one line height below the text
                // top.
                double receivedW = f.ContentW * 0.42;
                e.Text("Received by", x0, fy, f.ContentW * 0.14, size);
                if (GaragePrintSettings.Applies(p.DocType) && !o.Gone(new[] { "garage.receivedBy" }))
                    e.Field("garage.receivedBy", x0 + f.ContentW * 0.15, fy,
                        receivedW - 2, size, weight: 700, color: styled ? Ink : null, truncate: true);
                e.Rule(x0 + f.ContentW * 0.14, fy + LineMm(size) - 0.4, receivedW);
                e.Text("Date", x0 + f.ContentW * 0.14 + receivedW + 4, fy, f.ContentW * 0.07, size);
                e.Rule(x0 + f.ContentW * 0.14 + receivedW + 4 + f.ContentW * 0.07, fy + LineMm(size) - 0.4,
                    f.ContentW * 0.20);
                fy += LineMm(size) + 2.5;
            }
            return fy + 1;
        }
        // Two-pass layout: the probe measures with no box, and footerH takes the larger of the
        // returned cursor and the probe's Bottom + 2. The real pass then draws the box at that
        // height.
        var probe = new Elements(f);
        double footerH = Math.Max(Lay(probe, 0), probe.Bottom + 2);
        var laid = new Elements(f);
        Lay(laid, footerH);
        return Band("footer", footerH, laid);
    }

    private static string FooterBandLegacy(DocProfile p, PaperFormat f)
    {
        var e = new Elements(f);
        bool styled = Styled(f);
        // Print-only documents on A5 get a short footer. For example, BodyPx 10 with money gives 4
        // + 5.2 + 2.94 + 2 = 14.14 mm; every other footer takes FooterH.
        bool narrowPrint = p.PrintOnly && f.Class == PaperClass.A5;
        // Print-only documents on A5 get a footer sized to their few lines.
        double footerH = narrowPrint
            ? 4 + (p.HasMoney ? f.BodyPx * 0.42 + 1 : 0) + (f.BodyPx - 3) * 0.42 + 2
            : f.FooterH;
        if (styled)
            e.Box(f.MarginX, 1, f.ContentW, footerH - 2, fill: Pale, stroke: Line, strokePt: 0.18);
        e.Rule(f.MarginX, 1, f.ContentW, styled ? Line : null, styled ? 0.2 : null);
        double fy = 3;
        // Rows stack from y 3 by BodyPx x 0.42 + 1. Notes always print, labelled Narration on
        // journals.
        if (p.HasMoney)
        {
            e.Field("company.bankDetails", f.MarginX + (styled ? 2 : 0), fy, f.ContentW * 0.56,
                f.BodyPx - 3, label: "Bank", color: styled ? Muted : null, truncate: true);
            fy += f.BodyPx * 0.42 + 1;
        }
        if (!p.PrintOnly)
        {
            e.Field("doc.paymentTermName", f.MarginX + (styled ? 2 : 0), fy, f.ContentW * 0.28,
                f.BodyPx - 3, label: "Terms", color: styled ? Muted : null, truncate: true);
            e.Field("doc.dueDate", f.MarginX + f.ContentW * 0.31, fy, f.ContentW * 0.25,
                f.BodyPx - 3, 400, "Due", "date", color: styled ? Muted : null, truncate: true);
            fy += f.BodyPx * 0.42 + 1;
        }
        e.Field("doc.notes", f.MarginX + (styled ? 2 : 0), fy, f.ContentW * 0.58, f.BodyPx - 3,
            label: p.Family == DocFamily.Journal ? "Narration" : "Remarks", color: styled ? Ink : null,
            truncate: true);
        // The reverse-charge pair is anchored upward from FooterH (two rows and 2 mm above the
        // foot), not from the running cursor. It is skipped on the short print-only footer.
        if (p.HasVat && !narrowPrint)
        {
            double sy = f.FooterH - (f.BodyPx * 0.42 + 1) * 2 - 2;
            e.Field("doc.rcmStatement", f.MarginX, sy, f.ContentW, f.BodyPx - 3, 700);
            e.Field("doc.rcmStatementAr", f.MarginX, sy + f.BodyPx * 0.42 + 1, f.ContentW, f.BodyPx - 3,
                700, align: "right", rtl: true);
        }
        // Signature lines on full-size, non-modern paper: the customer
        // receives, the advisor signs for the business.
        if (f.Style != FormatStyle.Modern && f.Class != PaperClass.A5)
        {
            // Signature lines sit at fixed offsets from FooterH: the rule 9 mm up, the caption 7.5
            // mm up, and the images from 22 or 23 mm up. Here the authorised-signatory side always
            // prints, and only money documents get the receiver's line.
            double sigW = f.ContentW * 0.28;
            double advisorX = f.MarginX + f.ContentW - sigW;
            if (p.HasMoney)
            {
                if (p.DocType == "JCE" && styled) e.Image("estimate.approvalSignature", f.MarginX, f.FooterH - 23, sigW, 14, fit: "contain");
                e.Rule(f.MarginX, f.FooterH - 9, sigW);
                e.Text("Receiver's Signature", f.MarginX, f.FooterH - 7.5, sigW, f.BodyPx - 3);
            }
            if (styled)
            {
                e.Image("company.stamp", advisorX - 26, f.FooterH - 22, 24, 16, fit: "contain");
                e.Image("company.signature", advisorX + 4, f.FooterH - 22, sigW - 8, 14, fit: "contain");
            }
            e.Rule(advisorX, f.FooterH - 9, sigW);
            e.Text("Authorised Signatory", advisorX, f.FooterH - 7.5, sigW, f.BodyPx - 3,
                align: "right");
        }
        // A short print-only footer declares 0, so Band sizes it to its content.
        return Band("footer", narrowPrint ? 0 : f.FooterH, e);
    }

    /// <summary>Footer band on every printed page: print time and page count.</summary>
    private static string? PageStripBand(PaperFormat f)
    {
        // Continuous stock gets no page strip, and Build then ends the band list at the footer.
        if (f.Class == PaperClass.Continuous) return null;
        var e = new Elements(f);
        // The text is 3.5 points under the body size but never below 5.5, so BodyPx 8 still prints
        // at 5.5.
        double size = Math.Max(5.5, f.BodyPx - 3.5);
        double prefixW = f.ContentW * 0.09;
        e.Text("Printed", f.MarginX, 1.5, prefixW, size);
        // NOW() and PAGEOF() are expressions for the print time and the page position; the page
        // text is centred in the 42 %–58 % slice of the width.
        e.FormulaText("NOW()", f.MarginX + prefixW, 1.5, f.ContentW * 0.30, size);
        e.FormulaText("PAGEOF()", f.MarginX + f.ContentW * 0.42, 1.5, f.ContentW * 0.16, size,
            align: "center");
        // The flags are spliced in by text replacement, so they depend on Band emitting exactly
        // "kind": "footer", followed by a space. Any change to that prefix in Band drops them
        // without an error.
        var band = Band("footer", 6, e);
        // Every printed page carries the strip, anchored at the bottom.
        return band.Replace("\"kind\": \"footer\", ",
            "\"kind\": \"footer\", \"repeatOnEveryPage\": true, \"printAtBottom\": true, ");
    }

    /// <summary>
    /// A band whose declared height is raised to at least <paramref name="min"/>;
    /// an unset height stays unset.
    /// </summary>
    internal static string BandOf(string kind, double? declared, Elements e, double? min = null) =>
        Band(kind, declared is null ? null : Math.Max(declared.Value, min ?? 0), e);

    /// <summary>Section-grid column sets, shared with the standard layout.</summary>
    internal static ColumnSet SectionColumnsOf(DocProfile p, PaperFormat f, GaragePrintSettings.Choice o) => SectionColumns(p, f, o);
    /// <summary>
    /// These wrappers let the standard layout reuse the same column sets, and LineColumnsOf always
    /// passes a choice. BandOf above raises a declared height to at least min, so declared 10 with
    /// min 15 gives 15, while a null declared height stays null.
    /// </summary>
    internal static ColumnSet LineColumnsOf(DocProfile p, PaperFormat f, GaragePrintSettings.Choice o) => Columns(p, f, o);

    /// <summary>
    /// A declared height grows to what is laid out (bottom plus 2 mm); an
    /// unset height is left to the renderer.
    /// </summary>
    private static string Band(string kind, double? declared, Elements e)
    {
        // The height is the larger of the declared value and the laid-out Bottom + 2, rounded to
        // two places: declared 30 with Bottom 31.237 gives 33.24. With no declared value, the
        // height key is left out entirely.
        string declaredJson = declared is null
            ? ""
            : $"\"height\": {N(Math.Max(declared.Value, Math.Round(e.Bottom + 2, 2)))}, ";
        // The elements are written through their string form, one element list per band. kind is
        // written without escaping, so it must be a plain word.
        return $"    {{ \"kind\": \"{kind}\", {declaredJson}\"elements\": [\n{e}\n    ] }}";
    }
}
