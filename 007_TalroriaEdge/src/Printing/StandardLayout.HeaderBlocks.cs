/*
 * Builds the header of a printed document layout: a title panel with optional copy marking,
 * document number and QR code, plus stacked label/value rows for dates, the counterparty and
 * references. Each block adds elements to the shared Elements collection at absolute coordinates.
 * Which rows appear depends on the document type and family and on flags such as _money, _tax and
 * _stmt. Rows stack by advancing a running y by Pitch after each one, and PartyBlock and RefsBlock
 * return the y after their last row so the caller can place content below.
 */
namespace Talroria.Edge.Printing;

internal sealed partial class StandardLayout
{
    private void TitleBlock(Elements e)
    {
        // When a QR code is printed, 25 units come off the title width so the text stays clear of
        // the 24-unit code at the column's right edge.
        double w = _qr ? ColW - 25 : ColW;
        // Std style puts every title element directly at RX with end alignment and returns before
        // either boxed style is drawn.
        if (Std)
        {
            if (_p.NeedsCopyMarking)
                e.Text(Lbl("ORIGINAL", "الأصل"), RX, 1.9, w, 6, 600, End, null, Muted, null, 3.2,
                    null, null, null, new Flow("clip", true, false, null, null, null, null), _mir);
            // The title lives in the doc.title/doc.titleAr frames.
            if (_p.AdvanceTaxInvoice)
            {
                e.Field("doc.title", RX, 5, w, 17, 800, null, null, End, _mir, Brand, null, 8,
                    null, null, false, null, new Flow("shrink", true, false, null, null, null, null));
                e.Field("doc.titleAr", RX, 13.6, w, 12, 600, null, null, End, true, Muted, null, 6.4,
                    null, null, false, null, new Flow("shrink", true, false, null, null, null, null));
            }
            else
            {
                // Other document types print the fixed TitleEn/TitleAr strings; the Arabic line
                // passes true as its last argument instead of _mir.
                e.Text(_p.TitleEn, RX, 5, w, 17, 800, End, null, Brand, null, 8,
                    null, null, null, new Flow("shrink", true, false, null, null, null, null), _mir);
                e.Text(_p.TitleAr, RX, 13.6, w, 12, 600, End, null, Muted, null, 6.4,
                    null, null, null, new Flow("shrink", true, false, null, null, null, null), true);
            }
            // Only advance tax invoices get a number label; it takes a 30-wide start-aligned slot
            // while docNo is end-aligned on the same row.
            if (_p.AdvanceTaxInvoice)
                e.Field("doc.numberLabel", RX, 21.4, 30, SzL, 400, null, null, Start, _mir, Muted,
                    null, 4, null, null, true, null, new Flow("clip", true, false, null, null, null, null));
            e.Field("doc.docNo", RX, 20.8, w, 11, 700, null, null, End, _mir, Ink, null, 6,
                null, null, false, null, new Flow("shrink", true, false, null, null, null, null));
            // The QR encodes doc.docNo; at x = RX + ColW − 24 its right edge meets the column
            // edge, which is why w was reduced above.
            if (_qr) e.Barcode("QR", "doc.docNo", RX + ColW - 24, 5, 24, 24);
            return;
        }
        bool mod = Mod;
        // Mod draws its text over a brand-filled box, so it switches to white and soft colours;
        // the other style uses brand, muted and ink.
        string titleColor = mod ? White : Brand, sub = mod ? Soft : Muted, num = mod ? White : Ink;
        double tx, tw;
        string align;
        if (mod)
        {
            // The Mod panel is w wide and 29 high, and its text is inset 4 on each side, so tw = w
            // − 8.
            e.Box(RX, 0, w, 29, Brand, Brand, 0.05, null, false, 2.5, false);
            tx = RX + 4; tw = w - 8; align = Start;
        }
        else
        {
            // The fallback panel always spans x 106 to 200, whatever RX is, and its text is
            // centred within w − 6.
            e.Box(106, 0, 94, 28.5, Soft, Ink, 0.3);
            tx = RX; tw = w - 6; align = "center";
        }
        if (_p.NeedsCopyMarking)
            e.Text(Lbl("ORIGINAL", "الأصل"), tx, mod ? 2 : 1.2, mod ? tw : 40, 6, 600,
                mod ? End : Start, null, sub, null, 3.2, null, null, null,
                new Flow("clip", true, false, null, null, null, null), _mir);
        // Mod uses weight 400 at size 20 from y 4.6, and the fallback uses 700 at 16 from 3.8; the
        // Arabic title sits 9.4 lower in both.
        double ty1 = mod ? 4.6 : 3.8, s1 = mod ? 20 : 16;
        int w1 = mod ? 400 : 700;
        if (_p.AdvanceTaxInvoice)
        {
            e.Field("doc.title", tx, ty1, tw, s1, w1, null, null, align, _mir, titleColor, null, 9,
                null, null, false, null, new Flow("shrink", true, false, null, null, null, null));
            e.Field("doc.titleAr", tx, ty1 + 9.4, tw, 11.5, 400, null, null, align, true, sub, null, 6,
                null, null, false, null, new Flow("shrink", true, false, null, null, null, null));
        }
        else
        {
            e.Text(_p.TitleEn, tx, ty1, tw, s1, w1, align, null, titleColor, null, 9, null,
                null, null, new Flow("shrink", true, false, null, null, null, null), _mir);
            e.Text(_p.TitleAr, tx, ty1 + 9.4, tw, 11.5, 400, align, null, sub, null, 6, null,
                null, null, new Flow("shrink", true, false, null, null, null, null), true);
        }
        double ty2 = mod ? 21.4 : 21;
        if (_p.AdvanceTaxInvoice)
            e.Field("doc.numberLabel", tx, ty2 + 0.6, 30, SzL, 400, null, null, Start, _mir, sub,
                null, 4, null, null, true, null, new Flow("clip", true, false, null, null, null, null));
        // When the number label takes the start side, the number is end-aligned so the two don't
        // overlap; otherwise it follows the panel's alignment.
        e.Field("doc.docNo", tx, ty2, tw, 11, 700, null, null, _p.AdvanceTaxInvoice ? End : align,
            _mir, num, null, 6, null, null, false, null, new Flow("shrink", true, false, null, null, null, null));
        // The QR x is taken from 200 rather than RX: 176 in Mod and 174 in the fallback.
        if (_qr) e.Barcode("QR", "doc.docNo", 200 - (mod ? 24 : 26), mod ? 4 : 3.8, 24, 24);
    }

