/*
 * Helpers that place one label/value row into an Elements collection and then move a cursor down.
 * Each helper takes its cursor by ref, so the caller's position advances and consecutive calls
 * stack rows. Full-width rows and aligned rows step by Pitch. Total and summary lines inside a
 * column step by a fixed 4.6. All of them split a bilingual label (Lbl of English and Arabic) from
 * a bound value field. The partial class also exposes two static arrays of Arabic label texts to
 * the rest of the assembly.
 */
namespace Talroria.Edge.Printing;

internal sealed partial class StandardLayout
{
    /// <summary>
    /// This is the same baseline offset that AddSummaryLine computes per call, fixed here at value
    /// size SzV. As a static initializer it runs at type initialization, so Cap, SzV and SzL must
    /// be usable then.
    /// </summary>
    private static readonly double LblDy = 0.8 * (Cap(SzV) - Cap(SzL));

    /// <summary>
    /// Arabic label texts held as a static array shared across the assembly.
    /// </summary>
    internal static readonly string[] PendingArabic = new string[]
    {
        "من مستودع", "إلى مستودع", "عبر مستودع العبور", "حالة التحويل", "كمية النظام", "الكمية المعدودة", "زيادة", "نقص", "قيمة الزيادة", "قيمة النقص",
        "كمية داخلة", "كمية خارجة", "قيمة الداخل", "قيمة الخارج", "المنتج", "المستهلك", "تكلفة المنتج", "تكلفة المستهلك", "قيمة التكلفة", "الشروط والأحكام",
        "موافقة العميل", "إقرار المورد", "فحصه", "سلّمه", "راجعه", "الاسم", "إقرار المستلم", "استلمت البضاعة المذكورة أعلاه بحالة جيدة وسليمة.", "اسم المستلم", "رقم الهوية",
        "التاريخ والوقت", "توقيع المستلم", "ختم المستلم", "الصلاحية", "المطلوب", "المسلّم", "المتبقي", "الرصيد بعد", "كشف حساب", "الرصيد بالكلمات",
        "المتأخر", "غير مستحق", "من تاريخ", "إلى تاريخ", "الرصيد الافتتاحي", "الرصيد الختامي", "إجمالي المدين", "إجمالي الدائن", "الطرف", "عدد الطرود",
        "الوزن الإجمالي", "التاريخ", "المشتري", "اعتمده", "الأصل", "الصافي", "المبلغ المستحق", "ملخص الدفع", "ملخص الخصم", "إجمالي المسدد من الفواتير",
        "المراجع", "تقرير المبيعات اليومي", "إجمالي المبيعات", "صافي المبيعات", "المرتجعات", "المبيعات", "عدد العمليات", "الخصومات الممنوحة", "عدد المرتجعات", "الصندوق",
        "رصيد الافتتاح", "نقد مدفوع للصندوق", "نقد مسحوب من الصندوق", "مرتجعات نقدية", "النقد المتوقع", "النقد المعدود", "الزيادة / العجز", "عدد الدفعات", "الجهاز", "الكاشير",
        "فُتحت", "أُغلقت", "العمليات", "رمز الصنف", "الصنف", "المبيعات"
    };

    /// <summary>
    /// Arabic quotation and tender wording, including full-sentence paragraphs, kept separate from
    /// PendingArabic.
    /// </summary>
    internal static readonly string[] QuotePendingArabic = new string[]
    {
        "عرض فني ومالي", "اتفاقية توريد", "عرض مختصر", "جدول الأسعار", "جدول أسعار الوحدات", "عرض المناقصة", "مقدم إلى", "المرجع", "المسمى الوظيفي", "مرجعنا",
        "عناية", "الموضوع", "السادة المحترمون،", "نتطلع إلى ردكم الكريم. وتفضلوا بقبول فائق الاحترام،", "عن البائع", "عن وبالنيابة عن", "عن المشتري", "نوافق على هذا العرض وشروطه.", "التوقيع", "الختم",
        "عام", "سعر الوحدة", "الكمية التقديرية", "البند", "المبلغ", "بيان المطابقة", "مقدمة", "نطاق العمل", "الاستثناءات",
        "الأسعار للوحدة الواحدة ولا تشمل ضريبة القيمة المضافة، وتُحتسب الضريبة بالنسبة المبينة. تصدر الفواتير بالكميات المنفذة فعلاً.",
        "نؤكد أن هذا العرض مطابق لوثائق المناقصة، باستثناء ما هو مذكور تحت الاستثناءات والملاحظات.",
        "أُبرمت اتفاقية التوريد هذه (رقم ...) بتاريخ ... بين ... (البائع) و... (المشتري)، ويتعهد البائع بتوريد البضائع الموضحة أدناه ويتعهد المشتري بشرائها بالأسعار المبينة في الجدول، على أن يتم التسليم والدفع والضمان وفق شروط هذه الاتفاقية."
    };

