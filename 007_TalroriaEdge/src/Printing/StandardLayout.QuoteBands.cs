
/*
 * Builds the bands for quotation and supply-agreement printouts: a cover card, a compact header, a
 * letter-style header, an agreement preamble, a closing line and a signature footer. Every method
 * starts a fresh builder with New(), places boxes, rules, fixed text and data fields bound to
 * paths such as doc.*, party.* and company.*, and returns Band() with a band kind, a height and an
 * extra property fragment. Vertical position is a running y offset that grows by fixed steps, so
 * band height comes from those sums and not from measured content. The shared _mir flag picks the
 * Arabic wording where the code chooses one language, and is passed to most placements, while
 * Arabic-only fields pass true instead.
 */
namespace Talroria.Edge.Printing;

internal sealed partial class StandardLayout
{
    // Cover card: brand line, company block, bilingual title, subject,
    // addressee and the document detail rows, then a page break.
    private string CoverBand()
    {
        // Each band gets its own builder, so elements placed here belong only to this band's
        // output.
        var b = New();

        // brand accent line above the band, then company line.
        b.Box(X0, 0, W, 1.4, Brand, Brand, 0.05);
        CompanyBlock(b);
        // The title block starts at a fixed 92 below the brand line, and every later element sits
        // below the previous one by a fixed step: the Arabic title lands at 105, the subject at
        // 117, the rule at 126 and the caption at 131.
        var y = 92.0;
        // The English title passes _mir as its last argument, while the Arabic title below always
        // passes true.
        b.Text(_p.TitleEn, X0, y, W, 30, 800, Start, null, Brand, null, 13, null, null, null,
            new Flow("shrink", true, false), _mir);
        y += 13;
        b.Text(_p.TitleAr, X0, y, W, 18, 600, Start, null, Muted, null, 9, null, null, null,
            new Flow("shrink", true, false), true);
        y += 12;
        b.Field("doc.proposalSubject", X0, y, W, 15, 700, null, null, Start, _mir, Ink,
            null, SzT, null, null, true, null, new Flow("grow", false, true, 30));
        y += 9;

        // Account block: the party's name, Arabic name and address.
        b.Rule(X0, y, 60, Brand, 0.6, 3); y += 5;
        Caption(b, X0, W, y, "Prepared for", "مقدم إلى");
        y += 4.8;
        // With the steps above, the party name sits at 135.8, the Arabic name at 142.2 and the
        // address at 147.8. The detail rows then begin at 156.2 after the extra 4.
        b.Field("party.name", X0, y, W, 13, 700, null, null, Start, _mir, Ink,
            null, 6.4, null, null, false, null, new Flow("grow", false, false, 20));
        y += 6.4;
        b.Field("party.nameAr", X0, y, W, 11, 400, null, null, Start, true, Ink,
            null, 5.6, null, null, true, null, new Flow("grow", false, true, 12));
        y += 5.6;
        b.Field("party.address", X0, y, W, SzV, 400, null, null, Start, _mir, Muted,
            null, 4.4, null, null, true, null, new Flow("grow", false, true, 13));
        y += 4.4;
        y += 4;

        // Document details, one row per field.
        double lw = 50, rw = 120;
        Row(b, X0, rw, lw, y, "Reference", "المرجع", "doc.docNo", null, true, false, true);
        y += Pitch;
        Row(b, X0, rw, lw, y, "Date", "التاريخ", "doc.date", "date", false, false, true);
        y += Pitch;
        Row(b, X0, rw, lw, y, "Validity", "الصلاحية", "doc.validityNote");
        y += Pitch;
        Row(b, X0, rw, lw, y, "Prepared by", "أعدّه", "doc.signatoryName");
        y += Pitch;
        Row(b, X0, rw, lw, y, "Designation", "المسمى الوظيفي",
            "doc.signatoryDesignation");
        y += Pitch;
        Row(b, X0, rw, lw, y, "Salesperson", "مندوب المبيعات",
            "doc.salesmanName");
        y += Pitch;
        // Six rows of Pitch each follow, so the height is 156.2 + 6 × Pitch + 4. The fragment asks
        // for a page break after the cover so it stands on its own page.
        return Band("header", y + 4, b, "\"pageBreakAfter\": true, ");
    }

