/*
 * Builds the lower bands of a bilingual printed document as JSON band strings: an amount-in-words
 * and totals summary band, a notes or bank-details band, an RCM statement band, and then either a
 * signature row or a delivery acknowledgement panel. Each band method gets a new element set from
 * New(), places rules, boxes, text, fields and images at offsets from the band top, and keeps a
 * running vertical offset. It then wraps the elements with Band(name, height, elements).
 * FooterBand joins its bands with ",\n" and sizes the last band from the bottom offset that
 * Signatures or DeliveryPanel returns. The geometry branches on the Cls, Mod, Std and _a5 flags
 * and on the document type.
 */
using System;
using System.Linq;

namespace Talroria.Edge.Printing;

/// <summary>
/// Elementos del documento estándar: fila de importe en palabras y bandas de totales,
/// notas/referencias, firmas y panel de acuse de recepción — bilingües en espejo, con variantes
/// clásica / moderna / A5.
/// </summary>
internal sealed partial class StandardLayout
{
  /* Banda "in words": importe en palabras (inglés + árabe) y resúmenes de totales. */
  private string WordsBand()
  {
    var e = New();
    // Classic layout frames the band top with a box; other layouts draw a thin rule across the
    // width W.
    if (Cls) e.Box(X0, 0.8, W, 0.5, null, StandardLayout.Ink, 0.3, null, false, null, true);
    else e.Rule(X0, 0.8, W, StandardLayout.Line, 0.2);
    // y is the left column's running offset and starts 3 below the band top. Each row advances it
    // by Pitch, or by the 4.4 line height given to the word fields.
    double y = 3;
    Caption(e, Lx, Lw, y, "Amount in words", "المبلغ بالكلمات", null, null);
    y += Pitch;
    e.Field("totals.amountInWordsEn", Lx, y, Lw,
      SzV,
      700, null, null, Start, _mir, StandardLayout.Ink, null, 4.4, null, null, false, null,
      new Flow("grow", false, false, null, null, null, null), null, false);
    y += 4.4;
    // The Arabic words always print right-aligned with the mirror flag set to true, whatever _mir
    // is.
    e.Field("totals.amountInWordsAr", Lx, y, Lw, SzV,
      400, null, null, "right", true, StandardLayout.Ink, null, 4.4, null, null, true, null,
      new Flow("grow", false, true, null, null, null, null), null, false);
    y += 4.4;
    // Paneles de totales: izquierda resumen, derecha anticipo (sólo SI).
    double c = 3, d = RX + 40 * Cz;
    // Payment/discount summary stack on left. paidDoc / advanceTax get both.
    if (_p.Family is DocFamily.Si or DocFamily.Pi || _p.AdvanceTaxInvoice)
    {
      // A gap of 1 separates the word lines from the summary rows. The Discounts row prints for
      // every SI, PI or advance-tax case, but Payments prints only for paid documents or advance
      // tax invoices.
      y += 1;
      if (_paidDoc || _p.AdvanceTaxInvoice)
      {
        Row(e, Lx, Lw, Lx + 38 * Cz, y, "Payments", "ملخص الدفع",
          "doc.paymentSummary", null, false, true, false);
        y += Pitch;
      }
      Row(e, Lx, Lw, Lx + 38 * Cz, y, "Discounts", "ملخص الخصم",
        "doc.discountSummary", null, false, true, false);
      y += Pitch;
      // SI: el panel derecho detalla el anticipo deducido.
      if (_p.DocType == "SI")
      {
        // The right panel uses its own counter c, which starts at 3. Its rows therefore begin
        // level with the caption, independent of how far the left column has grown.
        Row(e, Rx, Rw, d, c, "Less: Advance Tax Invoice nos.", "✱", "doc.advanceRefs", null, false, false, false);
        c += Pitch;
        Row(e, Rx, Rw, d, c, "Less: Advance", "أقل: المقدّم", "doc.advanceNet", "money", false, false, false);
        c += Pitch;
        Row(e, Rx, Rw, d, c, "Less: VAT on advance", "أقل: ضريبة المقدّم", "doc.advanceVat", "money", false, false, false);
        c += Pitch;
        Row(e, Rx, Rw, d, c, "Balance Net Value", "الصافي", "doc.advanceBalance", "money", true, false, false);
        c += Pitch;
      }
    }
    // The band is as tall as the deeper column plus 1.5. For example, an SI with a paid document
    // gives a left column of 3 + Pitch + 8.8 + 1 + 2·Pitch = 12.8 + 3·Pitch and a right column of
    // 3 + 4·Pitch.
    return Band("summary", System.Math.Max(y, c) + 1.5, e);
  }

