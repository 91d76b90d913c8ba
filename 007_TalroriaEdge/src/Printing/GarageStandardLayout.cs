/*
 * Turns a document profile, a paper format and the printer's choices into the JSON page template
 * for the Standard layout. The template is a list of bands in print order: top strip, header and
 * title, estimate texts, line tables, totals summary, footer and page strip. Measure runs first
 * over the resolved template data. It records how many wrapped rows each auto-growing text needs,
 * plus the values and image heights the layout depends on, in a PrintFacts record carried on the
 * choice. Build then hands the profile to Gen, which reads those facts so each block reserves the
 * height it was measured at. Widths and sizes in the measuring code mirror those in Gen, so a
 * change to one side needs the same change on the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talroria.Contracts;
using Talroria.Edge.Domain;
namespace Talroria.Edge.Printing
{
    /// <summary>
    /// The Standard voucher layout: the title takes the right-hand column of the first row and the
    /// company block fills the rest, the parties sit under it, and the money block stacks every line
    /// that applies to the document. One column grid for line items, discount, tax and stock alike;
    /// one total bar.
    /// </summary>
    public static class GarageStandardLayout
    {
        /// <summary>
        /// Fixed ink colours at class level. Inside Gen, properties with the same names hide these,
        /// so Gen's drawing takes every colour from the chosen design.
        /// </summary>
        const string Ink = "#111111";
        const string Muted = "#555555";
        const string Hair = "#b8b8b8";
        const string Rule = "#222222";
        const string Shade = "#f0f0f0";
        const string Shade2 = "#e2e2e2";
        const string White = "#ffffff";

        /// <summary>Whether a document on this paper prints with the Standard layout.</summary>
        public static bool Uses(DocProfile p, PaperFormat f) =>
            f.Class != PaperClass.Continuous && p.Family is DocFamily.Voucher or DocFamily.Tax or DocFamily.Stock;

        /// <summary>Rows a text takes at a width.</summary>
        public static int LinesOf(string text, double widthMm, double size, bool bold = false)
        {
            // Empty, null or blank text takes no rows, so a block measured with a 0 floor can
            // vanish. Any other text counts at least one row.
            if (string.IsNullOrWhiteSpace(text)) return 0;
            // Widths arrive in millimetres but are measured in points: 72 points to the inch over
            // 25.4 mm, so 50 mm is about 141.7 pt.
            double widthPt = widthMm * 72.0 / 25.4;
            int lines = 0;
            // Each newline starts a new paragraph, and each paragraph counts at least one row even
            // when it is empty, so a blank line between paragraphs still takes a row.
            foreach (string para in text.Split('\n'))
            {
                // line holds the words placed on the current row so far; count starts at 1 for the
                // paragraph's first row.
                string line = ""; int count = 1;
                // Runs of spaces are dropped, so words are the only units measured and a single
                // word never breaks across rows.
                foreach (string word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // The candidate row is the current row plus this word, joined by one space.
                    string test = line.Length == 0 ? word : line + " " + word;
                    // The first word of a row is always accepted, even when it is wider than the
                    // column, so an overlong word takes one row of its own. Any later word joins
                    // the row if the candidate fits, or else starts a new row.
                    if (line.Length == 0 || Measurer.TextWidthPt(test, size, bold: bold) <= widthPt) line = test;
                    else { count++; line = word; }
                }
                // The paragraph's rows are added to the running total for the whole text.
                lines += count;
            }
            // Any non-blank text already yields at least one row; the floor holds the result at 1
            // in every case that reaches here.
            return Math.Max(1, lines);
        }

        /// <summary>
        /// A canvas used only to measure text widths in points. LinesOf, the header contact rows
        /// and the info cells all share it, so they measure alike.
        /// </summary>
        private static readonly PdfCanvas Measurer = new PdfCanvas(595.28, 841.89);

        /// <summary>
        /// Every measured length the Standard's template prints with, so the build and the render
        /// agree on what is measured.
        /// </summary>
        /// <param name="Values">Resolved text values of the header and cell fields.</param>
        /// <param name="HeaderImageH">The chosen design's header band, in millimetres - zero when there is none.</param>
        /// <param name="HeaderEvery">The header image repeats on every page.</param>
        /// <param name="HeaderMode">off / row / replace - the header image's place on the page.</param>
        /// <param name="AllocationJobs">An allocation carries a job card or plate.</param>
        /// <param name="Est">Estimate letter fields a job-card estimate carries; null on every other profile.</param>
        public sealed record PrintFacts(
            int CompanyNameLines = 1, int CompanyAddressLines = 1, int PartyAddressLines = 1, int NotesLines = 0, int ComplaintLines = 1,
            bool HasLogo = true, bool HasAllocations = true,
            int TermsEnLines = 0, int TermsArLines = 0, int WordsEnLines = 1, int WordsArLines = 1,
            IReadOnlyDictionary<string, int>? Lines = null,
            IReadOnlyDictionary<string, string>? Values = null,
            double HeaderImageH = 0, double FooterImageH = 0,
            bool HeaderEvery = false,
            string HeaderMode = "off",
            int RemarksEnLines = 0, int RemarksArLines = 0,
            bool NextService = false,
            bool AllocationJobs = false,
            EstimateTextFacts? Est = null);

        /// <summary>Printed words a job-card estimate adds.</summary>
        public sealed record EstimateTextFacts(int AttentionLines, bool Intro, bool Scope, bool Terms, bool ShowStamp, bool ShowSignature, bool ShowCustomerSignature);

        /// <summary>
        /// The measured values the build asks about, measured once instead of on each of the
        /// auto-growing text blocks during the build.
        /// </summary>
        public static PrintFacts Measure(TemplateData data, PaperFormat f, GaragePrintSettings.Choice? choice = null)
        {
            // Resolves a data path to text. A missing or null value becomes empty, which LinesOf
            // counts as zero rows.
            string S(string path) => data.Resolve(path)?.ToString() ?? "";
            // The same Metrics Gen uses, so the sizes measured here match those the blocks print
            // with.
            var m = new Metrics(f);
            // The company text column beside the title block, narrowed for the logo only when the
            // data has one.
            double headerLeft = HeaderLeftW(f, S("company.logo").Length > 0);
            // partyW is a half-column party block less its label column and padding: for a 190 mm
            // A4 column, (190 - 3) / 2 - 21 - 3 = 69.5 mm. vehicleW is a half column less 3 mm,
            // which gives 90.5 mm there.
            double partyW = (f.ContentW - 3) / 2 - m.LabelW - 3,
                   vehicleW = (m.A5 ? (f.ContentW - 3) / 2 : (f.ContentW - 3) / 2) - 3;
            // Keys are the exact paths Gen looks up through Ln, where a missing key reads as one
            // row.
            var lineFacts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Full-width vehicle lines are measured with their printed label in front, because the
            // field prints the label before the value. Each result is held to 1 to 3 rows.
            foreach (var (path, label, bold) in new[] {
                ("vehicle.makeModel", "Vehicle: ", true), ("vehicle.driver", "Driver: ", true),
                ("garage.technicians", "Technicians: ", false), ("garage.insuranceLine", "Insurance: ", false),
                ("vehicle.vin", "VIN: ", false), ("garage.checkIn", "Check-in: ", false),
                ("garage.checkOut", "Check-out: ", false), ("garage.promised", "Promised: ", false),
                ("garage.advisor", "Advisor: ", false)})
                lineFacts[path] = Math.Clamp(LinesOf(label + S(path), vehicleW, m.Val - 0.5, bold), 1, 3);
            // Width of one vehicle detail cell: the whole width on A5, where cells stack one per
            // row, and half of it less 1 mm on A4.
            double cellW = m.A5 ? vehicleW : vehicleW / 2 - 1;
            // The same fields are measured again at cell width. They are stored under the path
            // with an "@cell" suffix, so VehicleBlock can size each row of cells by its tallest
            // member.
            foreach (var (path, label) in new[] {
                ("vehicle.vin", "VIN: "), ("vehicle.km", "Odometer in (km): "), ("garage.odometerOut", "Odometer out: "),
                ("vehicle.jobNo", "Job Card: "), ("garage.checkIn", "Check-in: "), ("garage.checkOut", "Check-out: "),
                ("garage.promised", "Promised: "), ("garage.advisor", "Advisor: "), ("garage.bay", "Bay: "),
                ("garage.fuelIn", "Fuel in: "), ("garage.fuelOut", "Fuel out: ")})
                lineFacts[path + "@cell"] = Math.Clamp(LinesOf(label + S(path), cellW, m.Val - 0.5), 1, 3);
            // Image heights come only from the chosen profile's image settings. With no choice or
            // no images, both stay zero and no image band is built.
            var images = choice?.Profile?.Images;
            // The height is zero when the header mode is off, which also makes HeaderMode come out
            // as "off" further down.
            double headerImageH = images is { HeaderMode: not "off" }
                ? ImageSize.HeightMm(S("company.headerImage"), f.ContentW, m.A5 ? 22 : 28) : 0;
            // The footer image height is measured only when the profile turns the footer on.
            double footerImageH = images is { FooterOn: true }
                ? ImageSize.HeightMm(S("company.footerImage"), f.ContentW, m.A5 ? 18 : 22) : 0;
            // Resolved text of these paths. It lets Gen measure contact and info-cell widths from
            // the real values, and lets Build take a resolved document title.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Every path is stored, even when it resolves to empty text, so Gen finds a value for
            // each key it asks about.
            foreach (string p in new[] {
                "company.phone", "company.email", "company.website", "doc.salesmanName", "doc.currency",
                "doc.paymentTermName", "doc.lpoNo", "doc.lpoDate", "doc.manualRef", "doc.location",
                "doc.deliveryRefs", "doc.sourceRefs", "doc.title", "doc.titleAr", "doc.numberLabel"})
                values[p] = S(p);
            // The amount-in-words column's inner text width, matching SummaryBand: content width
            // less the rounded totals stack, the 3 mm gap and 3 mm of padding. For a 190 mm A4
            // column: 190 - 79.8 - 3 - 3 = 104.2 mm.
            double summaryW = f.ContentW - Math.Round(f.ContentW * (m.A5 ? 0.5 : 0.42), 2) - 3 - 3;
            // Bank lines print at nearly full width. On A5, 8 mm is held back, where FooterBand
            // puts a "Bank" label before the first printed line.
            foreach (string p in new[] { "bank.l1", "bank.l2", "bank.l3" })
                lineFacts[p] = Math.Clamp(LinesOf(S(p), f.ContentW - 3 - (m.A5 ? 8 : 0), m.Small), 1, 3);
            // Advance and stage references print inside the totals stack, so they are measured at
            // the stack width less its padding, with their printed label in front.
            lineFacts["doc.advanceRefs"] = Math.Clamp(LinesOf("Advance Tax Invoice: " + S("doc.advanceRefs"), f.ContentW * (m.A5 ? 0.5 : 0.42) - 3, m.Small), 1, 3);
            // Stage references may take up to four rows, one more than advance references.
            lineFacts["doc.stageRefs"] = Math.Clamp(LinesOf("Stage invoices: " + S("doc.stageRefs"), f.ContentW * (m.A5 ? 0.5 : 0.42) - 3, m.Small), 1, 4);
            // Advance against is measured at the party value width and held to 1 to 3
            // rows.
            lineFacts["doc.advanceAgainst"] = Math.Clamp(LinesOf("Advance against: " + S("doc.advanceAgainst"), partyW, m.Val - 0.5), 1, 3);
            // Payment and discount summaries sit under the amount in words and share its width.
            lineFacts["doc.paymentSummary"] = Math.Clamp(LinesOf("Payments: " + S("doc.paymentSummary"), summaryW, m.Small), 1, 4);
            lineFacts["doc.discountSummary"] = Math.Clamp(LinesOf("Discounts: " + S("doc.discountSummary"), summaryW, m.Small), 1, 4);
            // Company name and address are measured at the header text width. The name is bold and
            // capped at four rows, the address at three.
            int nameLines = Math.Clamp(LinesOf(S("company.name"), headerLeft, m.Name, bold: true), 1, 4);
            int addrLines = Math.Clamp(LinesOf(S("company.address"), headerLeft, m.Small), 1, 3);
            // The party address is measured at the party value width and may take up to four rows.
            int partyLines = Math.Clamp(LinesOf(S("party.address"), partyW, m.Val), 1, 4);
            // Notes may measure zero rows, so an empty note reserves no space; at most six rows
            // are kept.
            int notesLines = Math.Clamp(LinesOf(S("doc.notes"), f.ContentW - 6, m.Small), 0, 6);
            // Complaints are measured at the party value width and held to 1 to 3 rows.
            int complaintLines = Math.Clamp(LinesOf(S("garage.complaints"), partyW, m.Val), 1, 3);
            // Only whether a logo path resolved to text is kept.
            bool logo = S("company.logo").Length > 0;
            // The allocation table prints only when its table exists and has rows.
            bool hasAlloc = data.Tables.TryGetValue("allocations[]", out var alloc) && alloc.Count > 0;
            // Terms rows are not clamped. Without a choice there are no terms and both counts are
            // zero.
            int enLines = choice == null ? 0 : LinesOf(choice.TermsEn, f.ContentW - 6, m.Small);
            int arLines = choice == null ? 0 : LinesOf(choice.TermsAr, f.ContentW - 6, m.Small);
            // Words in both languages are measured at the words column width, at the size
            // SummaryBand prints them, one to four rows.
            int wordsEnL = Math.Clamp(LinesOf(S("totals.amountInWordsEn"), summaryW, m.Val - 0.5), 1, 4);
            int wordsArL = Math.Clamp(LinesOf(S("totals.amountInWordsAr"), summaryW, m.Val - 0.5), 1, 4);
            var lines = lineFacts; var vals = values;
            double headerH = headerImageH, footerH = footerImageH;
            // The header image repeats on every page only when the profile says "every".
            bool headerEvery = images?.HeaderPages == "every";
            // HeaderMode keeps the profile's mode only when an image was actually sized. The
            // null-forgiving operator holds because a non-zero height requires images to be
            // non-null.
            string headerMode = headerImageH > 0 ? images!.HeaderMode : "off";
            // Default remarks are measured only when the document has no notes of its own. With
            // notes present, both counts are zero.
            int remarksEn = S("doc.notes").Length > 0 ? 0 : Math.Clamp(LinesOf(S("print.remarksEn"), f.ContentW - 6, m.Small), 0, 4);
            int remarksAr = S("doc.notes").Length > 0 ? 0 : Math.Clamp(LinesOf(S("print.remarksAr"), f.ContentW - 6, m.Small), 0, 4);
            // Only whether the next-service line has text is kept.
            bool nextSvc = S("nextService.line").Length > 0;
            // Null unless the data carries an estimateText map.
            EstimateTextFacts? est = MeasureEstimateText(data, f, m);
            // Arguments follow the PrintFacts parameter order by position, so a new parameter must
            // go in at the same place here. The last but one flag is true when any allocation row
            // has a non-empty job number or plate string, and that switches AllocationCols to its
            // wider set.
            return new PrintFacts(nameLines, addrLines, partyLines, notesLines, complaintLines, logo,
                hasAlloc, enLines, arLines, wordsEnL, wordsArL, lines, vals, headerH, footerH, headerEvery, headerMode,
                remarksEn, remarksAr, nextSvc, data.Tables.TryGetValue("allocations[]", out var al) && al.Any(r => (r.TryGetValue("jobNo", out var j) && j is string j2 && j2.Length > 0) || (r.TryGetValue("plate", out var p) && p is string p2 && p2.Length > 0)), est);
        }

        /// <summary>
        /// Reads the estimate's print texts from the resolved "estimateText" map into the flags Gen
        /// needs.
        /// </summary>
        static EstimateTextFacts? MeasureEstimateText(TemplateData data, PaperFormat f, Metrics m)
        {
            // Any other shape or a missing value means no estimate text, and Gen then prints no
            // estimate bands.
            if (data.Resolve("estimateText") is not IReadOnlyDictionary<string, object?> et)
                return null;
            // A missing key or a null value reads as empty text.
            string S(string key) => et.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";
            // A toggle counts as on unless its value reads "No" in any letter case. A missing key
            // or a null value leaves it on.
            bool B(string key) => !et.TryGetValue(key, out var v) ||
                !string.Equals(v is null ? null : v.ToString(), "No", StringComparison.OrdinalIgnoreCase);
            // An intro, scope or terms block prints only when its table has at least one row.
            bool Rows(string table) => data.TableRows(table).Count > 0;
            string att = S("attention");
            // Attention takes zero rows when empty, otherwise one to six rows at nearly the full
            // content width.
            return new EstimateTextFacts(
                att.Length == 0 ? 0 : Math.Clamp(LinesOf("Attention: " + att, f.ContentW - 3, m.Val), 1, 6),
                Rows("estIntro[]"), Rows("estScope[]"), Rows("estTerms[]"),
                B("showStamp"), B("showSignature"), B("showCustomerSignature"));
        }

        /// <summary>The header's text column (left of the right-hand title block).</summary>
        static double HeaderLeftW(PaperFormat f, bool hasLogo)
        {
            // Built from the paper format alone, so Measure can call it before any Gen exists.
            var m = new Metrics(f);
            // For a 190 mm A4 column with RightFrac 0.40, this is 190 - 76 - 4 = 110 mm, or 81 mm
            // once a 26 mm logo and its pad are taken off.
            double right = f.ContentW - f.ContentW * m.RightFrac - 4; // 4 = the title block's left pad
            return right - (hasLogo ? m.LogoW + 3 : 0);              // 3 = the logo's right pad
        }

        /// <summary>Builds the template JSON for a document on a paper format.</summary>
        public static string Build(DocProfile p, PaperFormat f, GaragePrintSettings.Choice choice, bool insurance)
        {
            // A null choice falls back to the standard choice for the document type and tax
            // setting.
            choice ??= GaragePrintSettings.StandardChoice(p.DocType, p.IsTaxInvoice);
            // An advance invoice takes its title from the resolved values when it has one.
            if (p.AdvanceTaxInvoice)
            {
                // A non-empty resolved doc.title wins; otherwise the fixed advance title is used.
                // The Arabic title follows the same rule with doc.titleAr.
                string title = choice.Facts?.Values is { } fv && fv.TryGetValue("doc.title", out var rt) && rt.Length > 0
                    ? rt : "TAX INVOICE (ADVANCE)";
                string titleAr = choice.Facts?.Values is { } fv2 && fv2.TryGetValue("doc.titleAr", out var ra) && ra.Length > 0
                    ? ra : "فاتورة ضريبية (دفعة مقدمة)";
                p = p with { TitleEn = title, TitleAr = titleAr };
            }
            // A stage invoice (STI) takes its resolved title when one exists; its Arabic title
            // changes only when a resolved one is present. Records are copied with "with", so p
            // becomes a new profile and the caller's instance is left as it was.
            if (p.DocType == "STI" && choice.Facts?.Values is { } stageFacts
                && stageFacts.TryGetValue("doc.title", out var stageTitle) && stageTitle.Length > 0)
                p = p with { TitleEn = stageTitle, TitleAr = stageFacts.TryGetValue("doc.titleAr", out var a) && a.Length > 0 ? a : p.TitleAr };
            // A fresh Gen for each call, so no layout state carries over between builds.
            return new Gen(p, f, choice, insurance).Build();
        }

        /// <summary>
        /// Sizes per paper class. Font sizes go to TemplateFactory.LineMm and to the measurer;
        /// LogoW, LogoH and LabelW are millimetres, since they are added to millimetre positions.
        /// </summary>
        private sealed class Metrics
        {
            public Metrics(PaperFormat f) => A5 = f.Class == PaperClass.A5;
            public bool A5 { get; }
            public double Name => A5 ? 11 : 14;       // company name
            public double Title => A5 ? 12 : 15;      // document title
            public double Val => A5 ? 8 : 9;          // party & vehicle values
            public double Small => A5 ? 8 : 7.5;      // addresses, bank, terms, signatures
            public double Cap => A5 ? 8 : 6.5;        // block captions
            public double RightFrac => A5 ? 0.42 : 0.40;
            public double LogoW => A5 ? 18 : 26;
            public double LogoH => A5 ? 14 : 20;
            public double LabelW => A5 ? 22 : 21;     // party/vehicle side-by-side label column
            /// <summary>
            /// A row step is one line at the given size plus a fixed gap of 0.9 mm on A4 and 0.7 mm
            /// on A5.
            /// </summary>
            public double Step(double size) => TemplateFactory.LineMm(size) + (A5 ? 0.7 : 0.9);
        }

        /// <summary>One page layout for every voucher and stock document.</summary>
        private sealed class Gen(DocProfile p, PaperFormat f, GaragePrintSettings.Choice o, bool insurance)
        {
            /// <summary>
            /// m holds the sizes for this paper. facts falls back to a fresh PrintFacts when the
            /// choice was built without measuring, so every count then takes its record default.
            /// </summary>
            private readonly Metrics m = new(f);
            private readonly PrintFacts facts = o.Facts ?? new PrintFacts();
            /// <summary>
            /// x0 is the left content edge and W the content width; every block places itself
            /// relative to these.
            /// </summary>
            private readonly double x0 = f.MarginX, W = f.ContentW;

            /// <summary>
            /// The printer's chosen design - colours, weights and the decorations each layout carries.
            /// </summary>
            private readonly bool detailed = TemplateFactory.IsDetailed(p, f, o); // a fixed-field invoice that wants the article grid
            /// <summary>
            /// The design is looked up from the choice; the colour properties below read from it.
            /// </summary>
            private readonly PrintDesign d = GaragePrintDesigns.Get(o.Design);
            private string Ink => d.Ink;
            private string Muted => d.Muted;
            private string Hair => d.Hair;
            private string Rule => d.Frame;
            private string Shade => d.Soft;
            private string Shade2 => d.Tint2;
            /// <summary>
            /// Em switches the Selmetix variants: rounded cards, labels over values, no frame rules
            /// and larger titles.
            /// </summary>
            private bool Em => d.Layout == PrintLayout.Selmetix;

            /// <summary>Selmetix prints larger titles.</summary>
            private double TitleSize => Em ? (m.A5 ? 15 : 20) : m.Title;

            /// <summary>
            /// Draws a plain outline only on boxed designs, and never on Selmetix, where Card draws
            /// its own.
            /// </summary>
            private void Frame(Elements e, double x, double y, double w, double h)
            {
                if (d.Boxed && !Em) e.Box(x, y, w, h, null, Rule, 0.25);
            }

            /// <summary>Every card that carries its own fill or whose corners vary by design.</summary>
            private void Card(Elements e, double x, double y, double w, double h, string? fill = null, int mark = -1)
            {
                // Outside Selmetix a card is just a frame. In Selmetix it is a rounded box at the
                // design radius; with a fill and a recorded element mark, BoxAt is called with
                // that mark instead of Box.
                if (!Em) { Frame(e, x, y, w, h); return; }
                if (fill != null && mark >= 0) e.BoxAt(mark, x, y, w, h, fill, Rule, 0.25, d.Radius);
                else e.Box(x, y, w, h, fill, Rule, 0.25, d.Radius);
            }

            /// <summary>The printer's "Document detail" choice.</summary>
            private bool Gone(params string[] paths) => o.Gone(paths);
            /// <summary>Printed rows a measured fact holds.</summary>
            private int Ln(string path) => facts.Lines != null && facts.Lines.TryGetValue(path, out var n) ? n : 1;

            /// <summary>
            /// Whether the printer's detail chip is on; chips gate optional fields throughout the
            /// layout.
            /// </summary>
            private bool On(string chip) => o.On(chip);

            /// <summary>A receipt, payment, advice or journal.</summary>
            private bool IsVoucher => p.Family == DocFamily.Voucher;
            /// <summary>
            /// A CONTRA document counts as a journal whatever its family.
            /// </summary>
            private bool IsJournal => p.Family == DocFamily.Journal || p.DocType == "CONTRA";
            /// <summary>Voucher or journal - a single-column, no-tax layout.</summary>
            private bool Plain => IsVoucher || IsJournal;
            /// <summary>The document type prints a vehicle block and its vehicle fields are not hidden.</summary>
            private bool HasCar => GarageVehiclePrint.Carries(p.DocType) && !Gone("vehicle.display", "vehicle.plate", "vehicle.driver");

            /// <summary>
            /// Assembles the template JSON by hand. Each band is followed by a comma and newline,
            /// and the page strip comes last without one, so the array stays valid. The order of
            /// the appends is the band order on the page.
            /// </summary>
            public string Build()
            {
                var s = new System.Text.StringBuilder();
                s.Append("{\n  \"pageSize\": ").Append(f.PageSizeJson).Append(',');
                // Selmetix has no top margin, so its colour strip meets the paper edge. Left and
                // right margins are zero; every element is placed from x0, the format's margin,
                // and the strip spans the sheet from 0.
                s.Append("\n  \"margins\": { \"top\": ").Append(TemplateFactory.N(Em ? 0 : (m.A5 ? 8 : 10))).Append(", \"right\": 0, \"bottom\": ").Append(TemplateFactory.N(m.A5 ? 6 : 8)).Append(", \"left\": 0 },");
                s.Append("\n  \"bands\": [\n");
                // The strip comes first, so it sits above every other header band.
                if (Em) s.Append(StripBand()).Append(",\n");
                // Header image bands come before the company header.
                foreach (var imageBand in ImageBands()) s.Append(imageBand).Append(",\n");
                s.Append(HeaderBand()).Append(",\n");
                foreach (var estBand in EstimateTopBands()) s.Append(estBand).Append(",\n");
                // The first table after an estimate's intro text is kept apart from it.
                bool keep = Est is { Intro: true };
                // keep is true only for the first table band, so only that one is marked to stay
                // apart from the intro text before it.
                foreach (var band in TableBands())
                {
                    s.Append(keep ? KeepApart(band) : band).Append(",\n");
                    keep = false;
                }
                // Documents without money get no summary band.
                if (HasMoneyTotals) s.Append(SummaryBand()).Append(",\n");
                foreach (var estBand in EstimateBottomBands()) s.Append(estBand).Append(",\n");
                s.Append(FooterBand()).Append(",\n");
                string? footerImage = FooterImageBand();
                if (footerImage != null) s.Append(footerImage).Append(",\n");
                // The page strip closes the array and is the only band appended without a trailing
                // comma.
                s.Append(PageStrip());
                s.Append("\n  ]\n}");
                return s.ToString();
            }

            /// <summary>The colour strip across the top of every page.</summary>
            private string StripBand()
            {
                // Fills the full page width, margins included, with 48 slices whose colours run
                // from the start colour to the accent.
                var e = new Elements(f);
                // On a 210 mm sheet each slice is 210 / 48 = 4.375 mm.
                double full = W + 2 * x0, wMm = full / 48;
                string from = d.StripFrom ?? d.Accent2;
                for (int i = 0; i < 48; i++)
                {
                    // Dividing by 47 makes the first slice exactly the start colour and the last
                    // exactly the accent.
                    string c = GaragePrintDesigns.Lerp(from, d.Accent, i / 47.0);
                    // Each slice is 0.25 mm wider than its step, so neighbours overlap and no gap
                    // shows between them.
                    e.Box(i * wMm, 0, wMm + 0.25, m.A5 ? 1.2 : 1.6, c, c, 0.05);
                }
                // The repeat flag is added by rewriting the band's JSON text, so this relies on
                // BandOf writing the kind exactly as the searched text.
                return TemplateFactory.BandOf("header", 0, e, m.A5 ? 6 : 8)
                    .Replace("\"kind\": \"header\", ", "\"kind\": \"header\", \"repeatOnEveryPage\": true, ");
            }

            /// <summary>
            /// The chosen design's own header image, across the content column, keeping its aspect.
            /// </summary>
            private IEnumerable<string> ImageBands()
            {
                // Yields one band or none; a zero height from Measure means the design has no
                // header image.
                if (facts.HeaderImageH > 0)
                {
                    var e = new Elements(f);
                    // The image is bound by path and centred in a box of the measured height
                    // across the content width.
                    e.Image("company.headerImage", x0, 0, W, facts.HeaderImageH, searchOnly: true, "center");
                    // The band is 2 mm taller than the image, which separates it from the next
                    // band.
                    string band = TemplateFactory.BandOf("header", 0, e, facts.HeaderImageH + 2);
                    // When the image repeats, the flag is added by rewriting the band JSON, as in
                    // StripBand.
                    yield return facts.HeaderEvery
                        ? band.Replace("\"kind\": \"header\", ", "\"kind\": \"header\", \"repeatOnEveryPage\": true, ")
                        : band;
                }
            }

            /// <summary>The chosen design's footer image, anchored to every sheet's foot when it has one.</summary>
            private string? FooterImageBand()
            {
                // No measured height means no footer image band, and Build then appends nothing.
                if (facts.FooterImageH <= 0) return null;
                var e = new Elements(f);
                // The image starts 0.6 mm below the band top, inside a band 1.6 mm taller than the
                // image.
                e.Image("company.footerImage", x0, 0.6, W, facts.FooterImageH, searchOnly: true, "center");
                string band = TemplateFactory.BandOf("footer", 0, e, facts.FooterImageH + 1.6);
                // The footer image repeats and is pinned to the bottom of each sheet.
                return band.Replace("\"kind\": \"footer\", ", "\"kind\": \"footer\", \"repeatOnEveryPage\": true, \"printAtBottom\": true, ");
            }

            /// <summary>Voucher family has no money down its spine.</summary>
            private bool HasMoneyTotals => p.HasMoney;

            /// <summary>
            /// Lays out the first-page header: company identity on the left and the title with
            /// number and dates on the right, or centred or in a banner by design. Below come the
            /// info cells, party and vehicle blocks, insurance block and amount banner. hy tracks
            /// the bottom of the company column and titleBottom that of the title column; the
            /// header continues below the lower of the two.
            /// </summary>
            private string HeaderBand()
            {
                var e = new Elements(f);
                var layout = d.Layout;
                bool center = layout == PrintLayout.Centered;
                // Centered and Strip designs print the document fields as a strip of cells under
                // the header rule, rather than beside the title.
                bool stacked = layout is PrintLayout.Centered or PrintLayout.Strip;
                string? align = center ? "center" : null;

                // A "replace" header image carries the identity by itself.
                bool replace = facts.HeaderMode == "replace" && facts.HeaderImageH > 0;
                // With a replace-mode header image, no logo is drawn and neither are the address
                // and contact lines below; only the name, the Arabic name and the TRN remain, in
                // small type.
                bool logo = !replace && facts.HasLogo && !Gone("company.logo");
                // Title column width, rounded the same way as in HeaderLeftW, so the measured
                // header text width matches the drawn one.
                double rightW = Math.Round(W * m.RightFrac, 2); // title block's right column
                double rx = x0 + W - rightW;
                // Centred designs give the company text the full width; otherwise it stops 4 mm
                // short of the title column.
                double textW = center ? W : W - rightW - 4;     // company text
                double top = 0;
                // Banner design: a filled accent bar across the top carries both titles, and
                // everything else starts 2.5 mm below it.
                if (layout == PrintLayout.Banner)
                {
                    double bandH = TemplateFactory.LineMm(m.Title) + 2.2;
                    e.Box(x0, 0, W, bandH, d.Accent, d.Accent, 0.1);
                    e.Text(p.TitleEn, x0 + 2, 1.1, W * 0.55, m.Title, 800, color: White);
                    e.Text(p.TitleAr, x0 + W * 0.45, 1.1, W * 0.55 - 2, m.Title, 800, "right", color: White);
                    top = bandH + 2.5;
                }
                // Only a side-by-side logo takes width from the company text; a centred logo sits
                // above it instead.
                double logoAlloc = logo && !center ? m.LogoW + 3 : 0;  // logo + gap, only when side by side
                double hx = x0 + logoAlloc;                     // company text shares the row with the logo
                double tw = textW - logoAlloc;
                double hy = top;

                if (logo)
                {
                    // A centred logo is placed in the middle and pushes the name down; side by
                    // side it only sits at the left.
                    if (center) { e.Image("company.logo", x0 + (W - m.LogoW) / 2, hy, m.LogoW, m.LogoH, searchOnly: true, "center"); hy += m.LogoH + 1; }
                    else e.Image("company.logo", x0, hy, m.LogoW, m.LogoH, searchOnly: true, "left");
                }

                // Reserves the name's measured rows, so a two-row name pushes the lines below it
                // down.
                double nameH = facts.CompanyNameLines * TemplateFactory.LineMm(m.Name);
                // In replace mode the name prints small and without a fixed height, since the
                // image carries the identity.
                e.Field("company.name", hx, hy, tw, replace ? m.Val + 1 : m.Name, 800, align: align, color: Ink, height: replace ? null : nameH, wrap: false);
                hy += replace ? TemplateFactory.LineMm(m.Val + 1) + 0.5 : nameH + 0.5;

                if (!Gone("company.nameAr"))
                {
                    // The Arabic name prints one size step below the English: on A4, 14 - 2.5 =
                    // 11.5.
                    double h = replace ? m.Val : m.Name - 2.5;
                    e.Field("company.nameAr", hx, hy, tw, h, 700, align: center ? "center" : "left", rtl: true, color: Ink, wrap: false);
                    hy += TemplateFactory.LineMm(h) + 0.5;
                }

                if (!replace && !Gone("company.address"))
                {
                    // The address reserves its measured rows.
                    double h = facts.CompanyAddressLines * TemplateFactory.LineMm(m.Small);
                    e.Field("company.address", hx, hy, tw, m.Small, 400, align: align, color: Muted, height: h, wrap: false);
                    hy += h + 0.6;
                }

                // The Arabic address appears only on builds with measured facts, and takes a
                // single row.
                if (!replace && o.Facts != null && !Gone("company.addressAr"))
                {
                    e.Field("company.addressAr", hx, hy, tw, m.Small, 400, align: center ? "center" : "left", rtl: true, color: Muted, wrap: false);
                    hy += TemplateFactory.LineMm(m.Small) + 0.6;
                }

                // Contact entries in print order; each is skipped when the printer hides it or a
                // replace header is in use.
                var contacts = new List<(string path, string label)>();
                if (!replace && !Gone("company.phone")) contacts.Add(("company.phone", "Tel"));
                if (!replace && !Gone("company.email")) contacts.Add(("company.email", "E-mail"));
                if (!replace && !Gone("company.website")) contacts.Add(("company.website", "Web"));
                // A centred header spreads the contacts over equal columns on one row.
                if (center && contacts.Count > 0)    // the contact strip under a centred header
                {
                    double colW = tw / contacts.Count;
                    for (int i = 0; i < contacts.Count; i++)
                        e.Field(contacts[i].path, hx + i * colW, hy, colW, m.Small, 400, contacts[i].label, align: "center", wrap: false, color: Muted);
                    hy += TemplateFactory.LineMm(m.Small) + 0.5;
                    contacts.Clear();                // don't also render the rows below
                }
                // Packs contacts left to right into rows; i advances by as many entries as fitted
                // on the row.
                for (int i = 0; i < contacts.Count;)   // as many to a row as fit
                {
                    double width = 0;
                    int n = 0;
                    // Each entry's width is its printed "label: value" measured in bold plus 4 mm.
                    // Without a measured value, an entry takes the whole width on A5 or a third of
                    // it on A4.
                    while (i + n < contacts.Count)
                    {
                        // Measured at the size the line is printed.
                        double wMm = facts.Values != null && facts.Values.TryGetValue(contacts[i + n].path, out var val)
                            ? Measurer.TextWidthPt(contacts[i + n].label + ": " + val, m.Small, bold: true) * 25.4 / 72 + 4
                            : (m.A5 ? tw : tw / 3);
                        // The first entry of a row is always placed; later ones are added only
                        // while the running width stays within the column plus 0.5 mm. On an 81 mm
                        // column with widths 30, 35 and 28: 30 + 35 = 65 fits, 65 + 28 = 93 does
                        // not, so the third starts a new row.
                        if (n > 0 && width + wMm > tw + 0.5) break;
                        // The width is capped at what is left of the row, so a wide first entry is
                        // clipped rather than overflowing.
                        e.Field(contacts[i + n].path, hx + width, hy, Math.Min(wMm, tw - width), m.Small, 400, contacts[i + n].label, wrap: false, color: Muted);
                        width += wMm; n++;
                    }
                    i += n;
                    hy += TemplateFactory.LineMm(m.Small) + 0.5;
                }
                // The TRN row is drawn with no chip or hide check, and it closes the company
                // column.
                e.Field("company.trn", hx, hy, tw, m.Val, 700, "TRN", color: Ink, align: align, wrap: false);
                hy += TemplateFactory.LineMm(m.Val) + 0.4;
                // The company column ends at whichever is lower: its last line or the bottom of a
                // side-by-side logo.
                double companyBottom = Math.Max(hy, logo && !center ? top + m.LogoH : 0);

                // Title block: title, number and date form one column at the right edge.
                var metas = new List<(string label, string labelAr, string? path, string? format, bool bold, string? value)>();
                // metas collects the title block's rows. Entries with a value are fixed text; the
                // others are bound fields.
                if (p.AdvanceTaxInvoice)
                {
                    // An advance invoice whose title names a tax invoice labels its number as one;
                    // any other advance title labels it as a receipt.
                    bool isTax = p.TitleEn.Contains("TAX INVOICE", StringComparison.Ordinal);
                    AddMeta(isTax ? "Tax Invoice No" : "Receipt No", "doc.docNo", bold: true, labelAr: isTax ? "رقم الفاتورة الضريبية" : "رقم السند");
                }
                else AddMeta(IsVoucher ? "Voucher No" : IsJournal ? "Journal No" : "No", "doc.docNo", bold: true, labelAr: IsVoucher ? "رقم السند" : IsJournal ? "رقم القيد" : "الرقم");
                AddMeta("Date", "doc.date", "date", labelAr: "التاريخ");
                if (p.AdvanceTaxInvoice)
                    AddMeta("Date of Receipt", "doc.receiptDate", "date", labelAr: "تاريخ الاستلام");
                // The supply date applies only to tax invoices of the tax family.
                if (p.IsTaxInvoice && p.Family == DocFamily.Tax)
                    AddMeta("Date of Supply", "doc.supplyDate", "date", labelAr: "التوريد");
                // Estimates, quotes and proforma invoices (JCE, SQ, PFI) carry a bold validity
                // date.
                if (p.DocType is "JCE" or "SQ" or "PFI")
                    AddMeta("Valid Until", "doc.validUntil", "date", bold: true, labelAr: "صالح حتى");
                if (p.Family == DocFamily.Tax && !p.PrintOnly)
                    AddMeta("Due Date", "doc.dueDate", "date", labelAr: "الاستحقاق");
                if (IsVoucher && On("orderRefs"))
                    AddMeta("Reference", "doc.manualRef", labelAr: "المرجع");
                // The foreign-currency note prints on tax invoices unless the printer hides it.
                bool fx = p.IsTaxInvoice && !Gone("doc.fxNote");
                // The copy marking is fixed text, not a bound field, so it bypasses AddMeta's hide
                // check.
                if (p.NeedsCopyMarking) metas.Add(("Copy", "النسخة", null, null, false, "ORIGINAL · الأصل"));
                double titleBottom = top;

                // Centred design: a rule under the company block, then the two-language title
                // centred across the width, two title rows tall.
                if (center)
                {
                    companyBottom += 0.8;
                    e.Rule(x0, companyBottom, W, d.Accent2, d.RuleW);
                    companyBottom += 1.2;
                    e.Text(p.TitleEn, x0, companyBottom, W, m.Title, 800, "center", p.TitleAr, color: d.Heading);
                    companyBottom += 2 * TemplateFactory.LineMm(m.Title) + 1;
                    AddRevisionTitle(x0, W, "center", ref companyBottom);
                }
                else if (layout != PrintLayout.Banner)
                {
                    // Title tab: an accent box behind the title, with white type, about two title
                    // rows high.
                    if (d.TitleTab)
                    {
                        e.Box(rx, top - 0.4, rightW, 2 * TemplateFactory.LineMm(m.Title) + 1, d.Accent, d.Accent, 0.1);
                        e.Text(p.TitleEn, rx, top, rightW - 2, m.Title, 800, "right", p.TitleAr, color: White);
                    }
                    else e.Text(Em ? SentenceCase(p.TitleEn) : p.TitleEn, rx, top, rightW, TitleSize, 800, "right", p.TitleAr, color: d.TitleInk);
                    // The title is given two rows (English and Arabic) plus 1.2 mm; the tab adds
                    // another 0.6 mm.
                    titleBottom = top + 2 * TemplateFactory.LineMm(TitleSize) + 1.2 + (d.TitleTab ? 0.6 : 0);
                    AddRevisionTitle(rx, rightW, "right", ref titleBottom);
                }
                else AddRevisionTitle(rx, rightW, "right", ref titleBottom);
                // Side-by-side designs list the number and dates down the title column.
                if (!stacked)
                {
                    // 38% of the title column holds the English label at its left and the Arabic
                    // label right-aligned within it; the value fills the rest. On a 76 mm column
                    // the labels get 28.9 mm.
                    double lw = rightW * 0.38;                  // label column beside the values
                    // Only bound entries are listed here; the copy marking is drawn by its own
                    // block further down.
                    foreach (var (label, labelAr, path, format, bold, _) in metas.Where(x => x.value == null))
                    {
                        e.Text(label, rx, titleBottom + 0.2, lw, m.Small, 400, color: Muted);
                        if (labelAr.Length > 0) e.Text(labelAr, rx, titleBottom + 0.2, lw - 1, m.Small, 400, "right", color: Muted);
                        e.Field(path!, rx + lw, titleBottom, rightW - lw, m.Val, bold ? 800 : 600, format: format, align: "right", color: Ink);
                        titleBottom += m.Step(m.Val);
                    }
                    // The currency note takes one small row across the title column.
                    if (fx)
                    {
                        e.Field("doc.fxNote", rx, titleBottom, rightW, m.Small, 400, align: "right", color: Muted);
                        titleBottom += m.Step(m.Small);
                    }
                    // The copy marking is drawn as a labelled fixed line at the foot of the title
                    // column.
                    if (p.NeedsCopyMarking)
                    {
                        e.Text("Copy", rx, titleBottom + 0.2, lw, m.Small, 400, color: Muted);
                        e.Text("النسخة", rx, titleBottom + 0.2, lw - 1, m.Small, 400, "right", color: Muted);
                        e.Text("ORIGINAL · الأصل", rx + lw, titleBottom, rightW - lw, m.Small, 700, "right", color: Ink);
                        titleBottom += m.Step(m.Small);
                    }
                }

                // The header rule goes 1.2 mm below the lower of the two columns.
                double mY = Math.Max(companyBottom, titleBottom) + 1.2;
                if (!Em) e.Rule(x0, mY, W, d.Accent2, d.RuleW);
                // A double rule moves everything below it down a further 0.9 mm.
                if (d.DoubleRule) { e.Rule(x0, mY + 0.9, W, d.Accent, 0.15); mY += 0.9; }
                double afterHeader = mY + 1.4;
                // Stacked designs place the document fields in a cell strip under the rule, then
                // the currency note across the full width.
                if (stacked)
                {
                    afterHeader = MetaStrip(e, afterHeader, metas);
                    if (fx)
                    {
                        e.Field("doc.fxNote", x0, afterHeader, W, m.Small, 400, align: null, wrap: true, color: Muted);
                        afterHeader += m.Step(m.Small);
                    }
                    afterHeader += 0.4;
                }
                // A profile caveat prints as one line: English in the left 58%, Arabic in the
                // right 42%.
                if (p.Caveat != null)
                {
                    e.Text(p.Caveat, x0, afterHeader, W * 0.58, m.Small, 600, color: Muted);
                    if (p.CaveatAr != null) e.Text(p.CaveatAr, x0 + W * 0.58, afterHeader, W * 0.42, m.Small, 600, "right", color: Muted);
                    afterHeader += m.Step(m.Small);
                }
                // Each following block starts from the running afterHeader, so their order here is
                // their order on the page.
                afterHeader = InfoCells(e, afterHeader + 0.8);
                // Party and vehicle blocks print only when the profile names a party or the
                // document carries a printable vehicle.
                if (HasParties || HasCar)
                    afterHeader = Blocks(e, afterHeader + 1.2);
                if (insurance)
                    afterHeader = InsuranceBlock(e, afterHeader + 1.8);
                // Receipt / payment voucher: the amount box.
                if (EmBanner)
                    afterHeader = AmountBanner(e, afterHeader + 2);
                // No height is passed for the header band.
                return TemplateFactory.BandOf("header", 0, e);

                // Adds a bound entry unless the printer has hidden that path.
                void AddMeta(string label, string path, string? format = null, bool bold = false, string labelAr = "")
                {
                    if (Gone(path)) return;
                    metas.Add((label, labelAr, path, format, bold, null));
                }

                // Job-card estimates (JCE) print an English and an Arabic revision title under the
                // document title, moving yy down by both rows.
                void AddRevisionTitle(double x, double w, string revAlign, ref double yy)
                {
                    if (p.DocType != "JCE") return;
                    e.Field("doc.revisionTitle", x, yy, w, m.Val, 700, align: revAlign, color: Ink);
                    yy += TemplateFactory.LineMm(m.Val) + 0.3;
                    e.Field("doc.revisionTitleAr", x, yy, w, m.Val, 700, align: revAlign, rtl: true, color: Ink);
                    yy += TemplateFactory.LineMm(m.Val) + 0.6;
                }
            }

            /// <summary>Selmetix's mixed-case title.</summary>
            private static string SentenceCase(string text)
            {
                // Empty text is returned as it is, since s[0] would fail on it.
                if (text.Length == 0) return text;
                string s = text.ToLowerInvariant();
                // "TAX INVOICE" becomes "Tax invoice": every letter after the first is lowered.
                return char.ToUpperInvariant(s[0]) + s[1..];
            }

            /// <summary>Selmetix's amount box on a receipt or payment without VAT.</summary>
            private bool EmBanner => Em && IsVoucher && !IsJournal && !p.HasVat;

            /// <summary>
            /// Selmetix's filled amount box for a voucher without VAT. It holds a caption, the Arabic
            /// caption centred vertically at the right, and the currency beside the grand total in
            /// large type.
            /// </summary>
            private double AmountBanner(Elements e, double y)
            {
                // Receipts (RV, ADR) read "Amount received"; every other voucher reads "Amount
                // paid".
                bool received = p.DocType is "RV" or "ADR";
                // Box height and amount type size: 19 mm and 21 on A4, 15 mm and 15 on A5.
                double h = m.A5 ? 15 : 19, lm = m.A5 ? 15 : 21;
                e.Box(x0, y, W, h, d.Accent, d.Accent, 0.1, d.Radius + 0.8);
                e.Text(received ? "Amount received" : "Amount paid", x0 + 5, y + 2.4, W * 0.5, m.Val, 400, color: White);
                e.Text(received ? "المبلغ المستلم" : "المبلغ المدفوع", x0 + W * 0.45, y + h / 2 - TemplateFactory.LineMm(m.Val + 3) / 2, W * 0.55 - 5, m.Val + 3, 700, "right", color: White);
                // The amount line starts below the small caption; the currency gets a fixed-width
                // slot in front of the total.
                double ay = y + 2.4 + TemplateFactory.LineMm(m.Val) + 0.6, cw = m.A5 ? 14 : 19;
                e.Field("doc.currency", x0 + 5, ay, cw, lm, 800, color: White, wrap: false);
                e.Field("totals.grandTotal", x0 + 5 + cw, ay, W * 0.55 - cw, lm, 800, color: White, format: "money", wrap: false);
                return y + h;
            }

            /// <summary>Equal cells, each captioned with its value under it.</summary>
            private double MetaStrip(Elements e, double y, List<(string label, string labelAr, string? path, string? format, bool bold, string? value)> items)
            {
                // An empty list draws nothing and leaves y unchanged.
                if (items.Count == 0) return y;
                // Items go four to a row on A4 and three on A5; each row divides the full width
                // among the items it holds.
                int per = m.A5 ? 3 : 4;
                double cellH = 9;
                // With five items on A4, the first row has four cells of W / 4 and the second has
                // one cell across the whole width.
                for (int off = 0; off < items.Count; off += per)
                {
                    int n = Math.Min(per, items.Count - off);
                    double cw = W / n;
                    for (int i = 0; i < n; i++)
                    {
                        var it = items[off + i];
                        double cx = x0 + i * cw;
                        // The first cell of each row is shaded.
                        e.Box(cx, y, cw, cellH, i == 0 ? Shade : null, Hair, 0.2);
                        e.Text(it.label, cx + 1.2, y + 0.7, cw * 0.62, m.Cap, 700, color: Muted);
                        if (it.labelAr.Length > 0) e.Text(it.labelAr, cx + cw * 0.45, y + 0.7, cw * 0.55 - 1.2, m.Cap, 400, "right", color: Muted);
                        double fy = y + 0.7 + TemplateFactory.LineMm(m.Cap) + 0.3;
                        // Bound items print their field; fixed items such as the copy marking
                        // print their text.
                        if (it.path != null) e.Field(it.path, cx + 1.2, fy, cw - 2.4, m.Val, it.bold ? 800 : 700, format: it.format, color: Ink);
                        else e.Text(it.value ?? "", cx + 1.2, fy, cw - 2.4, m.Val, 700, color: Ink);
                    }
                    y += cellH + 1;
                }
                return y;
            }

            /// <summary>
            /// Document fields in captioned cells under the header: salesperson or buyer, currency,
            /// payment term, order references, location and source reference. Only the tax and
            /// purchase families have any; every other family returns y unchanged.
            /// </summary>
            private double InfoCells(Elements e, double y)
            {
                var cells = new List<(string en, string ar, string path, string? format, bool bold)>();
                switch (p.Family)
                {
                    case DocFamily.Tax:
                    case DocFamily.Purchase:
                        AddCell(p.Family == DocFamily.Purchase ? "Buyer" : "Salesperson", "البائع", "doc.salesmanName");
                        AddCell("Currency", "العملة", "doc.currency");
                        if (!p.PrintOnly) AddCell("Payment term", "شروط الدفع", "doc.paymentTermName");
                        if (On("orderRefs"))
                        {
                            AddCell("LPO No", "رقم أمر الشراء", "doc.lpoNo");
                            AddCell("LPO Date", "تاريخ أمر الشراء", "doc.lpoDate", "date");
                            AddCell("Reference", "المرجع", "doc.manualRef");
                            // "is … or …" binds before "&&", so this reads: one of these document
                            // types, and a Blank set on the choice.
                            if (p.DocType is "JC" or "AWV" or "SI" or "PFI" && o.Blank != null) AddCell("Estimate no.", "رقم التقدير", "garage.estNo");
                        }
                        if (!p.PrintOnly) AddCell("Location", "الموقع", "doc.location");
                        // The source cell's caption and field depend on the document type;
                        // estimates (JCE) skip it.
                        var (srcLabel, srcField) = SourceRef(p);
                        if (p.DocType != "JCE")
                            AddCell(srcLabel, "المرجع", srcField);
                        break;
                    default:
                        break;
                }
                // No cells means no space is taken.
                if (cells.Count == 0) return y;
                // A5 draws no cell boxes: captioned fields flow along a row and wrap to the next
                // row when they do not fit.
                if (m.A5)
                {
                    // A5 cells flow in a row and wrap when the next one does not fit.
                    double rowW = 0;
                    foreach (var c in cells)
                    {
                        // A cell's width is its "caption: value" in bold plus 4 mm, or a third of
                        // the width when the value was not measured.
                        double w = facts.Values != null && facts.Values.TryGetValue(c.path, out var pv)
                            ? Measurer.TextWidthPt(c.en + ": " + pv, m.Val, bold: true) * 25.4 / 72 + 4
                            : W / 3;
                        // A cell that would pass the right edge starts a new row, unless it is the
                        // first in its row.
                        if (rowW > 0 && rowW + w > W) { y += m.Step(m.Val - 0.5); rowW = 0; }
                        e.Field(c.path, x0 + rowW, y, Math.Min(w, W - rowW), m.Val - 0.5, 400, c.en, color: Ink);
                        rowW += w;
                    }
                    // The last row's height is added before returning.
                    return y + m.Step(m.Val - 0.5);
                }
                // A4 groups cells into rows by their natural widths, then stretches each row to
                // fill the full width.
                double cellH = 9;
                for (int off = 0; off < cells.Count;)
                {
                    int n = 0; double used = 0;
                    // A row takes cells while their total fits within W; the first cell is always
                    // taken.
                    while (off + n < cells.Count)
                    {
                        double w = CellWidth(cells[off + n].en, cells[off + n].path);
                        if (n > 0 && used + w > W) break;
                        used += w; n++;
                    }
                    // scale stretches the row. Widths of 40, 50 and 45 on a 190 mm column sum to
                    // 135, giving a scale of 1.41 and cells of about 56.3, 70.4 and 63.3 mm. A
                    // single cell wider than W gets a scale below 1 and shrinks to fit.
                    double scale = W / used, cx = x0;
                    for (int i = 0; i < n; i++)
                    {
                        var c = cells[off + i];
                        double w = CellWidth(c.en, c.path) * scale;
                        // Selmetix rounds the cell corners.
                        e.Box(cx, y, w, cellH, null, Hair, 0.2, Em ? 1.6 : null);
                        e.Text(c.en, cx + 1.2, y + 0.7, w * 0.62, m.Cap, 700, color: Muted);
                        e.Text(c.ar, cx + w * 0.45, y + 0.7, w * 0.55 - 1.2, m.Cap, 400, "right", color: Muted);
                        e.Field(c.path, cx + 1.2, y + 0.7 + TemplateFactory.LineMm(m.Cap) + 0.3, w - 2.4, m.Val, c.bold ? 800 : 700, format: c.format, color: Ink);
                        cx += w;
                    }
                    off += n;
                    y += cellH + 1;
                }
                return y;

                void AddCell(string en, string ar, string path, string? format = null, bool bold = false)
                {
                    if (Gone(path)) return;
                    cells.Add((en, ar, path, format, bold));
                }

                // A cell is as wide as the larger of its value (bold, plus 4 mm) and its caption
                // (bold at caption size, plus 14 mm), and never under 27 mm. With no measured
                // value, the value part is empty text plus 4 mm.
                double CellWidth(string en, string path)
                {
                    string v = facts.Values != null && facts.Values.TryGetValue(path, out var pv) ? pv : "";
                    double vw = Measurer.TextWidthPt(v, m.Val, bold: true) * 25.4 / 72 + 4;
                    // The caption shares the cell, so it sets a floor on the width too.
                    double lw = Measurer.TextWidthPt(en, m.Cap, bold: true) * 25.4 / 72 + 14;
                    return Math.Max(27, Math.Max(vw, lw));
                }
            }

            /// <summary>
            /// A profile with no party label prints no party block.
            /// </summary>
            private bool HasParties => p.PartyLabel != null;

            /// <summary>The source reference cell, labelled by document type.</summary>
            private static (string label, string field) SourceRef(DocProfile p) => p.DocType switch
            {
                "SI" => ("DO / DN", "doc.deliveryRefs"),
                "DN" => ("SO / Quote", "doc.sourceRefs"),
                "SO" => ("Quote", "doc.sourceRefs"),
                "SR" => ("Against Invoice", "doc.sourceRefs"),
                _ => ("Source", "doc.sourceRefs"),
            };

            /// <summary>Side by side on most designs, stacked beneath each other on the stacked design.</summary>
            private double Blocks(Elements e, double y)
            {
                // Blocks sit side by side only when both print and the design is not Stacked; a
                // lone block takes the full width.
                bool split = HasParties && HasCar && d.Layout != PrintLayout.Stacked;
                double gap = 3;
                double cw = split ? (W - gap) / 2 : W;
                // Measured on a scratch sheet first so both blocks can share the taller height.
                var e2 = new Elements(f);
                // Heights are first found by drawing on a throwaway sheet, so the real drawing can
                // give both blocks the same height.
                double ph = HasParties ? PartyBlock(e2, x0, 0, cw) : 0;
                double vh = HasCar ? VehicleBlock(e2, split ? x0 + cw + gap : x0, 0, cw) : 0;
                // Stacked design: the party block, a 3 mm gap, then the vehicle block, each at its
                // own height.
                if (!split && HasParties && HasCar)
                {
                    PartyBlock(e, x0, y, cw, ph);
                    VehicleBlock(e, x0, y + ph + gap, cw, vh);
                    return y + ph + gap + vh;
                }
                // Side by side, both cards take the taller height so their bottoms line up.
                double h = Math.Max(ph, vh);
                if (HasParties) PartyBlock(e, x0, y, cw, h);
                if (HasCar) VehicleBlock(e, split ? x0 + cw + gap : x0, y, cw, h);
                return y + h;
            }

            /// <summary>A block's caption row in the design's caption style.</summary>
            private double Caption(Elements e, string en, string ar, double x, double y, double w)
            {
                // A caption row is one line at caption size plus 0.5, with 1.8 mm of padding.
                double h = TemplateFactory.LineMm(m.Cap + 0.5) + 1.8;
                // The Card style insets the caption 1.5 mm on each side.
                if (d.Caption == PrintCaption.Card) { x += 1.5; w -= 3; }   // inset bar: the labels start inside it
                string ink, hint;
                double labelX = 0;
                // Each style draws its bar or rule and picks the ink for the English caption and
                // the hint colour for the Arabic one; SideBar also shifts the label right of its
                // accent bar.
                switch (d.Caption)
                {
                    case PrintCaption.Filled: e.Box(x, y, w, h, d.Accent, d.Accent, 0.25); ink = hint = White; break;
                    case PrintCaption.Underline: e.Rule(x, y + h, w, d.Accent, 0.4); ink = d.Heading; hint = Muted; break;
                    case PrintCaption.Plain: e.Rule(x, y + h, w, Hair, 0.2); ink = d.Heading; hint = Muted; break;
                    case PrintCaption.Card: ink = hint = d.Heading; break;  // inset bar: no fill, no rule
                    case PrintCaption.SideBar: e.Box(x, y + 0.5, 1.2, h - 1, d.Accent, d.Accent, 0.1); e.Rule(x, y + h, w, Hair, 0.2); ink = d.Heading; hint = Muted; labelX = 1.8; break;
                    default: e.Box(x, y, w, h, Shade, Rule, 0.25); ink = d.Heading; hint = Muted; break;
                }
                // English captions are upper-cased in every style except Card.
                e.Text(d.Caption == PrintCaption.Card ? en : en.ToUpperInvariant(), x + 1.5 + labelX, y + 0.9, w * 0.6, m.Cap + 0.5, 800, color: ink);
                e.Text(ar, x + w * 0.4, y + 0.9, w * 0.6 - 1.5, m.Cap + 0.5, 700, "right", color: hint);
                return h;
            }

            /// <summary>
            /// Party card: the caption, then one row per shown field, with the label column on the
            /// left and the value on the right. With fixedH, the card is drawn at least that tall.
            /// </summary>
            private double PartyBlock(Elements e, double x, double y, double w, double fixedH = 0)
            {
                double top = y;
                y += Caption(e, p.PartyLabel!, p.PartyLabelAr ?? "", x, y, w) + 1.2;
                // Selmetix has no label column: values start at the card's inner edge and span it.
                double lx = x + 1.5, vx = Em ? x + 1.5 : x + 1.5 + m.LabelW, vw = Em ? w - 3 : w - m.LabelW - 3;
                // The name prints one size up and bold; the Arabic name follows without a label.
                Row("Name", "party.name", size: m.Val + 1, weight: 800);
                Row("", "party.nameAr", size: m.Val + 0.5, weight: 700, rtl: true, hideLabel: true);
                // The address appears with the customerAddress chip or on documents that carry tax
                // particulars, at its measured row count.
                if (On("customerAddress") || p.CarriesTaxParticulars) Row("Address", "party.address", lines: facts.PartyAddressLines);
                Row("Phone", "party.phone");
                Row("E-mail", "party.email");
                // The customer TRN prints in bold when the document carries tax particulars or the
                // chip asks for it.
                if (p.CarriesTaxParticulars || On("customerTrn")) Row("Customer TRN", "party.trn", weight: 800);
                if (On("customerLegal"))
                {
                    Row("Corporate tax TRN", "party.ctTrn");
                    Row("Trade licence", "party.tradeLicence");
                }
                // The party code row is left out on A5.
                if (!m.A5) Row("Code", "party.code");
                // Advance against uses its measured rows, or two rows when no measurement exists.
                if (p.AdvanceTaxInvoice)
                    Row("Advance against", "doc.advanceAgainst", lines: facts.Lines != null && facts.Lines.TryGetValue("doc.advanceAgainst", out var al) ? al : 2);

                y += 0.6;
                // Card height grows with the rows but never falls below fixedH, the shared height
                // from Blocks.
                double h = Math.Max(y - top, fixedH);
                Card(e, x, top, w, h);
                return h;

                // Draws one label-and-value row unless the path is hidden, then moves y down by
                // the row's height and a small gap.
                void Row(string label, string path, double size = 0, int weight = 400, int lines = 1, string? format = null, bool rtl = false, bool hideLabel = false)
                {
                    if (Gone(path)) return;
                    double sz = size == 0 ? m.Val : size;
                    // Selmetix prints the label over the value, except for Name and Address.
                    string? over = (Em && !hideLabel && label is not ("Name" or "Address")) ? label : null;
                    // Outside Selmetix the label prints in the label column. In Selmetix it goes into
                    // the field as a label over the value, and Name and Address print with no
                    // label at all.
                    if (!hideLabel && !Em) e.Text(label, lx, y + 0.3, m.LabelW - 1, m.Cap, 700, color: Muted);
                    // Multi-row values get a fixed height; single rows leave the height to the
                    // field.
                    double h = lines * TemplateFactory.LineMm(sz);
                    e.Field(path, vx, y, vw, sz, weight, over, format, rtl ? "left" : null, rtl, color: Ink,
                        height: lines > 1 ? h : null);
                    // y always moves by at least one row, even when the rows count is below one.
                    y += Math.Max(h, TemplateFactory.LineMm(sz)) + (m.A5 ? 0.9 : 1.1);
                }
            }

            /// <summary>
            /// Labels beside values, and the remaining details as small cells in columns.
            /// </summary>
            private double VehicleBlock(Elements e, double x, double y, double w, double fixedH = 0)
            {
                // Vehicle card: the plate in large type, the model, a grid of detail cells, then
                // driver, technicians, insurance line and complaints, each gated by its chip and
                // hide setting.
                double top = y;
                y += Caption(e, m.A5 ? "Vehicle & driver" : IsVoucher ? "Vehicle / job" : "Vehicle · job · driver",
                    m.A5 ? "المركبة والسائق" : IsVoucher ? "المركبة / العمل" : "المركبة · العمل · السائق", x, y, w) + 1.2;
                // inner is the width between the card's 1.5 mm side paddings.
                double lx = x + 1.5, inner = w - 3;
                // Licence plate: the identifier a garage looks a car up by, so it leads the block.
                if (Field("plate", "vehicle.plate"))
                {
                    // The plate prints 2.5 sizes larger and in bold.
                    e.Field("vehicle.plate", lx, y, inner, m.Val + 2.5, 800, "Plate", color: Ink);
                    y += TemplateFactory.LineMm(m.Val + 2.5) + 0.9;
                }
                // The model line shares the "plate" chip with the plate.
                if (Field("plate", "vehicle.makeModel"))
                    Line("vehicle.makeModel", "Vehicle", m.Val, 600);
                // Detail cells are collected first, so they can be laid out in columns.
                var cells = new List<(string path, string label, string? format)>();
                CellField("vin", "vehicle.vin", "VIN");
                CellField("odometerIn", "vehicle.km", "Odometer in (km)");
                CellField("odometerOut", "garage.odometerOut", "Odometer out");
                CellField("jobNo", "vehicle.jobNo", "Job Card");
                CellField("checkIn", "garage.checkIn", "Check-in");
                CellField("checkOut", "garage.checkOut", "Check-out");
                CellField("promised", "garage.promised", "Promised");
                CellField("advisor", "garage.advisor", "Advisor");
                CellField("bay", "garage.bay", "Bay");
                CellField("fuel", "garage.fuelIn", "Fuel in");
                CellField("fuel", "garage.fuelOut", "Fuel out");
                // One column on A5, three on the Stacked design, two otherwise.
                int cols = m.A5 ? 1 : d.Layout == PrintLayout.Stacked ? 3 : 2;      // the stacked design has the width for three across
                double cellW = inner / cols;
                for (int i = 0; i < cells.Count; i += cols)
                {
                    // A row's height is the largest row count any of its cells measured, read from
                    // the "@cell" facts; an unmeasured cell counts one.
                    int rows = 1;
                    for (int c = 0; c < cols && i + c < cells.Count; c++)
                        rows = Math.Max(rows, Ln(cells[i + c].path + "@cell"));
                    for (int c = 0; c < cols && i + c < cells.Count; c++)
                        e.Field(cells[i + c].path, lx + c * cellW, y, cellW - 1, m.Val - 0.5, 400,
                            label: cells[i + c].label, format: cells[i + c].format, color: Ink, height: rows > 1 ? rows * TemplateFactory.LineMm(m.Val - 0.5) : null);
                    // A row whose VIN cell measured two rows grows by two lines plus 0.9 mm;
                    // single-row rows advance one step.
                    y += rows > 1 ? rows * TemplateFactory.LineMm(m.Val - 0.5) + 0.9 : m.Step(m.Val - 0.5);
                }
                if (Field("driver", "vehicle.driver"))
                    Line("vehicle.driver", "Driver", m.Val, 700);
                if (Field("technicians", "garage.technicians"))
                    Line("garage.technicians", "Technicians", m.Val - 0.5, 400);
                // The insurance line prints only on sales invoices and proforma invoices (SI,
                // PFI).
                if (p.DocType is "SI" or "PFI" && Field("insurance", "garage.insuranceLine"))
                    Line("garage.insuranceLine", "Insurance", m.Val - 0.5, 400);
                if (Field("complaints", "garage.complaints"))
                {
                    // The reserved height matches what the field itself measures.
                    double h = facts.ComplaintLines * TemplateFactory.LineMm(m.Val - 0.5);
                    // The complaints field reserves the same number of rows Measure found.
                    e.Field("garage.complaints", lx, y, inner, m.Val - 0.5, 400, "Complaints", color: Ink, height: h);
                    y += h + 0.9;
                }
                y += 0.6;
                // As in PartyBlock, the card is at least fixedH tall.
                double h2 = Math.Max(y - top, fixedH);
                Card(e, x, top, w, h2);
                return h2;

                // A vehicle field prints only when its chip is on and none of its paths is hidden.
                bool Field(string chip, params string[] paths) => On(chip) && !Gone(paths);
                // A labelled full-width line at its measured row count.
                void Line(string path, string label, double size, int weight = 400)
                {
                    double h = Ln(path) * TemplateFactory.LineMm(size);
                    e.Field(path, lx, y, inner, size, weight, label, color: Ink, height: Ln(path) > 1 ? h : null);
                    y += Math.Max(h, TemplateFactory.LineMm(size)) + (m.A5 ? 0.9 : 1.1);
                }
                // Queues a detail cell when its chip and path allow it.
                void CellField(string chip, string path, string label, string? format = null)
                {
                    if (Field(chip, path)) cells.Add((path, label, format));
                }
            }

            /// <summary>The insurer, policy, claim and vehicle of an insurance job.</summary>
            private double InsuranceBlock(Elements e, double y)
            {
                // Insurance card, drawn only for insurance builds. It holds the insurer names in
                // both languages, then TRN and policy, claim and LPO, and vehicle and job number,
                // two to a row.
                double top = y;
                y += Caption(e, "Insurance", "التأمين", x0, y, W) + 1.2;
                // Each half is (W - 3) / 2, and fields take the half less 1 mm.
                double lx = x0 + 1.5, half = (W - 3) / 2;
                e.Field("insurance.insurerName", lx, y, half - 1, m.Val, 800, "Insurer", color: Ink);
                e.Field("insurance.insurerNameAr", lx + half, y, half - 1, m.Val, 700, color: Ink, rtl: true, align: "right");
                y += m.Step(m.Val);
                e.Field("insurance.insurerTrn", lx, y, half - 1, m.Val - 0.5, 400, "Insurer TRN", color: Ink);
                e.Field("insurance.policyNo", lx + half, y, half - 1, m.Val - 0.5, 400, "Policy No.", color: Ink);
                y += m.Step(m.Val - 0.5);
                e.Field("insurance.claimNo", lx, y, half - 1, m.Val - 0.5, 700, "Claim No.", color: Ink);
                e.Field("insurance.lpoNo", lx + half, y, half - 1, m.Val - 0.5, 400, "LPO No.", color: Ink);
                y += m.Step(m.Val - 0.5);
                e.Field("insurance.plate", lx, y, half - 1, m.Val - 0.5, 400, "Vehicle", color: Ink);
                e.Field("insurance.jobNo", lx + half, y, half - 1, m.Val - 0.5, 400, "Job No.", color: Ink);
                y += m.Step(m.Val - 0.5) + 0.6;
                // The card wraps exactly what was drawn; it shares no height with other blocks.
                Card(e, x0, top, W, y - top);
                return y;
            }

            /// <summary>
            /// Job-card estimate texts. Null outside a job estimate, and a band per block keeps a page
            /// break between them.
            /// </summary>
            private GarageStandardLayout.EstimateTextFacts? Est => p.DocType == "JCE" ? facts.Est : null;

            /// <summary>
            /// Bands that follow the header on an estimate: the attention line, then the intro
            /// text.
            /// </summary>
            private IEnumerable<string> EstimateTopBands()
            {
                var est = Est;
                if (est == null) yield break;
                // The attention line is its own header band, sized to its measured rows.
                if (est.AttentionLines > 0)
                {
                    var e = new Elements(f);
                    double attH = est.AttentionLines * TemplateFactory.LineMm(m.Val);
                    e.Field("estimateText.attention", x0 + 1.5, 2, W - 3, m.Val, 400, label: "Attention", color: Ink,
                        height: est.AttentionLines > 1 ? attH : null);
                    // Band height: 2 mm above, the rows, and 1 mm below.
                    yield return TemplateFactory.BandOf("header", 0, e, 2 + attH + 1);
                }
                // The intro is a table with no caption and no header row.
                if (est.Intro) yield return TextTable("estIntro[]", null, m.Val, false);
            }

            private IEnumerable<string> EstimateBottomBands()
            {
                var est = Est;
                if (est == null) yield break;
                // Scope and terms follow the summary as captioned tables, each kept apart from the
                // band before it.
                if (est.Scope) yield return TextTable("estScope[]", "Scope of work  ·  نطاق العمل", m.Val, keepApart: true);
                if (est.Terms) yield return TextTable("estTerms[]", "Terms & conditions  ·  الشروط والأحكام", m.Small, keepApart: true);
            }

            /// <summary>One text cell, bound per row.</summary>
            private string TextTable(string binding, string? caption, double size, bool keepApart)
            {
                // Builds a one-column, borderless table bound row by row; the caption, when given,
                // is the column heading.
                var e = new Elements(f);
                var cols = new ColumnSet(W);
                // The single column takes the whole width and wraps.
                cols.Add(caption ?? "", "", "text", 1, wrap: true);
                // hideWhenEmpty drops the table when it has no rows; a table without a caption is
                // marked as having no header row.
                string extra = "\"grid\": \"none\", \"rowPad\": " + TemplateFactory.N(m.A5 ? 0.7 : 0.9) + ", \"cellPad\": 1.5, \"hideWhenEmpty\": true"
                    + (caption == null ? ", \"noHeader\": true" : "");
                // Type is never smaller than 8 on A5 or 6 on A4. A table without a caption starts
                // 1.5 mm down, one with a caption 3 mm down.
                e.Table(binding, x0, caption == null ? 1.5 : 3, W, cols, Math.Max(m.A5 ? 8 : 6, size),
                    d.HeadFill, d.HeadText, color: Ink, extraJson: extra);
                // No fixed height is passed for table bands.
                string band = TemplateFactory.BandOf("table", null, e, null);
                return keepApart ? KeepApart(band) : band;
            }

            /// <summary>Marks a table band to be kept apart from the band before it.</summary>
            private static string KeepApart(string tableBand) => tableBand.Replace(
                "\"kind\": \"table\", ", "\"kind\": \"table\", \"keepApart\": true, ");

            /// <summary>
            /// Chooses the table bands by family: vouchers print payments and allocations, journals
            /// their entry lines, other documents their line table.
            /// </summary>
            private IEnumerable<string> TableBands()
            {
                // A voucher-family CONTRA counts as a journal, so it takes the journal branch
                // below.
                if (IsVoucher && !IsJournal)
                {
                    // An advance invoice lists its lines before the payments.
                    if (p.AdvanceTaxInvoice)
                        yield return Table("lines[]", AdvanceCols(), "advance", grouped: false);
                    yield return Table("payments[]", PaymentCols(), "payments", grouped: false);
                    // Allocations print only when Measure found rows; with no facts,
                    // HasAllocations defaults to true.
                    if (facts.HasAllocations) yield return Table("allocations[]", AllocationCols(), "allocations", grouped: false);
                    yield break;
                }
                if (IsJournal)
                {
                    yield return Table("lines[]", JournalCols(), "journal", grouped: false);
                    yield break;
                }
                // A document without lines prints no table.
                if (!p.HasLines) yield break;
                // The Detailed preset is the sectioned article grid, every other preset the Standard.
                yield return Table("lines[]", detailed ? TemplateFactory.SectionColumnsOf(p, f, o) : TemplateFactory.LineColumnsOf(p, f, o), "lines", grouped: detailed);
                // The sectioned grid is followed by its per-section totals.
                if (detailed) yield return SectionsBand();
            }

            /// <summary>
            /// One bound table band starting 2.5 mm from the band top, grouped by section when
            /// asked.
            /// </summary>
            private string Table(string binding, ColumnSet cols, string what, bool grouped = false)
            {
                var e = new Elements(f);
                // A5 tables print at 8; A4 uses the format's own table size.
                double fontSize = m.A5 ? 8 : f.TablePx;
                // Journals hide the table caption, grouped tables show it, and the rest leave it
                // unset.
                e.Table(binding, x0, 2.5, W, cols, fontSize, d.HeadFill, d.HeadText, Hair, d.GridW, Ink,
                    group: grouped ? "section" : null, groupNo: grouped ? "sectionNo" : null,
                    hideCaption: grouped ? false : what == "journal" ? true : null, groupFill: grouped ? d.Soft : null, groupColor: grouped ? Ink : null);
                return TemplateFactory.BandOf("table", null, e, null);
            }

            /// <summary>The advance invoice's lines.</summary>
            private ColumnSet AdvanceCols()
            {
                // Column shares add up to 1 across the content width, as they do in every column
                // set below.
                var c = new ColumnSet(W);
                c.Add("No", "", "lineNo", 0.06, align: "right");
                c.Add("Description", "الوصف", "description", 0.43);
                c.Add("Excl. VAT", "المبلغ بدون ضريبة", "taxable", 0.17, "money", "right");
                c.Add("VAT %", "نسبة الضريبة", "vatPct", 0.09, align: "right");
                c.Add("VAT", "الضريبة", "vatAmt", 0.12, "money", "right");
                c.Add("Total", "الإجمالي", "lineTotal", 0.13, "money", "right");
                return c;
            }

            private ColumnSet PaymentCols()
            {
                var c = new ColumnSet(W);
                c.Add("No", "", "lineNo", 0.07, align: "right");
                c.Add("Payment mode", "طريقة الدفع", "modeName", 0.33);
                c.Add("Reference / cheque no.", "المرجع / رقم الشيك", "refNo", 0.38);
                // The amount column is summed in the table's total row, under an empty total
                // label.
                c.Add("Amount", "المبلغ", "amount", 0.22, "money", "right", total: "sum", totalLabel: "");
                return c;
            }

            private ColumnSet AllocationCols()
            {
                var c = new ColumnSet(W);
                // With job cards, the table adds job-card and plate columns and narrows the
                // others; the shares still add up to 1.
                if (facts.AllocationJobs)
                {
                    // An allocation that carries a job card also prints its job card and plate.
                    c.Add("No", "", "lineNo", 0.05, align: "right");
                    c.Add("Against invoice", "مقابل الفاتورة", "docNo", 0.21);
                    c.Add("Invoice date", "تاريخ الفاتورة", "docDate", 0.13);
                    c.Add("Job card no.", "رقم بطاقة العمل", "jobNo", 0.13);
                    c.Add("Plate", "رقم اللوحة", "plate", 0.15);
                    c.Add("Invoice total", "إجمالي الفاتورة", "docTotal", 0.16, "money", "right");
                    // Settled amounts are summed under the label "Total".
                    c.Add("Settled", "المسدد", "amount", 0.17, "money", "right", total: "sum", totalLabel: "Total");
                    return c;
                }
                c.Add("No", "", "lineNo", 0.07, align: "right");
                c.Add("Against invoice", "مقابل الفاتورة", "docNo", 0.33);
                c.Add("Invoice date", "تاريخ الفاتورة", "docDate", 0.2);
                c.Add("Invoice total", "إجمالي الفاتورة", "docTotal", 0.2, "money", "right");
                c.Add("Settled", "المسدد", "amount", 0.20, "money", "right", total: "sum", totalLabel: "Total");
                return c;
            }

            private ColumnSet JournalCols()
            {
                var c = new ColumnSet(W);
                c.Add("No", "", "lineNo", 0.06, align: "right");
                c.Add("Account code", "رمز الحساب", "accountCode", 0.14);
                c.Add("Account name", "اسم الحساب", "accountName", 0.26);
                // The narration column carries the total row's label, to the left of the summed
                // debit and credit columns.
                c.Add("Narration", "البيان", "narration", 0.20, totalLabel: "Total · المجموع");
                c.Add("Debit", "مدين", "debit", 0.17, "money", "right", total: "sum");
                c.Add("Credit", "دائن", "credit", 0.17, "money", "right", total: "sum");
                return c;
            }

            /// <summary>The per-section totals beneath a sectioned line table.</summary>
            private string SectionsBand()
            {
                // A right-aligned table of section totals, 52% of the width on A4 and 66% on A5.
                var e = new Elements(f);
                double tw = Math.Round(W * (m.A5 ? 0.66 : 0.52), 2);
                var c = new ColumnSet(tw);
                // Without VAT, only label and total, half each; with VAT, net and VAT columns sit
                // between them.
                c.Add("Section", "القسم", "label", p.HasVat ? 0.34 : 0.5, totalLabel: "Total · الإجمالي");
                if (p.HasVat)
                {
                    c.Add("Net", "الصافي", "taxable", 0.22, "money", "right", total: "sum");
                    c.Add("VAT", "الضريبة", "vat", 0.18, "money", "right", total: "sum");
                }
                c.Add("Total", "الإجمالي", "total", p.HasVat ? 0.26 : 0.5, "money", "right", total: "sum");
                e.Table("sections[]", x0 + W - tw, 3, tw, c, m.A5 ? 8 : f.TablePx,
                    d.HeadFill, d.HeadText, Hair, d.GridW, Ink);
                return TemplateFactory.BandOf("table", null, e, null);
            }

            /// <summary>
            /// The totals band: the money stack on the right, the amount in words on the left, and
            /// the next-service and warranty rows beneath both.
            /// </summary>
            private string SummaryBand()
            {
                // Selmetix vouchers that show the amount banner use a words-only summary instead.
                if (EmBanner) return VoucherWordsBand();    // Selmetix's ruled amount-in-words block

                var e = new Elements(f);
                // The stack width is rounded to two decimals, the same value Measure uses for its
                // summary widths.
                double stackW = Math.Round(W * (m.A5 ? 0.50 : 0.42), 2);
                double stackX = x0 + W - stackW;
                // Words column: what is left of the width, less a 3 mm gap.
                double wordsW = W - stackW - 3;
                double lab = m.Val - 0.5, y = 2;
                // Labels take 58% of the stack; the amount fills the rest, right-aligned.
                double step = m.Step(lab), labelW = stackW * 0.58;

                // sumY tracks where the stack's next row goes.
                double sumY = y + 1.2;

                // A voucher or journal has no sub-total or discount lines.
                if (!Plain && !p.PrintOnly)
                {
                    // The sub-total shows on documents without VAT, or on VAT documents when the
                    // before-tax choice is shown.
                    if (!p.HasVat || o.BeforeShown) Total("Sub-total · المجموع الفرعي", "totals.subtotal");
                }
                if (!Plain)
                {
                    // Insurance builds label the discount line by the party's role, through a
                    // render-time expression: "Less: insurance excess" for an insurer, "Discount"
                    // otherwise.
                    if (insurance)
                    {
                        e.FormulaText("If(insurance.role == 'INSURER', 'Less: insurance excess', 'Discount')",
                            stackX + 1.5, sumY + 0.2, labelW, lab, color: Muted);
                        e.Field("totals.discount", stackX + labelW, sumY, stackW - labelW - 1.5, lab, 400, format: "money", align: "right", color: Ink, wrap: false);
                        sumY += step;
                    }
                    else if (!p.PrintOnly) Total("Discount · الخصم", "totals.discount", skipBlank: true);
                }
                if (p.HasVat)
                {
                    Total("Net (taxable) · الصافي", "totals.taxable");
                    Total("VAT 5% · الضريبة", "totals.vatTotal");
                    // A rounding line appears only for document types with discount math, and only
                    // when the after-tax block is not shown. Without facts it is always added,
                    // since the hide check is skipped then.
                    if (!Plain && DocDiscountMath.Carries(p.DocType) && !o.AfterShown)
                    {
                        if (o.Facts == null || !Gone("totals.roundingLine"))
                            Optional("Rounding · التقريب", "totals.roundingLine");
                    }
                }

                sumY += 0.6;
                // The grand-total bar is one step at the larger amount size, plus 0.6 mm.
                double barH = m.Step(m.Val + 2) + 0.6;
                // The grand-total bar: two rules, or a filled / open box.
                if (d.Grand == PrintFill.Rules)
                {
                    // Rules style: one accent rule above the bar and one below.
                    e.Rule(stackX, sumY, stackW, d.Accent, 0.5);
                    e.Rule(stackX, sumY + barH, stackW, d.Accent, 0.5);
                }
                else e.Box(stackX, sumY, stackW, barH, d.GrandFill, d.Grand == PrintFill.Open ? Rule : d.GrandFill,
                    0.3, Em ? d.Radius : null);
                // Document types with discount math pick their label at render: "TOTAL" when an
                // after-tax line exists, "GRAND TOTAL" otherwise. Vouchers and journals print
                // "AMOUNT".
                if (!Plain && DocDiscountMath.Carries(p.DocType))
                    e.FormulaText("If(totals.afterTaxLine, 'TOTAL · الإجمالي', 'GRAND TOTAL · الإجمالي')", stackX + 1.5, sumY + 0.9, labelW, m.Val + 0.5, color: d.GrandText);
                else
                    e.Text(Plain ? "AMOUNT · المبلغ" : "GRAND TOTAL · الإجمالي", stackX + 1.5, sumY + 0.9, labelW, m.Val + 0.5, 800, color: d.GrandText);
                // The grand total prints 2 sizes above the label rows, in the bar's text colour.
                e.Field("totals.grandTotal", stackX + labelW, sumY + 0.6, stackW - labelW - 1.5, m.Val + 2, 800, format: "money", align: "right", color: d.GrandText, wrap: false);
                sumY += barH + 0.8;

                // The after-tax discount block.
                if (!Plain && DocDiscountMath.Carries(p.DocType) && o.AfterShown && (o.Facts == null || !Gone("totals.afterTaxLine")))
                {
                    // After-tax discount, payable total and included VAT; each caption prints only
                    // when its value does.
                    Optional("Less: discount (after tax) · الخصم بعد الضريبة", "totals.afterTaxLine");
                    Optional("TOTAL PAYABLE · المبلغ المستحق", "totals.payableLine", 800);
                    Optional("VAT included · الضريبة المشمولة", "totals.vatIncludedLine");
                }
                // A receipt's settling totals - the settlement discount and what it cleared.
                if (Plain && IsVoucher && o.SettlementShown && (o.Facts == null || !Gone("totals.settlementDiscount")))
                {
                    // RV labels the settlement discount as allowed; other vouchers label it as
                    // received.
                    Optional(p.DocType == "RV" ? "Discount allowed (settlement) · الخصم المسموح به" : "Discount received (settlement) · الخصم المكتسب", "totals.settlementDiscount");
                    Optional("Settled against invoices · المسدد من الفواتير", "totals.settled", 700);
                }
                // Sales invoices (SI) add paid and balance rows; the balance is bold.
                if (p.Family == DocFamily.Tax && p.DocType is "SI")
                {
                    Total("Paid · المدفوع", "totals.paid", skipBlank: true);
                    Total("Balance due · المتبقي", "totals.balance", 700, skipBlank: true);
                }
                // Advances deducted from a sales invoice.
                if (p.DocType == "SI" && o.Facts != null && !Gone("doc.advanceNet"))
                {
                    // Advance references print above the deductions at their measured rows, so a
                    // long list pushes the rows below down.
                    e.Field("doc.advanceRefs", stackX + 1.5, sumY, stackW - 3, m.Small, 400, "Advance Tax Invoice", align: "right", color: Muted, height: Ln("doc.advanceRefs") * TemplateFactory.LineMm(m.Small));
                    sumY += Ln("doc.advanceRefs") * TemplateFactory.LineMm(m.Small) + 0.9;
                    Total("Less: Advance · ناقص: الدفعة المقدمة", "doc.advanceNet");
                    Total("Less: VAT on advance · ناقص: ضريبة الدفعة", "doc.advanceVat");
                    Total("Balance Net Value · صافي الرصيد", "doc.advanceBalance", 800);
                }
                // A stage invoice's approved total, this stage's share and what was billed so far.
                if (p.DocType == "STI" && o.Facts != null)
                {
                    // Stage invoices (STI) on measured builds show the approved total, this
                    // stage's share and the amount billed so far.
                    Total("Approved total (before VAT) · إجمالي المعتمد", "doc.stageApproved", skipBlank: true);
                    Total("This stage (before VAT) · هذه المرحلة", "doc.stageShare", skipBlank: true);
                    Total("Billed so far · المفوتر حتى الآن", "doc.stageBilledSoFar", 700, skipBlank: true);
                }
                // Stage invoices deducted from a final sales invoice.
                if (p.DocType == "SI" && o.Facts != null && !Gone("doc.stageNet"))
                {
                    // Stage references reserve their measured rows, as the advance references do.
                    e.Field("doc.stageRefs", stackX + 1.5, sumY, stackW - 3, m.Small, 400, "Stage invoices", align: "right", color: Muted, height: Ln("doc.stageRefs") * TemplateFactory.LineMm(m.Small));
                    sumY += Ln("doc.stageRefs") * TemplateFactory.LineMm(m.Small) + 0.9;
                    Total("Less: stage invoices · ناقص: فواتير المراحل", "doc.stageNet", 700);
                }
                // An estimate revision shows what was approved before and the job total if approved.
                if (p.DocType == "JCE")
                {
                    // Estimates add the prior approved and running totals; both labels are English
                    // only.
                    Total("Approved before", "estimate.priorApprovedInclVat", skipBlank: true);
                    Total("Job total if approved", "estimate.runningInclVat", skipBlank: true);
                }
                // The excess invoice number line prints only on insurance builds.
                if (insurance && !Gone("insurance.excessInvoiceNo"))
                {
                    e.Field("insurance.excessInvoiceNo", stackX + 1.5, sumY, stackW - 3, m.Small, 400, "Excess invoice", align: "right", color: Muted);
                    sumY += m.Step(m.Small);
                }
                // The frame wraps the stack from the band top to its last row.
                Frame(e, stackX, y, stackW, sumY - y + 0.4);
                double stackBottom = sumY + 0.4;

                // Without the amount-in-words chip, and on documents without tax particulars, the
                // band holds only the stack; the next-service and warranty rows are then not
                // drawn.
                if (!On("amountInWords") && !p.CarriesTaxParticulars)
                    return TemplateFactory.BandOf("summary", 0, e, stackBottom + 1.5);

                // Left: amount in words, both languages.
                double wordsY = y;
                y += 1.2;
                e.Text("AMOUNT IN WORDS", x0 + 1.5, y, wordsW * 0.6, m.Cap + 0.5, 800, color: d.Heading);
                e.Text("المبلغ بالحروف", x0 + wordsW * 0.4, y, wordsW * 0.6 - 1.5, m.Cap + 0.5, 700, "right", color: Muted);
                y += TemplateFactory.LineMm(m.Cap + 0.5) + 1;
                // A build without facts keeps a two-row reservation on A5.
                int enLines = o.Facts == null && m.A5 ? 2 : 1;
                int arLines = enLines;
                double enH = Math.Max(enLines, facts.WordsEnLines) * TemplateFactory.LineMm(m.Val - 0.5);
                double arH = Math.Max(arLines, facts.WordsArLines) * TemplateFactory.LineMm(m.Val - 0.5);
                // The amount in words is produced at render by the AmountInWords expression from
                // the grand total, in English and then in Arabic.
                e.FormulaText("AmountInWords(totals.grandTotal, 'en')", x0 + 1.5, y, wordsW - 3, m.Val - 0.5, color: Ink, lineHeight: enH);
                y += enH + 0.6;
                e.FormulaText("AmountInWords(totals.grandTotal, 'ar')", x0 + 1.5, y, wordsW - 3, m.Val - 0.5, rtl: true, color: Ink, lineHeight: arH);
                y += arH + 0.4;
                // Documents other than vouchers and journals add the payment and discount
                // summaries under the words.
                if (!Plain)
                    foreach (var (path, label) in new[] { ("doc.paymentSummary", "Payments"), ("doc.discountSummary", "Discounts") })
                    {
                        double sH = Ln(path) * TemplateFactory.LineMm(m.Small);
                        e.Field(path, x0 + 1.5, y, wordsW - 3, m.Small, 400, label, color: Muted, height: Ln(path) > 1 ? sH : null);
                        y += sH + 0.4;
                    }
                // The words frame wraps the heading, both languages and the summaries.
                Frame(e, x0, wordsY, wordsW, y - wordsY + 0.4);
                y += 0.4;

                // The band ends below the taller of the stack and the words column. The
                // next-service row follows, then the warranty row; each returns y unchanged when
                // it does not apply.
                return TemplateFactory.BandOf("summary", 0, e, WarrantyRow(e, NextServiceRow(e, Math.Max(stackBottom, y) + 1.2)) + 1);

                // A stack row whose caption is wrapped in a render-time If, so the caption prints
                // only when the bound value is present. Single quotes in the label are doubled to
                // stay inside the expression's string literal.
                void Optional(string label, string binding, int weight = 400)
                {
                    // The caption prints only when the bound value does.
                    string en = $"If({binding}, '{label.Replace("'", "''")}', '')";
                    e.FormulaText(en, stackX + 1.5, sumY + 0.2, labelW, lab, color: weight >= 700 ? Ink : Muted);
                    e.Field(binding, stackX + labelW, sumY, stackW - labelW - 1.5, lab, weight, format: "money", align: "right", color: Ink);
                    sumY += m.Step(lab);
                }
                // A stack row with a fixed caption. With skipBlank it is left out when the printer
                // has hidden the path; bold rows print their caption in full ink.
                void Total(string label, string binding, int weight = 400, double? size = null, bool skipBlank = false)
                {
                    if (skipBlank && Gone(binding)) return;
                    double sz = size ?? lab;
                    e.Text(label, stackX + 1.5, sumY + 0.2, labelW, sz, weight, color: weight >= 700 ? Ink : Muted);
                    e.Field(binding, stackX + labelW, sumY, stackW - labelW - 1.5, sz, weight, format: "money", align: "right", color: Ink, wrap: false);
                    sumY += m.Step(sz);
                }
            }

            /// <summary>
            /// Selmetix's receipt and payment voucher summary: the amount in words in both languages,
            /// and the settlement totals when shown.
            /// </summary>
            private string VoucherWordsBand()
            {
                // Selmetix voucher summary, full width: each language's words after a caption in the
                // left 24%, with a hair rule below each.
                var e = new Elements(f);
                double y = 2, lab = m.Val - 0.5;
                double wordsW = W * 0.24;
                if (On("amountInWords"))
                {
                    // At least one row for each language, more when measured.
                    double enH = Math.Max(1, facts.WordsEnLines) * TemplateFactory.LineMm(lab),
                           arH = Math.Max(1, facts.WordsArLines) * TemplateFactory.LineMm(lab);
                    e.Text("Amount in words", x0 + 1.5, y + 0.3, wordsW - 2, m.Small, 400, color: Muted);
                    e.FormulaText("AmountInWords(totals.grandTotal, 'en')", x0 + wordsW, y, W - wordsW - 1.5, lab, color: Ink, lineHeight: enH);
                    y += enH + 1.6;
                    e.Rule(x0, y, W, d.Hair, 0.1);
                    y += 1.4;
                    e.Text("المبلغ بالحروف", x0 + 1.5, y + 0.3, wordsW - 2, m.Small, 400, color: Muted);
                    e.FormulaText("AmountInWords(totals.grandTotal, 'ar')", x0 + wordsW, y, W - wordsW - 1.5, lab, color: Ink, lineHeight: arH, rtl: true);
                    y += arH + 1.6;
                    e.Rule(x0, y, W, d.Hair, 0.1);
                    y += 1.4;
                }
                // Settlement rows follow the same rules as in SummaryBand, spread across the full
                // width.
                if (o.SettlementShown && (o.Facts == null || !Gone("totals.settlementDiscount")))
                {
                    double labelW = W * 0.58;
                    // Local row writer: the caption through a render-time If at the left, the
                    // amount right-aligned from 58% of the width.
                    void TotalRow(string label, string binding, int weight = 400)
                    {
                        e.FormulaText($"If({binding}, '{label.Replace("'", "''")}', '')", x0 + 1.5, y + 0.2, labelW, lab,
                            color: weight >= 700 ? Ink : Muted);
                        e.Field(binding, x0 + labelW, y, W - labelW - 1.5, lab, weight, format: "money", align: "right", color: Ink);
                        y += m.Step(lab);
                    }
                    TotalRow(p.DocType == "RV" ? "Discount allowed (settlement) · الخصم المسموح به" : "Discount received (settlement) · الخصم المكتسب", "totals.settlementDiscount");
                    TotalRow("Settled against invoices · المسدد من الفواتير", "totals.settled", 700);
                }
                // The band ends 1 mm below the last row.
                return TemplateFactory.BandOf("summary", 0, e, y + 1);
            }

            /// <summary>The next-service line, when the document carries one.</summary>
            private double NextServiceRow(Elements e, double y)
            {
                // Needs measured facts, the chip and a shown path.
                if (o.Facts == null || !On("nextService") || Gone("nextService.line")) return y;
                // Returns and delivery notes (SR, DN) print no next-service row.
                if (p.DocType is "SR" or "DN") return y;
                // A shaded band one step tall plus 1.2 mm, with the title at the left, the English
                // line from 22% and the Arabic from 62% of the width.
                double bandH = m.Step(m.Val) + 1.2;
                e.Box(x0, y, W, bandH, Shade, Rule, 0.25);
                // Estimates and quotes read "SUGGESTED NEXT SERVICE".
                string title = p.DocType is "JCE" or "SQ" ? "SUGGESTED NEXT SERVICE" : "NEXT SERVICE";
                e.Text(title, x0 + 1.5, y + 1, W * 0.30, m.Cap + 0.5, 800, color: d.Heading);
                e.Field("nextService.line", x0 + W * 0.22, y + 0.6, W * 0.40, m.Val, 700, color: Ink);
                e.Field("nextService.lineAr", x0 + W * 0.62, y + 0.6, W * 0.38 - 1.5, m.Val, 700, color: Ink, rtl: true, align: "right");
                return y + bandH;
            }

            /// <summary>Item warranty line, on sales invoices only. Absent when the document leaves it blank.</summary>
            private double WarrantyRow(Elements e, double y)
            {
                // Only sales invoices, and only with facts, the warranty chip and the path shown.
                if (o.Facts == null || !On("warranty") || Gone("garage.itemWarrantyLine") || p.DocType != "SI") return y;
                e.Field("garage.itemWarrantyLine", x0 + 1.5, y + 0.4, W - 3, m.Small, 600, color: Ink);
                return y + m.Step(m.Small) + 0.8;
            }

            /// <summary>
            /// Footer band: bank details, terms, the reverse-charge statement, remarks, signatures
            /// and an optional footer line, stacked down from y.
            /// </summary>
            private string FooterBand()
            {
                var e = new Elements(f);
                double y = 3, small = m.Small;
                // Builds with values or facts print the three measured bank lines; others print
                // the single bank-details field.
                string[]? bank = facts.Values != null || o.Facts != null ? ["bank.l1", "bank.l2", "bank.l3"] : ["company.bankDetails"];
                // Bank details need money, the bank chip, a non-journal family and at least one
                // shown path.
                if (p.HasMoney && On("bank") && p.Family != DocFamily.Journal && bank.Any(path => !Gone(path)))
                {
                    // Without facts, only the tax family prints the bank box.
                    if (p.Family == DocFamily.Tax || o.Facts != null)
                    {
                        double boxTop = y;
                        // A4 gives the box a two-language heading; A5 has none and labels the
                        // first line instead.
                        if (!m.A5)
                        {
                            e.Text("BANK DETAILS", x0 + 1.5, y + 0.9, W * 0.4, m.Cap + 0.5, 800, color: d.Heading);
                            e.Text("البيانات المصرفية", x0 + W * 0.5, y + 0.9, W * 0.5 - 1.5, m.Cap + 0.5, 700, "right", color: Muted);
                            y += TemplateFactory.LineMm(m.Cap + 0.5) + 1.8;
                        }
                        else y += 0.9;
                        bool first = true;
                        foreach (var path in bank.Where(path => !Gone(path)))
                        {
                            int lines = Ln(path);
                            double h = lines * TemplateFactory.LineMm(small);
                            // Each line reserves its measured rows; on A5, the first printed line
                            // carries the "Bank" label.
                            e.Field(path, x0 + 1.5, y, W - 3, small, 400, m.A5 && first ? "Bank" : null, color: Ink, height: lines > 1 ? h : null);
                            y += h + 0.7;
                            first = false;
                        }
                        y += 0.8;
                        Card(e, x0, boxTop, W, y - boxTop);
                        y += 1.5;
                    }
                }
                // Terms & conditions - an estimate that prints its own terms skips these.
                var estTerms = Est;
                // An estimate that prints its own terms table drops the printer's terms here, so
                // terms do not print twice.
                bool finalWords = estTerms is { Terms: true };
                string termsEn = On("terms") && !finalWords ? o.TermsEn : "";
                string termsAr = On("terms") && !finalWords ? o.TermsAr : "";
                if (termsEn.Length > 0 || termsAr.Length > 0)
                {
                    double boxTop = y;
                    // The element mark is taken before the heading and text are added, and is
                    // handed to the Selmetix tinted card drawn after them.
                    int termsMark = e.Mark;
                    e.Text("TERMS & CONDITIONS", x0 + 1.5, y + 0.9, W * 0.4, m.Cap + 0.5, 800, color: d.Heading);
                    e.Text("الشروط والأحكام", x0 + W * 0.5, y + 0.9, W * 0.5 - 1.5, m.Cap + 0.5, 700, "right", color: Muted);
                    y += TemplateFactory.LineMm(m.Cap + 0.5) + 1.8;
                    // Both languages side by side only on A4; A5 keeps one column with the Arabic beneath.
                    if (!m.A5 && termsEn.Length > 0 && termsAr.Length > 0)
                    {
                        // Two columns with 1.5 mm outer padding and a 6 mm gutter: 1.5 + half + 6
                        // + half + 1.5 = W, so half = (W - 9) / 2, which is 90.5 mm on a 190 mm
                        // column.
                        double half = (W - 9) / 2;
                        // Both columns reserve the taller language's rows, so the card closes
                        // below both.
                        double h = Math.Max(LinesOf(termsEn, half, small), LinesOf(termsAr, half, small)) * TemplateFactory.LineMm(small);
                        e.Text(termsEn, x0 + 1.5, y, half, small, 400, color: Ink, lineHeight: h);
                        e.Text(termsAr, x0 + 1.5 + half + 6, y, half, small, 400, "right", color: Ink, lineHeight: h);
                        y += h + 0.8;
                    }
                    else
                    {
                        // One column: English first, then Arabic right-aligned below it, each at
                        // least one row.
                        if (termsEn.Length > 0)
                        {
                            double h = Math.Max(1, LinesOf(termsEn, W - 3, small)) * TemplateFactory.LineMm(small);
                            e.Text(termsEn, x0 + 1.5, y, W - 3, small, 400, color: Ink, lineHeight: h);
                            y += h + 0.8;
                        }
                        if (termsAr.Length > 0)
                        {
                            double h = Math.Max(1, LinesOf(termsAr, W - 3, small)) * TemplateFactory.LineMm(small);
                            e.Text(termsAr, x0 + 1.5, y, W - 3, small, 400, "right", color: Ink, lineHeight: h);
                            y += h + 0.8;
                        }
                    }
                    y += 0.4;
                    // Selmetix fills the terms card with its tint.
                    Card(e, x0, boxTop, W, y - boxTop, fill: Em ? d.Tint : null, mark: termsMark);
                    y += 1.5;
                }

                // The signature list always holds at least one box, so the column division in
                // SignaturesBar never divides by zero.
                var labels = SignatureLabels();
                // The QR code is only for tax invoices on A4.
                bool qr = p.IsTaxInvoice && f.Class == PaperClass.A4;
                // Remarks beside the signatures on a narrow sheet.
                bool sideBy = m.A5 && !Plain && labels.Count <= 2 && On("notes");
                // On A5, a non-plain document with two or fewer signatures and the notes chip puts
                // remarks in the left 56% and the signatures beside them.
                double remarksW = sideBy ? Math.Round(W * 0.56, 2) : W;
                // Notes rows come from Measure unless the printer hides notes.
                int noteLines = Gone("doc.notes") ? 0 : facts.NotesLines;
                // Default remarks print only on measured builds where the document's notes are
                // hidden and the remark path is shown.
                int remarksEn = o.Facts != null && Gone("doc.notes") && !Gone("print.remarksEn") ? facts.RemarksEnLines : 0;
                int remarksAr = o.Facts != null && Gone("doc.notes") && !Gone("print.remarksAr") ? facts.RemarksArLines : 0;
                // The reverse-charge statement prints above the remarks and the signatures.
                if (p.IsTaxInvoice && !Gone("doc.rcmStatement"))
                {
                    // Tax invoices print the reverse-charge statement in both languages, two steps
                    // tall, before the remarks and signatures.
                    e.Field("doc.rcmStatement", x0 + 1.5, y, W - 3, small, 700, color: Ink);
                    e.Field("doc.rcmStatementAr", x0 + 1.5, y + m.Step(small), W - 3, small, 700, color: Ink, rtl: true, align: "right");
                    y += 2 * m.Step(small);
                }
                if (sideBy)
                {
                    // Side by side, the signature boxes take the remarks column's height.
                    double sigH = RemarksColumn(y);
                    SignaturesBar(x0 + remarksW + 3, W - remarksW - 3, y, sigH);
                    y += sigH + 1.5;
                }
                else
                {
                    // Otherwise remarks come first when the notes chip is on, then the signatures
                    // at a fixed height.
                    if (On("notes")) y += RemarksColumn(y) + 1.5;
                    double sigH = m.A5 ? 12 : 20;       // 12 mm is a working signature on an A5 slip
                    // With a QR code, the signatures stop 24 mm short, leaving room for the 20 mm
                    // code that ends 1 mm from the right edge.
                    SignaturesBar(x0, qr ? W - 24 : W, y, sigH);
                    // A tax invoice on A4 carries a QR code of its number beside the signatures.
                    if (qr)
                        e.Barcode("QR", "doc.docNo", x0 + W - 21, y, 20, 20);
                    y += sigH + 1.5;
                }
                // A footer line in both languages, on measured builds when either one is shown.
                if (o.Facts != null && (!Gone("print.footerLine") || !Gone("print.footerLineAr")))
                {
                    e.Field("print.footerLine", x0 + 1.5, y, W * 0.5 - 2, small, 600, color: Muted);
                    e.Field("print.footerLineAr", x0 + W * 0.5, y, W * 0.5 - 1.5, small, 600, align: "right", color: Muted, rtl: true);
                    y += m.Step(small);
                }
                // The band ends 1 mm below the last content.
                return TemplateFactory.BandOf("footer", 0, e, y + 1);

                // Draws the remarks card at ry and returns its height. The document's notes come
                // first, then the default English and Arabic remarks, then ruled lines.
                double RemarksColumn(double ry)
                {
                    double start = ry;
                    e.Text("REMARKS", x0 + 1.5, ry + 0.9, remarksW * 0.4, m.Cap + 0.5, 800, color: d.Heading);
                    e.Text("ملاحظات", x0 + remarksW * 0.5, ry + 0.9, remarksW * 0.5 - 1.5, m.Cap + 0.5, 700, "right", color: Muted);
                    ry += TemplateFactory.LineMm(m.Cap + 0.5) + 1.8;
                    // The document's own notes print first, then the company's default remarks.
                    if (noteLines > 0)
                    {
                        // Notes use their measured rows.
                        double h = noteLines * TemplateFactory.LineMm(small);
                        e.Field("doc.notes", x0 + 1.5, ry, remarksW - 3, small, 400, color: Ink, height: h);
                        ry += h + 1;
                    }
                    // Each default remark reserves its measured rows, with 0.6 mm after it.
                    if (remarksEn > 0)
                    {
                        double h = remarksEn * TemplateFactory.LineMm(small);
                        e.Field("print.remarksEn", x0 + 1.5, ry, remarksW - 3, small, 400, color: Ink, height: h);
                        ry += h + 0.6;
                    }
                    if (remarksAr > 0)
                    {
                        double h = remarksAr * TemplateFactory.LineMm(small);
                        e.Field("print.remarksAr", x0 + 1.5, ry, remarksW - 3, small, 400, align: "right", color: Ink, rtl: true, height: h);
                        ry += h + 0.6;
                    }
                    // Ruled writing lines fill the remaining line allowance.
                    int ruleLines = Math.Max(0, (m.A5 ? 2 : 3) - noteLines - remarksEn - remarksAr);
                    // Ruled writing lines make up an allowance of three rows on A4 and two on A5,
                    // less the rows printed above. On A4 with one note row, two rules are drawn
                    // 5.6 mm apart.
                    double ruleStep = m.A5 ? 5.0 : 5.6;
                    for (int i = 0; i < ruleLines; i++)
                    {
                        ry += ruleStep;
                        e.Rule(x0 + 1.5, ry, remarksW - 3, Hair, 0.15);
                    }
                    ry += 1.2;
                    Card(e, x0, start, remarksW, ry - start);
                    return ry - start;
                }

                // Draws the signature boxes across sw, one per label, each sigH tall.
                void SignaturesBar(double sx, double sw, double sy, double sigH)
                {
                    int n = labels.Count;
                    // n equal columns with 3 mm gaps: on 166 mm with two boxes, each is (166 - 3)
                    // / 2 = 81.5 mm.
                    double gap = 3, col = (sw - gap * (n - 1)) / n;
                    for (int i = 0; i < n; i++)
                    {
                        double cx = sx + i * (col + gap);
                        Frame(e, cx, sy, col, sigH);
                        // The signing line sits 6.2 mm above the box bottom, with the caption
                        // below it.
                        e.Rule(cx + 3, sy + sigH - 6.2, col - 6, Hair, 0.2);
                        // Boxes under 40 mm print only the short person label, without the Arabic
                        // caption.
                        bool tight = col < 40;
                        e.Text(tight ? labels[i].person : labels[i].en, cx + 1.5, sy + sigH - 5.0, tight ? col - 3 : col * 0.6, m.Cap + 0.5, 800, color: Ink);
                        if (!tight) e.Text(labels[i].ar, cx + col * 0.4, sy + sigH - 5.0, col * 0.6 - 1.5, m.Cap + 0.5, 700, "right", color: Muted);
                        // A signature image path, when set, fills the box above the line. The
                        // customer box also shows the receiver's name on money documents when the
                        // chip, the path and GaragePrintSettings.Applies allow it.
                        if (labels[i].approved != null)
                            e.Image(labels[i].approved!, cx + 3, sy + 1, col - 6, sigH - 8, searchOnly: true, "left");
                        // The customer's box carries the receiver's name when the document has one.
                        if (labels[i].person == "Customer" && On("receivedBy") && p.HasMoney && !Gone("garage.receivedBy")
                            && GaragePrintSettings.Applies(p.DocType))
                            e.Field("garage.receivedBy", cx + 1.5, sy + 1, col - 3, m.Small, 700,
                            label: "Received by", color: Ink, height: 2 * TemplateFactory.LineMm(m.Small));
                        // Stamped boxes get the company stamp at their right, on A4 only.
                        if (labels[i].stamped && !m.A5)
                            e.Image("company.stamp", cx + col - 26, sy + 1, 22, sigH - 8, searchOnly: true, "right");
                    }
                }
            }

            /// <summary>The signature boxes a document prints.</summary>
            private List<(string en, string ar, string? approved, bool stamped, string person)> SignatureLabels()
            {
                // Vouchers and journals always print three boxes; the third box's caption depends
                // on the document type.
                if (IsVoucher || IsJournal)
                {
                    // Receipts (RV, ADR) and payments (PV, ADP, EXP) name the receiver; every
                    // other type reads "Checked by".
                    var receiving = p.DocType switch
                    {
                        "RV" or "ADR" => ("Received by", "استلمه"),
                        "PV" or "ADP" or "EXP" => ("Receiver's signature", "توقيع المستلم"),
                        _ => ("Checked by", "راجعه"),
                    };
                    // Only the approver's box is stamped, and none carries a signature image.
                    return
                    [
                        ("Prepared by", "أعدّه", null, false, "Prepared by"),
                        ("Approved by", "اعتمده", null, true, "Approved by"),
                        (receiving.Item1, receiving.Item2, null, false, "Received by"),
                    ];
                }
                // Other documents build their list from chips, or on estimates from the estimate's
                // own toggles.
                var r = new List<(string en, string ar, string? approved, bool stamped, string person)>();
                var est = Est;
                // An estimate's own signature and stamp toggles take precedence over the print chips.
                bool preparedBy = est != null ? (est.ShowSignature || est.ShowStamp) : On("signatureAdvisor");
                // The preparer's box shows the company signature unless an estimate hides it, and
                // is stamped unless an estimate hides the stamp.
                if (preparedBy)
                    r.Add(("Prepared by", "أعدّه", est == null || est.ShowSignature ? "company.signature" : null,
                        est == null || est.ShowStamp, "Prepared by"));
                // A customer box on money documents: estimates and quotes ask for approval, others
                // for acceptance, and only JCE binds the customer's approval signature image.
                if (p.HasMoney && (est != null ? est.ShowCustomerSignature : On("signatureCustomer")))
                    r.Add((p.DocType is "JCE" or "SQ" ? "Customer approval" : "Customer acceptance", p.DocType is "JCE" or "SQ" ? "موافقة العميل" : "استلام العميل",
                        p.DocType == "JCE" ? "estimate.approvalSignature" : null, false, "Customer"));
                // Never empty: a plain prepared-by box is the fallback.
                if (r.Count == 0) r.Add(("Prepared by", "أعدّه", null, false, "Prepared by"));
                return r;
            }

            /// <summary>The print time, page number and credit line at the foot of every page.</summary>
            private string PageStrip()
            {
                // Footer strip at the bottom of every page: a hair rule, the print time, the page
                // count in the centre and the credit line at the right.
                var e = new Elements(f);
                double fs = m.A5 ? 8 : 6.5;
                e.Rule(x0, 0.6, W, Hair, 0.15);
                e.Text("Printed", x0, 1.6, W * 0.11, fs, 400, color: Muted);
                // NOW() and PAGEOF() are render-time expressions, filled in per page.
                e.FormulaText("NOW()", x0 + W * 0.11, 1.6, W * 0.3, fs, color: Muted);
                e.FormulaText("PAGEOF()", x0 + W * 0.4, 1.6, W * 0.2, fs, align: "center", color: Ink);
                e.Text("Powered by Talroria Garage Pro", x0 + W * 0.62, 1.6, W * 0.38, fs, 400, "right", color: Muted);
                // The strip band is a fixed 6.5 tall.
                string band = TemplateFactory.BandOf("footer", 6.5, e);
                // The repeat and bottom flags are added by rewriting the band JSON, as for the
                // other repeating bands.
                return band.Replace("\"kind\": \"footer\", ", "\"kind\": \"footer\", \"repeatOnEveryPage\": true, \"printAtBottom\": true, ");
            }
        }
    }
}