    // Compact header: letterhead, title, meta rows and the party block on
    // one band.
    private string CompactHeaderBand()
    {
        var b = New();
        b.Box(X0, 0, W, 1.4, Brand, Brand, 0.05);
        CompanyBlock(b);
        TitleBlock(b);

        // Right meta column.
        var y = 31.0; const double mw = 149;
        // The meta column runs down the right half from 31. Its five rows end at 31 + 5 × Pitch,
        // while the party block below uses the fixed positions 60 and 62.
        Row(b, RX, ColW, mw, y, "Date", "التاريخ", "doc.date", "date", true, false, true);
        y += Pitch;
        Row(b, RX, ColW, mw, y, "Validity", "الصلاحية", "doc.validityNote", null,
            false, true, false, null, null, 9);
        y += Pitch;
        Row(b, RX, ColW, mw, y, "Payment terms", "شروط الدفع", "doc.paymentTermName");
        y += Pitch;
        Row(b, RX, ColW, mw, y, "Salesperson", "مندوب المبيعات", "doc.salesmanName");
        y += Pitch;
        // Only the Status row passes the expression doc.status != 'SUBMITTED' as a condition
        // argument.
        Row(b, RX, ColW, mw, y, "Status", "الحالة", "doc.status", null,
            true, false, false, "doc.status != 'SUBMITTED'");
        y += Pitch;

        // Party block: English name left, Arabic name right.
        b.Rule(X0, 60, W, Line, 0.2, 2);
        var py = 62.0;
        // If no party label is set, the caption falls back to "To" with an empty Arabic label.
        Caption(b, X0, W, py, _p.PartyLabel ?? "To", _p.PartyLabelAr ?? "");
        py += Pitch;
        b.Field("party.name", X0, py, ColW, 10, 700, null, null, Start, _mir, Ink,
            null, 5.4, null, null, false, null, new Flow("grow", false, false, 11));
        // The Arabic name sits at RX on the same py as the English name, so the two fill the left
        // and right columns of one line.
        b.Field("party.nameAr", RX, py, ColW, 9, 400, null, null, Start, true, Ink,
            null, 5.4, null, null, true, null, new Flow("grow", false, true, 11));
        py += 5.4;

        // Address and contact on the left, TRN and phone on the right.
        Row(b, X0, ColW, 40, py, "Address", "العنوان", "party.address", null,
            false, true, false, null, null, 9);
        // TRN and phone share py with address and contact, so each pair lines up across the two
        // columns.
        Row(b, RX, ColW, 139, py, "TRN", "الرقم الضريبي", "party.trn", null, true);
        py += Pitch;
        Row(b, X0, ColW, 40, py, "Contact", "الشخص المسؤول", "party.contactPerson");
        Row(b, RX, ColW, 139, py, "Phone", "الهاتف", "party.phone");
        py += Pitch;

        // Optional caveat line, centred.
        if (_p.Caveat is not null)
        {
            py += 1;
            // Lbl combines English and Arabic only when CaveatAr is set; otherwise the English
            // caveat is printed alone.
            b.Text(_p.CaveatAr is null ? _p.Caveat : Lbl(_p.Caveat, _p.CaveatAr),
                X0, py, W, SzT, 700, "center", null, Muted, null, 4.6, null, null, null,
                new Flow("grow", false, false, null, null, null, 2.5), _mir);
            py += 5;
        }
        // The band height is the final py, so a caveat makes the band 6 taller: 1 before the line
        // and 5 after it.
        return Band("header", py, b, "");
    }

    // Agreement preamble: one paragraph naming the parties.
    private string PreambleBand()
    {
        var b = New();
        // The {{...}} placeholders are left for data binding. Unlike Lbl labels, only one language
        // is printed, chosen by _mir.
        var preamble = "This Supply Agreement (No. {{doc.docNo}}) is made on {{doc.date}} " +
            "between {{company.name}} (the Seller) and {{party.name}} (the Buyer). The Seller " +
            "agrees to supply and the Buyer agrees to buy the goods described below, at the " +
            "prices in the schedule, with delivery, payment and warranty on the terms of this " +
            "agreement.";
        var preambleAr = "أُبرمت اتفاقية التوريد هذه (رقم {{doc.docNo}}) بتاريخ {{doc.date}} " +
            "بين {{company.name}} (البائع) و{{party.name}} (المشتري)، ويتعهد البائع بتوريد " +
            "البضائع الموضحة أدناه ويتعهد المشتري بشرائها بالأسعار المبينة في الجدول، على أن " +
            "يتم التسليم والدفع والضمان وفق شروط هذه الاتفاقية.";
        b.Text(_mir ? preambleAr : preamble, X0, 1, W, SzV, 400, Start, null, Ink, null, 4.6,
            null, null, null, new Flow("grow", false, false), _mir);
        // This is a summary band of fixed height 7 with a top margin of 3. The paragraph starts at
        // 1 inside it with a grow flow.
        return Band("summary", 7, b, "\"marginTop\": 3, ");
    }

