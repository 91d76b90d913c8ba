/*
 * Turns tax rows into a bilingual VAT 201 return: rows are filtered by direction and box, summed
 * into lines, rolled up into section totals, and reduced to a net figure with a status. The local
 * functions Sum and AddLine share the materialised row list `all` and the growing `lines` list.
 * The order of the AddLine calls matters, because the total lines read whatever has already been
 * added to their section. Rows that land on no printed line are reconciled at the end rather than
 * dropped.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Vat;

public sealed record Vat201Row(
    string Direction,
    short? Box,
    string? EmirateCode,
    decimal Taxable,
    decimal Vat);

public static class Vat201Form
{
    /// <summary>
    /// The array order fixes each box 1 row's letter suffix: index 0 (AZ) becomes "1a" and index 6
    /// (FU) becomes "1g".
    /// </summary>
    private static readonly (string Code, string En, string Ar)[] Emirates =
    {
        ("AZ", "Abu Dhabi", "أبوظبي"),
        ("DU", "Dubai", "دبي"),
        ("SH", "Sharjah", "الشارقة"),
        ("AJ", "Ajman", "عجمان"),
        ("UQ", "Umm Al Quwain", "أم القيوين"),
        ("RK", "Ras Al Khaimah", "رأس الخيمة"),
        ("FU", "Fujairah", "الفجيرة"),
    };

    public static Vat201FormDto Build(IEnumerable<Vat201Row> rows, string? companyEmirateCode)
    {
        var all = rows.ToList();
        var lines = new List<Vat201LineDto>();
        // These boxes have a printed row for their direction; the sets are only used by the
        // residue check near the end. Totals boxes 8 and 11 are absent, so rows tagged with those
        // boxes count as unallocated.
        HashSet<short> outBoxes = new() { 1, 2, 3, 4, 5, 6, 7 };
        HashSet<short> inBoxes = new() { 9, 10 };

        // Box 1 — one row per emirate, even when zero.
        var box1 = all.Where(r => r.Direction == "OUTPUT" && r.Box == 1).ToList();
        // All seven emirate lines are added even when nothing matches, and they are then marked
        // empty by AddLine.
        for (var i = 0; i < Emirates.Length; i++)
        {
            var (code, en, ar) = Emirates[i];
            var emirateRows = box1.Where(r => r.EmirateCode == code).ToList();
            AddLine($"1{(char)('a' + i)}", 1,
                $"Standard rated supplies in {en}",
                $"التوريدات الخاضعة للضريبة بالنسبة الأساسية في {ar}",
                emirateRows.Sum(r => r.Taxable), emirateRows.Sum(r => r.Vat), emirate: code);
        }
        // Box 1 rows tagged with a jurisdiction we don't recognise still count
        // toward the box totals below, so they get their own row rather than
        // vanishing from the return.
        var other = all.Where(r => r.Direction == "OUTPUT" && r.Box == 1 &&
                                   Emirates.All(e => e.Code != r.EmirateCode)).ToList();
        var otherAmount = other.Sum(r => r.Taxable);
        var otherVat = other.Sum(r => r.Vat);
        // Rows with a null EmirateCode also land here, since no emirate code equals null.
        if (otherAmount != 0 || otherVat != 0)
            AddLine("1?", 1, "Standard rated supplies - emirate not set",
                "التوريدات الخاضعة للضريبة بالنسبة الأساسية - الإمارة غير محددة",
                otherAmount, otherVat);

        var (b2a, b2v) = Sum("OUTPUT", 2);
        var (b3a, b3v) = Sum("OUTPUT", 3);
        // Any VAT on boxes 4 and 5 is discarded; their lines are written with zero VAT.
        var (b4a, _) = Sum("OUTPUT", 4);
        var (b5a, _) = Sum("OUTPUT", 5);
        var (b6a, b6v) = Sum("OUTPUT", 6);
        var (b7a, b7v) = Sum("OUTPUT", 7);

        AddLine("2", 1, "Tax refunds provided to tourists under the Tax Refunds for Tourists Scheme",
            "مبالغ الضريبة المردودة للسياح بموجب نظام استرداد الضريبة للسياح", b2a, b2v);
        AddLine("3", 1, "Supplies subject to the reverse charge provisions",
            "التوريدات الخاضعة لآلية الاحتساب العكسي", b3a, b3v);
        AddLine("4", 1, "Zero rated supplies", "التوريدات الخاضعة للضريبة بنسبة الصفر", b4a, 0);
        AddLine("5", 1, "Exempt supplies", "التوريدات المعفاة", b5a, 0);
        AddLine("6", 1, "Goods imported into the UAE", "السلع المستوردة إلى الدولة", b6a, b6v);
        AddLine("7", 1, "Adjustments to goods imported into the UAE",
            "تعديلات السلع المستوردة إلى الدولة", b7a, b7v);

        var l8 = lines.Where(l => l.Section == 1).ToList();
        AddLine("8", 1, "Totals", "الإجمالي", l8.Sum(l => l.Amount), l8.Sum(l => l.Vat), total: true);

        var (b9a, b9v) = Sum("INPUT", 9);
        var (b10a, b10v) = Sum("INPUT", 10);
        AddLine("9", 2, "Standard rated expenses", "المصروفات الخاضعة للضريبة بالنسبة الأساسية", b9a, b9v);
        AddLine("10", 2, "Supplies subject to the reverse charge provisions",
            "التوريدات الخاضعة لآلية الاحتساب العكسي", b10a, b10v);

        var l11 = lines.Where(l => l.Section == 2).ToList();
        AddLine("11", 2, "Totals", "الإجمالي", l11.Sum(l => l.Amount), l11.Sum(l => l.Vat), total: true);

        var totalTax = l8.Sum(l => l.Vat);
        var totalInput = l11.Sum(l => l.Vat);
        var net = totalTax - totalInput;

        AddLine("12", 3, "Total value of due tax for the period", "إجمالي قيمة الضريبة المستحقة للفترة",
            0, totalTax, total: true);
        AddLine("13", 3, "Total value of recoverable tax for the period",
            "إجمالي قيمة الضريبة القابلة للاسترداد للفترة", 0, totalInput, total: true);

        string status;
        string en14;
        string ar14;
        if (net > 0) { status = "PAYABLE";    en14 = "VAT payable for the period";    ar14 = "ضريبة القيمة المضافة المستحقة الدفع للفترة"; }
        else if (net < 0) { status = "REFUNDABLE"; en14 = "VAT refundable for the period"; ar14 = "ضريبة القيمة المضافة المستحقة الاسترداد للفترة"; }
        else { status = "NIL"; en14 = "Nothing to pay or claim for the period"; ar14 = "لا يوجد مبلغ مستحق أو مسترد للفترة"; }

        AddLine("14", 3, en14, ar14, 0, Math.Abs(net), total: true);

        // Reconciliation residue: anything we haven't shown on a return line —
        // un-boxed rows, or rows on a box that has no printed row for their
        // direction — is reported separately rather than disappearing silently.
        var excluded = all.Where(r => r.Direction == "OUTPUT" ? !(r.Box.HasValue && outBoxes.Contains(r.Box.Value)) : !(r.Box.HasValue && inBoxes.Contains(r.Box.Value))).ToList();
        var unallocated = excluded.Sum(r => r.Vat);

        // The company emirate is reported only when it matches one of the seven known codes;
        // otherwise null is returned.
        var hasEmirate = companyEmirateCode is not null && Emirates.Any(e => e.Code == companyEmirateCode);
        // This is true when the company emirate is unrecognised or any box 1 taxable amount lacked
        // a known emirate; VAT on such rows alone does not set it.
        var zeroRatedNoEmirate = !hasEmirate || otherAmount != 0;

        return new Vat201FormDto(lines, totalTax, totalInput, net, status, en14, ar14,
            hasEmirate ? companyEmirateCode : null, zeroRatedNoEmirate, otherAmount, unallocated);

        (decimal Amount, decimal Vat) Sum(string direction, short box)
        {
            // The nullable comparison means a row whose Box is null never matches any requested
            // box.
            var rowsInBox = all.Where(r => r.Direction == direction && r.Box == box).ToList();
            return (rowsInBox.Sum(r => r.Taxable), rowsInBox.Sum(r => r.Vat));
        }

        void AddLine(string box, int section, string en, string ar, decimal amount, decimal vat,
            bool total = false, string? emirate = null)
        {
            // A line is flagged as empty only when both its amount and its VAT are exactly zero.
            lines.Add(new Vat201LineDto(box, section, en, ar, amount, vat,
                amount == 0 && vat == 0, total, emirate));
        }
    }
}