    /// <summary>
    /// Draws the row at the cursor's current Y, then advances Y by Pitch. When grow is set, Row
    /// receives 22 in the slot that is otherwise null.
    /// </summary>
    private void AddRow(ref RowCursor cursor, string en, string ar, string bind, string fmt = null, bool grow = false, bool bold = false)
    {
        Row(cursor.Elements, cursor.X, cursor.W, cursor.Rx, cursor.Y, en, ar, bind, fmt, bold, grow, false, null, null, grow ? 22d : default(double?), null);
        cursor.Y += Pitch;
    }

    /// <summary>
    /// AlignedRowCursor carries no Y, so the vertical position is a separate ref argument. The
    /// value is placed at x + ValueOffset and right-aligned, so rows keep their value column
    /// aligned whatever x the caller passes.
    /// </summary>
    private void AddAlignedRow(ref AlignedRowCursor cursor, double x, double w, ref double y, string en, string ar, string bind, string fmt = null, bool bold = false)
    {
        Row(cursor.Elements, x, w, x + cursor.ValueOffset, y, en, ar, bind, fmt, bold, false, true, null, null, null, "right");
        y += Pitch;
    }

    /// <summary>
    /// The label takes width Lw from Cx, and the money value fills the rest of the column. For
    /// example, Cx=100, Lw=30 and Cw=80 put the value at 130 with width 50.
    /// </summary>
    private void AddTotalLine(ref ColumnCursor cursor, string en, string ar, string bind, bool bold = false)
    {
        // The same weight goes to both label and value, so bold affects the whole line.
        int weight = bold ? 700 : 400;
        cursor.Elements.Text(Lbl(en, ar), cursor.Cx, cursor.Y, cursor.Lw, SzL, weight, Start, null, Muted, null, 4.6, null, null, null,
            new Flow("clip", true, false, null, null, null, null), _mir);
        cursor.Elements.Field(bind, cursor.Cx + cursor.Lw, cursor.Y, cursor.Cw - cursor.Lw, SzV, weight, null, "money", "right", false, Ink, null, 4.6, null, null, true, null,
            new Flow("clip", true, false, null, null, null, null), null, false);
        cursor.Y += 4.6;
    }

    /// <summary>
    /// Like AddTotalLine, except the value font size can vary and the label is shifted down to line
    /// up with it. The when condition and the optional color apply to both label and value.
    /// </summary>
    private void AddSummaryLine(ref ColumnCursor cursor, string en, string ar, string bind, string @when = null, bool bold = false, string color = null, double size = SzV)
    {
        // The offset grows with the gap between the value and label cap heights. When size equals
        // SzL it is zero.
        double dy = 0.8 * (Cap(size) - Cap(SzL));
        // The label height is cut by dy, so the label still ends at Y + 4.6 after being moved
        // down.
        cursor.Elements.Text(Lbl(en, ar), cursor.Cx, cursor.Y + dy, cursor.Lw, SzL, 400, Start, null, color ?? Muted, null, 4.6 - dy, null, null, @when,
            new Flow("clip", true, true, null, 4.6, null, null), _mir);
        cursor.Elements.Field(bind, cursor.Cx + cursor.Lw, cursor.Y, cursor.Cw - cursor.Lw, size, bold ? 700 : 400, null, "money", "right", false, color ?? Ink, null, 4.6, null, null, true, @when,
            new Flow("clip", true, true, null, null, null, null), null, false);
        // The step is a fixed 4.6 whatever size is used, so large sizes must still fit that pitch.
        cursor.Y += 4.6;
    }

    /// <summary>
    /// These are mutable structs passed by ref, so updates to Y reach the caller's copy.
    /// </summary>
    private struct RowCursor
    {
        public Elements Elements;
        public double X;
        public double W;
        public double Rx;
        public double Y;
    }

    private struct AlignedRowCursor
    {
        public Elements Elements;
        public double ValueOffset;
    }

    private struct ColumnCursor
    {
        public Elements Elements;
        public double Cx;
        public double Y;
        public double Lw;
        public double Cw;
    }
}