    // Letter-style header: company block, reference meta on the right, then
    // addressee, subject, optional caveat and salutation.
    private string LetterHeadBand()
    {
        var b = New();

        b.Box(X0, 0, W, 1.4, Brand, Brand, 0.05);
        CompanyBlock(b);
        // Reference meta starts high at 6 because there is no title block here. Five rows follow
        // at steps of Pitch.
        var y = 6.0; const double mw = 149;
        Row(b, RX, ColW, mw, y, "Date", "التاريخ", "doc.date", "date", true, false, true);
        y += Pitch;
        Row(b, RX, ColW, mw, y, "Our ref.", "مرجعنا", "doc.docNo", null, true, false, true);
        y += Pitch;
        Row(b, RX, ColW, mw, y, "Attention", "عناية", "party.contactPerson");
        y += Pitch;
        Row(b, RX, ColW, mw, y, "Validity", "الصلاحية", "doc.validityNote", null,
            false, true, false, null, null, 9);
        y += Pitch;
        Row(b, RX, ColW, mw, y, "Salesperson", "مندوب المبيعات", "doc.salesmanName");
        y += Pitch;

        // Addressee under the rule, then the subject row.
        b.Rule(X0, 71, W, Line, 0.2, 2);
        // PartyBlock returns the y below the addressee, and the subject row starts 2 below it, so
        // the subject follows however tall PartyBlock made the addressee.
        var by = PartyBlock(b, X0, ColW, 73) + 2;
        Row(b, X0, W, 34, by, "Subject", "الموضوع", "doc.proposalSubject", null,
            true, true, false, null, null, 13);
        by += 5.2;
        // The caveat shifts the salutation down by 5.5 only when present. Lbl pairing follows the
        // same rule as in the compact header.
        if (_p.Caveat is not null)
        {
            b.Text(_p.CaveatAr is null ? _p.Caveat : Lbl(_p.Caveat, _p.CaveatAr),
                X0, by, W, 7, 600, Start, null, Muted, null, Pitch, null, null, null,
                new Flow("grow", false, false), _mir);
            by += 5.5;
        }
        // The salutation is chosen by _mir rather than paired, and it uses a clip flow.
        b.Text(_mir ? "السادة المحترمون،" : "Dear Sir / Madam,", X0, by, W, SzV, 400,
            Start, null, Ink, null, 5, null, null, null, new Flow("clip", true, false), _mir);
        by += 5.5;
        return Band("header", by, b, "");
    }

    // Closing line above the signatures.
    private string ClosingBand()
    {
        var b = New();
        // The closing uses the same 7-high summary band and margin as the preamble, so the two
        // space alike.
        b.Text(_mir
            ? "نتطلع إلى ردكم الكريم. وتفضلوا بقبول فائق الاحترام،"
            : "We look forward to your favourable reply. Yours faithfully,",
            X0, 1, W, SzV, 400, Start, null, Ink, null, 5, null, null, null,
            new Flow("grow", false, false), _mir);
        return Band("summary", 7, b, "\"marginTop\": 3, ");
    }