  /* "Notes / T&C" (+ "Bank details" cuando aplica) y "doc.rcmStatement" (RCM/margin). */
  private string FooterBand()
  {
    var e = New();
    // bw is the top offset of the notes block: 2.6 for full-size classic, and 2 otherwise.
    double bw = Cls ? (_a5 ? 2 : 2.6) : 2;
    // The heading reads NARRATION for journals and vouchers, TERMS & CONDITIONS for quotes and
    // order-like documents, and NOTES for everything else.
    var lblN = _journal || _voucher ? Lbl("NARRATION", "البيان")
      : (_sq || _orderLike ? Lbl("TERMS & CONDITIONS", "الشروط والأحكام")
      : Lbl("NOTES", "ملاحظات"));
    if (Cls)
    {
      // Classic frames two 94-wide boxes side by side, at X0 and at 106. The right box is drawn
      // under the same condition as the bank-details block below.
      e.Box(X0, 0.8, 94, 0.5, null, StandardLayout.Ink, 0.3, "doc.notes", true, null, true);
      if (_money && !_journal && _p.DocType != "GRN")
        e.Box(106, 0.8, 94, 0.5, null, StandardLayout.Ink, 0.3, "company.bankDetails", true, null, true);
    }
    e.Text(lblN, Lx, bw + LblDy, Lw, SzL,
      700, Start, null, StandardLayout.Brand, null, Pitch - LblDy, null, null, "doc.notes",
      new Flow("clip", true, true, null, Pitch, null, null), _mir);
    e.Field("doc.notes", Lx, bw + Pitch, Lw,
      8,
      400, null, null, Start, _mir, StandardLayout.Ink, null, 4, null, null, true, null,
      new Flow("grow", false, true, 44, null, null, null), null, false);
    // Bank details appear only on money documents that are neither journals nor GRN.
    if (_money && !_journal && _p.DocType != "GRN")
    {
      e.Text(Lbl("BANK DETAILS", "التفاصيل المصرفية"), Rx, bw + LblDy, Rw, SzL,
        700, Start, null, StandardLayout.Brand, null, Pitch - LblDy, null, null, "company.bankDetails",
        new Flow("clip", true, true, null, Pitch, null, null), _mir);
      e.Field("company.bankDetails", Rx, bw + Pitch, Rw,
        8,
        400, null, null, Start, _mir, StandardLayout.Ink, null, 4, null, null, true, null,
        new Flow("grow", false, true, null, null, null, null), null, false);
    }
    // After the label and the first line of notes, the offset advances a fixed 8.2. The RCM lines
    // are positioned from this value.
    bw += 8.2;
    string footJson;
    if (Cls)
    {
      // Inside this branch the height is bw + 2.4, for example 2.6 + 8.2 + 2.4 = 13.2 for
      // full-size classic.
      footJson = Band("footer", bw + (Cls ? 2.4 : 1), e);
      // Classic moves the English and Arabic RCM lines into a separate footer band. That band is 9
      // high with marginTop 1, and the lines sit at 0.5 and 4.5.
      var st = New();
      st.Field("doc.rcmStatement",
        X0, 0.5, W,
        8,
        700, null, null, Start, _mir, StandardLayout.Ink, null, 4, null, null, true, null,
        new Flow("grow", false, true, null, null, null, null), null, false);
      st.Field("doc.rcmStatementAr",
        X0, 4.5, W,
        8,
        400, null, null, "right", true, StandardLayout.Ink, null, 4, null, null, true, null,
        new Flow("grow", false, true, null, null, null, null), null, false);
      footJson += ",\n" + Band("footer", 9, st, "\"marginTop\": 1, ");
    }
    else
    {
      // Non-classic keeps the RCM lines in the same band below the notes, each adding 4. With bw
      // at 2 the height becomes 2 + 8.2 + 4 + 4 + 1 = 19.2.
      e.Field("doc.rcmStatement",
        X0, bw, W,
        8,
        700, null, null, Start, _mir, StandardLayout.Ink, null, 4, null, null, true, null,
        new Flow("grow", false, true, null, null, null, null), null, false);
      bw += 4;
      e.Field("doc.rcmStatementAr",
        X0, bw, W,
        8,
        400, null, null, "right", true, StandardLayout.Ink, null, 4, null, null, true, null,
        new Flow("grow", false, true, null, null, null, null), null, false);
      bw += 4;
      footJson = Band("footer", bw + 1, e);
    }
    // Statements end after the notes and RCM bands, with no signature or acknowledgement band.
    if (_stmt) return footJson;

    // delivery receipt has its own acknowledgement layout; others get the signature blocks.
    var e2 = New();
    if (!Cls) e2.Rule(X0, 0.5, W, Mod ? Accent : StandardLayout.Line, 0.2);
    // Both panels start at 1.5 in classic and 2.5 otherwise, and return their bottom offset. The
    // band adds 1 to it and gets marginTop 2 under Std, or 1 otherwise.
    double hs = _dn ? DeliveryPanel(e2, Cls ? 1.5 : 2.5) : Signatures(e2, Cls ? 1.5 : 2.5);
    return footJson + ",\n" + Band("footer", hs + 1, e2,
      "\"marginTop\": " + (Std ? "2" : "1") + ", ");
  }