    private void DateRows(Elements e, double rx0, double rw)
    {
        // Rows start at y 31, below the title panel, and values begin 40·Cz to the right of the
        // row's left edge.
        double r = 31, vx = rx0 + 40 * Cz;
        Row(e, rx0, rw, vx, r, "Date", "التاريخ", "doc.date", "date", true, false, true); r += Pitch;
        if (_stmt)
        {
            Row(e, rx0, rw, vx, r, "Period from", "من تاريخ", "doc.periodFrom", "date", false, false, true); r += Pitch;
            Row(e, rx0, rw, vx, r, "Period to", "إلى تاريخ", "doc.periodTo", "date", false, false, true); r += Pitch;
        }
        if (_p.AdvanceTaxInvoice)
        {
            // For example, DocType "ACN" or "ADN" gives "Advance date", "ATP" gives "Date of
            // payment", and any other advance type gives "Date of receipt".
            Row(e, rx0, rw, vx, r, _p.DocType == "ATP" ? "Date of payment" :
                ((_p.DocType == "ACN" || _p.DocType == "ADN") ? "Advance date" : "Date of receipt"),
                _p.DocType == "ATP" ? "تاريخ الدفع" :
                ((_p.DocType == "ACN" || _p.DocType == "ADN") ? "تاريخ الدفعة" : "تاريخ استلام الدفعة"),
                "doc.receiptDate", "date"); r += Pitch;
        }
        // A due date appears only on sales or purchase money documents that are not quotations,
        // order-like, credit-like or a GRN.
        if (_p.Family is DocFamily.Sales or DocFamily.Purchase && _money && !_sq && !_orderLike && !_creditLike && _p.DocType != "GRN")
        { Row(e, rx0, rw, vx, r, "Due date", "تاريخ الاستحقاق", "doc.dueDate", "date"); r += Pitch; }
        if (_tax && !_p.AdvanceTaxInvoice)
        { Row(e, rx0, rw, vx, r, "Date of supply", "تاريخ التوريد", "doc.supplyDate", "date"); r += Pitch; }
        Row(e, rx0, rw, vx, r, "Manual ref. no", "الرقم اليدوي", "doc.manualRef"); r += Pitch;
        // Place of supply is limited to this fixed list of seven document types.
        if (_p.DocType is "SI" or "PI" or "SR" or "PR" or "SQ" or "SO" or "DN")
        { Row(e, rx0, rw, vx, r, "Place of supply", "مكان التوريد", "doc.emirate"); r += Pitch; }
        if (_money && _p.Family is DocFamily.Sales or DocFamily.Purchase && !_orderLike && !_creditLike && _p.DocType != "GRN")
        { Row(e, rx0, rw, vx, r, "Payment terms", "شروط الدفع", "doc.paymentTermName"); r += Pitch; }
        if (_money) { Row(e, rx0, rw, vx, r, "Currency", "العملة", "doc.currency", null, false, false, true); r += Pitch; }
        if (_money) { Row(e, rx0, rw, vx, r, "Exchange rate", "سعر الصرف", "doc.fxNote"); r += Pitch; }
        // Status is always the last row, so its y depends on how many conditional rows came before
        // it.
        Row(e, rx0, rw, vx, r, "Status", "الحالة", "doc.status", null, true, false, false, "doc.status != 'SUBMITTED'"); r += Pitch;
    }