    // Signature footer: seller block on the left, buyer or acceptance block
    // on the right, stamp box at the far right. compact tightens the
    // vertical spacing.
    private string QuoteSignatures(bool agreement, bool compact = false)
    {
        var b = New();
        b.Rule(X0, 0.5, W, Line, 0.2);

        // Seller block.
        b.Text(Lbl(agreement ? "FOR THE SELLER" : "FOR AND ON BEHALF OF",
            agreement ? "عن البائع" : "عن وبالنيابة عن"),
            X0, 3, ColW, SzL, CapW, Start, null, Brand, null, 3.6, null, null, null,
            new Flow("clip", true, false), _mir);
        b.Field("company.name", X0, 7, ColW, 9, 700, null, null, Start, _mir, Ink,
            null, 5, null, null, false, null, new Flow("ellipsis", true, false));
        // compact changes every vertical measure. The signature image sits at 11.5 or 13, and the
        // stamp image sits 38 or 48 to its right, 1 higher.
        var signY = compact ? 11.5 : 13.0;
        b.Image("doc.signatorySignature", X0, signY, compact ? 34 : 44, compact ? 12 : 18, true);
        b.Image("doc.stampImage", X0 + (compact ? 38 : 48), signY - 1, compact ? 18 : 26, compact ? 15 : 22, true);
        // The seller rule sits at 26.5 compact or 36 full. Name, Arabic name, designation and
        // Arabic designation follow at +0.8, +5.2, +9.4 and +13.6.
        var lineY = compact ? 26.5 : 36.0;
        b.Rule(X0, lineY, 74, Ink, 0.25);
        b.Field("doc.signatoryName", X0, lineY + 0.8, ColW, SzV, 700, null, null, Start,
            _mir, Ink, null, 4.4, null, null, true, null, new Flow("ellipsis", true, false));
        b.Field("doc.signatoryNameAr", X0, lineY + 5.2, ColW, 8, 400, null, null, Start,
            true, Ink, null, Pitch, null, null, true, null, new Flow("ellipsis", true, false));
        b.Field("doc.signatoryDesignation", X0, lineY + 9.4, ColW, 8, 400, null, null, Start,
            _mir, Muted, null, Pitch, null, null, true, null, new Flow("ellipsis", true, false));
        b.Field("doc.signatoryDesignationAr", X0, lineY + 13.6, ColW, 8, 400, null, null, Start,
            true, Muted, null, Pitch, null, null, true, null, new Flow("ellipsis", true, false));

        // Buyer block: for quotations everything on the right is shown only
        // when the acceptance block is set.
        var gate = agreement ? (string?)null : "doc.acceptanceBlock";
        b.Text(Lbl(agreement ? "FOR THE BUYER" : "CUSTOMER ACCEPTANCE",
            agreement ? "عن المشتري" : "موافقة العميل"),
            RX, 3, ColW, SzL, CapW, Start, null, Brand, null, 3.6, null, null, gate,
            new Flow("clip", true, false), _mir);
        // Agreements name the buyer from party.name, while quotations print a fixed acceptance
        // sentence.
        if (agreement)
        {
            b.Field("party.name", RX, 7, ColW, 9, 700, null, null, Start, _mir, Ink,
                null, 5, null, null, false, null, new Flow("ellipsis", true, false));
        }
        else
        {
            b.Text(_mir ? "نوافق على هذا العرض وشروطه."
                    : "We accept this quotation and its terms.",
                RX, 7, ColW, 8, 400, Start, null, Ink, null, 5, null, null, gate,
                new Flow("clip", true, false), _mir);
        }
        var labels = new (string En, string Ar)[]
            { ("Name", "الاسم"), ("Signature", "التوقيع"), ("Date", "التاريخ") };
        var sigW = 57.0;

        // Name / signature / date lines.
        for (int i = 0; i < labels.Length; i++)
        {
            // Lines fall at 18, 27 and 36 in full mode and at 15, 21 and 27 in compact mode. Each
            // label sits 3.6 above its line and the rule box 2 below it.
            var ly = (compact ? 15.0 : 18.0) + i * (compact ? 6.0 : 9.0);
            b.Text(Lbl(labels[i].En, labels[i].Ar), RX, ly - 3.6, sigW, SzL, 400,
                Start, null, Muted, null, 3.4, null, null, gate,
                new Flow("clip", true, false), _mir);
            b.Box(RX, ly + 2, sigW, 0.25, Ink, Ink, 0.05, gate);
        }
        // The stamp box is fixed at x 172 and 28 wide, 17 or 24 tall, with its label at 17 or
        // 23.5.
        b.Box(172, compact ? 10 : 13, 28, compact ? 17 : 24, null, Line, 0.25, gate);
        b.Text(Lbl("Stamp", "الختم"), 172, compact ? 17.0 : 23.5, 28, SzL, 400,
            "center", null, Muted, null, 3.4, null, null, gate,
            new Flow("clip", true, false), _mir);
        // The height is lineY + 18.5, which is 45 compact or 54.5 full, leaving room below the
        // last seller field at lineY + 13.6.
        return Band("footer", lineY + 18.5, b, compact ? "\"marginTop\": 3, " : "\"marginTop\": 5, ");
    }
}