  /* Firmas: etiqueta + línea + nombre (date / stamp extra) por firmante. */
  private double Signatures(Elements e, double sy)
  {
    // Each role tuple holds an English label, an Arabic label and a kind. Kind 1 receives the
    // preparedBy field, kind 2 gets shortened lines plus a stamp box, and kind 0 gets lines only.
    var roles = _p.DocType switch
    {
      "SQ" or "SO" => new[] { ("Prepared by", "أعدّه", 1), ("Approved by", "اعتمده", 0), ("Customer acceptance", "موافقة العميل", 2) },
      "PO" => new[] { ("Prepared by", "أعدّه", 1), ("Approved by", "اعتمده", 0), ("Supplier acknowledgement", "إقرار المورد", 2) },
      "GRN" => new[] { ("Received by", "المستلم", 1), ("Inspected by", "فحصه", 0), ("Approved by", "اعتمده", 0) },
      "STN" => new[] { ("Prepared by", "أعدّه", 1), ("Dispatched by", "سلّمه", 0), ("Received by", "المستلم", 0) },
      "RV" or "ADN" or "ADR" => new[] { ("Prepared by", "أعدّه", 1), ("Checked by", "راجعه", 0), ("Approved by", "اعتمده", 0), (_a5 ? "Received from" : "Received from / signature", "المستلم", 0) },
      "PV" or "ACN" or "ADP" or "EXP" => new[] { ("Prepared by", "أعدّه", 1), ("Checked by", "راجعه", 0), ("Approved by", "اعتمده", 0), ("Received by (payee)", "المستلم", 0) },
      "DAILY" => new[] { ("Prepared by", "أعدّه", 1), ("Checked by", "راجعه", 0), ("Approved by", "اعتمده", 0) },
      "JV" or "PI" or "PR" or "DEP" or "ADJ" or "OST" or "AOB" or "ASD" or "YEC" or "ADJJV" or "CONTRA" => new[] { ("Prepared by", "أعدّه", 1), ("Checked by", "راجعه", 0), ("Approved by", "اعتمده", 0) },
      _ => new[] { ("Prepared by", "أعدّه", 1), ("Approved by", "اعتمده", 0), ("Received by", "المستلم", 0) },
    };
    int n = roles.Length;
    // Columns share W after the gaps. Three roles give a gap of 8 and (W − 16)/3 each; four roles
    // give a gap of 5 and (W − 15)/4 each.
    double gap = n == 3 ? 8 : 5, colw = (W - (n - 1) * gap) / n;
    // hasDate adds a Date row under the Name row and makes each cell taller.
    bool hasDate = _voucher || _journal || _daily || roles.Any(r => r.Item3 == 2)
      || _p.DocType is "PI" or "PR" or "GRN" or "STN";
    // The company signature and stamp images go over the second column, or the first column if
    // there is only one role.
    int ci = Math.Min(1, n - 1);
    double cx = X0 + ci * (colw + gap);
    // Std full-size places the images above the row and pushes sy down by 7. Other layouts overlay
    // them on the right part of the column without moving sy.
    if (Std && !_a5)
    {
      e.Image("company.signature", cx + 1, sy, colw / 2.0 - 2, 7, true, false);
      e.Image("company.stamp", cx + colw / 2.0, sy, colw / 2.0 - 1, 7, true, false);
      sy += 7;
    }
    else
    {
      e.Image("company.signature", cx + colw * 0.52, sy + 0.5, colw * 0.24, 9, true, false);
      e.Image("company.stamp", cx + colw * 0.76, sy + 0.2, colw * 0.23, 11, true, false);
    }
    // A cell is 13 tall with dates, 9.2 with dates on A5, and 9 without dates, plus 2.2.
    double h = (hasDate ? (_a5 ? 9.2 : 13) : 9) + 2.2;
    if (Cls)
    {
      for (int i = 0; i < n; i++)
        e.Box(X0 + i * (colw + gap), sy, colw, h, null, StandardLayout.Ink, 0.3, null);
      // Classic content starts 1 lower, inside the boxes.
      sy += 1;
    }
    for (int i = 0; i < n; i++)
    {
      double ix1 = Cls ? X0 + i * (colw + gap) + 2.5 : X0 + i * (colw + gap), iw = Cls ? colw - 5 : colw, ew = colw;
      // colw is temporarily narrowed to the inner width (inset 2.5 on each side in classic), and
      // ew keeps the outer width. Every exit path below restores colw = ew, because the next
      // column's ix1 and the box positions depend on the outer width.
      colw = iw;
      if (!Cls)
      e.Rule(ix1, sy, colw, Mod ? StandardLayout.Brand : StandardLayout.Ink, 0.25);
      e.Text(Lbl(roles[i].Item1, roles[i].Item2), ix1, sy + 0.8, colw, 7,
        600, Start, null, StandardLayout.Muted, null, 4, null, null, null,
        new Flow("clip", true, false, null, null, null, null), _mir);
      int r = roles[i].Item3;
      // Without dates, only the preparer column gets a Name row; the other columns show just their
      // label.
      if (!hasDate && r != 1) { colw = ew; continue; }
      double el = r == 2 ? colw - 25 : colw;
      e.Text(Lbl("Name", "الاسم"), ix1, sy + 4.9, 17, SzL,
        400, Start, null, StandardLayout.Muted, null, 3.4, null, null, null,
        new Flow("clip", true, false, null, null, null, null), _mir);
      e.Rule(ix1 + 17, sy + 8.2, el - 17, StandardLayout.Line, 0.2);
      if (r == 1)
        e.Field("doc.preparedBy", ix1 + 17, sy + 4.1, el - 17,
          8,
          400, null, null, Start, _mir, StandardLayout.Ink, null, 4, null, null, true, null,
          new Flow("ellipsis", true, false, null, null, null, null), null, false);
      if (!hasDate) { colw = ew; continue; } // sólo la línea bajo el nombre
      // A5 omits the Date row even when hasDate is set, while its height still reserves 9.2.
      if (!_a5)
      {
        e.Text(Lbl("Date", "التاريخ"), ix1, sy + 8.9, 17, SzL,
          400, Start, null, StandardLayout.Muted, null, 3.4, null, null, null,
          new Flow("clip", true, false, null, null, null, null), _mir);
        e.Rule(ix1 + 17, sy + 12.2, el - 17, StandardLayout.Line, 0.2);
      }
      if (r == 2) // caja de sello
      {
        // The stamp box sits at 0.9 and is 7.2 tall on A5, or at 5 with height SzV otherwise.
        var sb = _a5 ? 0.9 : 5; var sh = _a5 ? 7.2 : SzV;
        e.Box(ix1 + colw - 23, sy + sb, 23, sh, null, StandardLayout.Line, 0.25, null);
        e.Text(Lbl("Stamp", "الختم"), ix1 + colw - 23, sy + sb + sh / 2 - 1.5, 23, SzL,
          400, "center", null, StandardLayout.Muted, null, 3.4, null, null, null,
          new Flow("clip", true, false, null, null, null, null), _mir);
      }
      colw = ew;
    }
    // Classic adds 1.2 so the result reaches the box bottom. For example, full-size classic with
    // dates gives sy0 + 1 + 13 + 1.2 = sy0 + 15.2, which equals the box height h.
    return sy + (hasDate ? (_a5 ? 9.2 : 13) : 9) + (Cls ? 1.2 : 0);
  }