    private double PartyBlock(Elements e, double x, double w, double y0)
    {
        double y = y0;
        // Without a party label no party section is drawn and y0 comes back unchanged, so nothing
        // is reserved for it.
        if (_p.PartyLabel == null) return y;
        // In Cls style the caption gets an extra gap of 0.5 on A5 and 1.2 otherwise.
        Caption(e, x, w, y, _p.PartyLabel, _p.PartyLabelAr ?? ""); y += Pitch + (Cls ? (_a5 ? 0.5 : 1.2) : 0);
        // y advances by a fixed 5.4 and then 4.8 after the two name fields, whatever the length of
        // the names.
        e.Field("party.name", x, y, w, X0, 700, null, null, Start, _mir, Ink, null, 5.4,
            null, null, false, null, new Flow("grow", false, false, null, null, null, null)); y += 5.4;
        e.Field("party.nameAr", x, y, w, 9, 400, null, null, Start, true, Ink, null, 4.8,
            null, null, true, null, new Flow("grow", false, true, null, null, null, null)); y += 4.8;
        // Party values start at 38·Cz, slightly left of the 40·Cz used by the date and reference
        // rows.
        double vx = x + 38 * Cz;
        Row(e, x, w, vx, y, "Code", "الرمز", "party.code"); y += Pitch;
        Row(e, x, w, vx, y, "Address", "العنوان", "party.address", null, false, true, false, null, null, 22); y += Pitch;
        Row(e, x, w, vx, y, "PO Box", "ص.ب", "party.poBox"); y += Pitch;
        Row(e, x, w, vx, y, "Contact", "الشخص المسؤول", "party.contactPerson", null, false, true, false, null, null, 9); y += Pitch;
        Row(e, x, w, vx, y, "Phone", "الهاتف", "party.phone"); y += Pitch;
        Row(e, x, w, vx, y, "Email", "البريد الإلكتروني", "party.email", null, false, true, false, null, null, 9); y += Pitch;
        Row(e, x, w, vx, y, "TRN", "الرقم الضريبي", "party.trn", null, true); y += Pitch;
        Row(e, x, w, vx, y, "Trade licence", "رقم الرخصة التجارية", "party.tradeLicense"); y += Pitch;
        // The returned y sits one Pitch below the trade licence row, ready for the next block.
        return y;
    }

    private double RefsBlock(Elements e, double x, double w, double y0)
    {
        double ry = y0;
        // Only non-Std styles print a "References" caption, with the same Cls gap rule as the
        // party block.
        if (!Std) { Caption(e, x, w, ry, "References", "المراجع"); ry += Pitch + (Cls ? (_a5 ? 0.5 : 1.2) : 0); }
        double rx = x + 40 * Cz;
        // Each R call prints one row at ry and moves down, so the order of calls here is the
        // printed order.
        if (_p.AdvanceTaxInvoice) R("Advance against", "الدفعة مقابل", "doc.advanceAgainst", null, true);
        if (_p.DocType == "ATP")
        {
            R("Supplier inv. no.", "رقم فاتورة المورد", "doc.supplierInvoiceNo", null, false, true);
            R("Supplier invoice date", "تاريخ فاتورة المورد", "doc.supplierInvoiceDate", "date");
        }
        if (_p.Family is DocFamily.Sales or DocFamily.Purchase)
        {
            // Quotations omit the LPO number and date rows.
            if (!_sq) { R("LPO no.", "رقم أمر الشراء", "doc.lpoNo"); R("LPO date", "تاريخ أمر الشراء", "doc.lpoDate", "date"); }
            if (_p.DocType == "SR") R("Original invoice", "الفاتورة الأصلية", "doc.originalInvoice", null, true, true);
            R(_p.DocType == "PI" ? "Order / receipt refs" : "Reference docs", "المستندات المصدر", "doc.sourceRefs", null, true);
            if (_p.DocType == "SI") R("Delivery notes", "مراجع التسليم", "doc.deliveryRefs", null, true);
            if (_p.DocType == "POS") R("Cashier", "الكاشير", "doc.cashier");
            R(_p.Family == DocFamily.Purchase ? "Requested by" : "Salesperson", _p.Family == DocFamily.Purchase ? "مقدم الطلب" : "مندوب المبيعات", "doc.salesmanName");
            if (_p.DocType is "PI" or "AP") { R("Supplier inv. no", "رقم فاتورة المورد", "doc.supplierInvoiceNo"); R("Supplier inv. date", "تاريخ فاتورة المورد", "doc.supplierInvoiceDate", "date"); }
            if (_p.DocType == "PR") R("Supplier credit ref", "مرجع إشعار المورد", "doc.supplierCreditRef");
            if (_p.DocType == "DN") { R("Driver", "اسم السائق", "doc.driverName"); R("Vehicle no.", "رقم المركبة", "doc.vehicleNo"); R("Gate pass no.", "رقم تصريح البوابة", "doc.gatePassNo"); R("Packages", "عدد الطرود", "doc.packages"); R("Gross weight", "الوزن الإجمالي", "doc.grossWeight"); }
            if (_p.DocType == "GRN") R("Received by", "المستلم", "doc.receivedBy");
        }
        if (_voucher || _journal) R("Reference docs", "المستندات المصدر", "doc.sourceRefs", null, true);
        if (_voucher) { R("Cheque no.", "رقم الشيك", "doc.chequeNo", null, false, true); R("Cheque date", "تاريخ الشيك", "doc.chequeDate", "date"); R("Bank", "بنك الشيك", "doc.chequeBank"); R("Payment ref.", "مرجع الدفع", "doc.chequeRef"); }
        // STN gets its own warehouse rows; the else-if keeps it from also printing the generic
        // warehouse and location pair.
        if (_p.DocType == "STN") { R("From warehouse", "من مستودع", "doc.fromWarehouse"); R("To warehouse", "إلى مستودع", "doc.toWarehouse"); R("Via transit", "عبر مستودع العبور", "doc.viaWarehouse"); R("Transfer status", "حالة التحويل", "doc.transferStatus"); R("Location", "الموقع", "doc.location"); }
        else if (_p.Family is DocFamily.Sales or DocFamily.Purchase or DocFamily.StockMove || _stockLines)
        { R("Warehouse", "المستودع", "doc.warehouseName"); R("Location", "الموقع", "doc.location"); }
        // The cost, job and project centre rows are appended for every document type.
        R("Cost centre", "مركز التكلفة", "doc.costCenter"); R("Job centre", "مركز العمل", "doc.jobCenter"); R("Project centre", "مركز المشروع", "doc.projectCenter");
        return ry;
        // R captures ry from the enclosing method, so each call advances the same position that
        // RefsBlock returns.
        void R(string l, string ar, string b, string? fmt = null, bool p = false, bool bo = false)
        { Row(e, x, w, rx, ry, l, ar, b, fmt, p, bo); ry += Pitch; }
    }
}