  /* Acuse de recepción (delivery receipt): declaración, nombre / ID / fecha, firma, conductor y sello. */
  private double DeliveryPanel(Elements e, double sy)
  {
    // Full-width acknowledgement block: recipient statement + name/ID/date row (rule lines)
    // + signature line / driver / stamp box.
    e.Box(X0, sy, W, 37, null, Cls ? StandardLayout.Ink : StandardLayout.Line, Cls ? 0.4 : 0.25, null, false, Mod ? 2 : null);
    // The panel is a fixed 37-high box. Inner x positions are absolute values (13, 71, 118 and
    // 160), not offsets from X0.
    e.Text(Lbl("RECEIVER'S ACKNOWLEDGEMENT", "إقرار المستلم"), 13, sy + 1.6, 120, SzL, 700, Start,
      null, StandardLayout.Brand, null, 3.4, null, null, null,
      new Flow("clip", true, false, null, null, null, null), _mir);
    e.Text("Received the above goods in good order and condition.", 13, sy + 5.6, 140, SzV, 600, Start,
      null, StandardLayout.Ink, null, 4.4, null, null, null,
      new Flow("clip", true, false, null, null, null, null), _mir);
    // The Arabic line sits directly below the English line (5.6 + 4.4), independent of the left
    // margin.
    e.Text("استلمت البضاعة المذكورة أعلاه بحالة جيدة وسليمة.", 13, sy + 5.6 + 4.4, 140, SzV, 400, "right",
      null, StandardLayout.Ink, null, 4.4, null, null, null,
      new Flow("clip", true, false, null, null, null, null), true);
    // Each tuple holds an English label, an Arabic label, the x position and the width of one
    // rule-and-caption slot at sy + 22.
    var cols = new[] { ("Receiver name", "اسم المستلم", 13.0, 54.0), ("ID / Emirates ID", "رقم الهوية", 71.0, 44.0),
      ("Date & time", "التاريخ والوقت", 118.0, 38.0) };
    foreach (var (l, ar, cx, cw) in cols)
    {
      e.Rule(cx, sy + 22, cw, StandardLayout.Line, 0.25);
      e.Text(Lbl(l, ar), cx, sy + 22.8, cw, SzL, 400, Start,
        null, StandardLayout.Muted, null, 3.4, null, null, null,
        new Flow("clip", true, false, null, null, null, null), _mir);
    }
    e.Rule(13, sy + 32.5, 54, StandardLayout.Ink, 0.25);
    e.Text(Lbl("Receiver's signature", "توقيع المستلم"), 13, sy + 33.2, 54, SzL, 600, Start,
      null, StandardLayout.Muted, null, 3.4, null, null, null,
      new Flow("clip", true, false, null, null, null, null), _mir);
    // The driver name prints just above the driver rule at sy + 32.5, in the same 71–115 span as
    // the ID slot.
    e.Field("doc.driverName", 71, sy + 28, 44,
      8,
      400, null, null, Start, _mir, StandardLayout.Ink, null, 4, null, null, true, null,
      new Flow("ellipsis", true, false, null, null, null, null), null, false);
    e.Rule(71, sy + 32.5, 44, StandardLayout.Ink, 0.25);
    e.Text(Lbl("Delivered by (driver)", "سلّمه"), 71, sy + 33.2, 44, SzL, 600, Start,
      null, StandardLayout.Muted, null, 3.4, null, null, null,
      new Flow("clip", true, false, null, null, null, null), _mir);
    // The stamp box spans sy + 4 to sy + 33, to the right of the date slot.
    e.Box(160, sy + 4, 37, 29, null, StandardLayout.Line, 0.25, null);
    e.Text(Lbl("Receiver's stamp", "ختم المستلم"), 160, sy + 16.5, 37, SzL, 400, "center",
      null, StandardLayout.Muted, null, 3.4, null, null, null,
      new Flow("clip", true, false, null, null, null, null), _mir);
    // The panel returns its bottom offset, which is the box bottom.
    return sy + 37;
  }
}
