/*
 * Turns a flat list of VAT rows into the three sections of the 201 return, one line per box.
 * Output rows are filtered by direction and box number. Box 1 is split by emirate, and each
 * section's totals are summed from the lines already added. The net of due VAT minus recoverable
 * VAT picks the payable, refundable or nil label. It also reports VAT on rows that land in no box,
 * and whether the company emirate is usable.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Vat;

/// <summary>
/// A VAT row: direction ('OUTPUT'/'INPUT'), box, emirate code, taxable
/// amount, VAT amount.
/// </summary>
public sealed record Vat201Row(string Direction, short? Box, string EmirateCode, decimal Taxable, decimal Vat);

public static class Vat201Form
{
    // [code, English name, Arabic name] — UAE Emirates.
    private static readonly (string code, string en, string ar)[] Emirates =
    {
        ("AZ", "Abu Dhabi", "أبوظبي"), ("DU", "Dubai", "دبي"), ("SH", "Sharjah", "الشارقة"),
        ("AJ", "Ajman", "عجمان"), ("UQ", "Umm Al Quwain", "أم القيوين"),
        ("RK", "Ras Al Khaimah", "رأس الخيمة"), ("FU", "Fujairah", "الفجيرة"),
    };

    /// <summary>
    /// Section totals read back from the lines list, so the order of the Add calls is a rule. Every
    /// box from 1a to 1g is always emitted, even at zero, while 1? appears only when non-zero.
    /// Direction must match "OUTPUT" or "INPUT" exactly.
    /// </summary>
    public static Vat201FormDto Build(IEnumerable<Vat201Row> rows, string? companyEmirateCode)
    {
        var all = rows.ToList();
        var lines = new List<Vat201LineDto>();

        // ----- Section 1: standard-rated supplies by emirate -----
        var stdAll = all.Where(r => r.Direction == "OUTPUT" && r.Box == 1).ToList();
        for (var idx = 0; idx < Emirates.Length; idx++)
        {
            var (code, en, ar) = Emirates[idx];
            var e = stdAll.Where(r => r.EmirateCode == code).ToList();
            // The box label comes from the table position: index 0 gives "1a" and index 6 gives
            // "1g". Reordering the Emirates array renames the boxes.
            Add($"1{(char)('a' + idx)}", 1, $"Standard rated supplies in {en}", $"التوريدات الخاضعة للضريبة بالنسبة الأساسية في {ar}",
                e.Sum(r => r.Taxable), e.Sum(r => r.Vat), emirate: code);
        }
        // Rows whose code matches no emirate still sit inside box 1, just as the source rows.
        var stdOther = stdAll.Where(r => Emirates.All(e => e.code != r.EmirateCode)).ToList();
        var stdOtherT = stdOther.Sum(r => r.Taxable); var stdOtherV = stdOther.Sum(r => r.Vat);
        // Rows with a null or unlisted emirate code are grouped under "1?". It is shown only when
        // its taxable or VAT sum is non-zero.
        if (stdOtherT != 0m || stdOtherV != 0m)
            Add("1?", 1, "Standard rated supplies - emirate not set", "التوريدات الخاضعة للضريبة بالنسبة الأساسية - الإمارة غير محددة",
                stdOtherT, stdOtherV);

        (decimal t, decimal v) L(string d, short b) => Sum(all.Where(r => r.Direction == d && r.Box == b).ToList());
        // Each of these pairs is (taxable sum, VAT sum) for one direction and box. A box with no
        // rows gives (0, 0).
        var tourist = L("OUTPUT", 2); var reverse = L("OUTPUT", 3); var zero = L("OUTPUT", 4);
        var exempt = L("OUTPUT", 5); var imports = L("OUTPUT", 6); var impAdj = L("OUTPUT", 7);

        Add("2", 1, "Tax refunds provided to tourists under the Tax Refunds for Tourists Scheme", "مبالغ الضريبة المردودة للسياح بموجب نظام استرداد الضريبة للسياح", tourist.Item1, tourist.Item2);
        Add("3", 1, "Supplies subject to the reverse charge provisions", "التوريدات الخاضعة لآلية الاحتساب العكسي", reverse.Item1, reverse.Item2);
        // Zero-rated and exempt lines always report VAT as 0, whatever VAT the rows carry.
        Add("4", 1, "Zero rated supplies", "التوريدات الخاضعة للضريبة بنسبة الصفر", zero.Item1, 0m);
        Add("5", 1, "Exempt supplies", "التوريدات المعفاة", exempt.Item1, 0m);
        Add("6", 1, "Goods imported into the UAE", "السلع المستوردة إلى الدولة", imports.Item1, imports.Item2);
        Add("7", 1, "Adjustments to goods imported into the UAE", "تعديلات السلع المستوردة إلى الدولة", impAdj.Item1, impAdj.Item2);

        // The snapshot is taken before box 8 is added, so the total does not count itself. For the
        // same reason, output below sums only the detail lines, not box 8.
        var s1 = lines.Where(l => l.Section == 1).ToList();
        Add("8", 1, "Totals", "الإجمالي", s1.Sum(l => l.Amount), s1.Sum(l => l.Vat), total: true);

        // ----- Section 2: recoverable expenses -----
        var exp = L("INPUT", 9); var expRev = L("INPUT", 10);
        Add("9", 2, "Standard rated expenses", "المصروفات الخاضعة للضريبة بالنسبة الأساسية", exp.Item1, exp.Item2);
        Add("10", 2, "Supplies subject to the reverse charge provisions", "التوريدات الخاضعة لآلية الاحتساب العكسي", expRev.Item1, expRev.Item2);
        var s2 = lines.Where(l => l.Section == 2).ToList();
        Add("11", 2, "Totals", "الإجمالي", s2.Sum(l => l.Amount), s2.Sum(l => l.Vat), total: true);

        // ----- Section 3: net -----
        var output = s1.Sum(l => l.Vat); var input = s2.Sum(l => l.Vat); var net = output - input;
        // Boxes 12 and 13 carry only a VAT figure; their amount column is left at 0.
        Add("12", 3, "Total value of due tax for the period", "إجمالي قيمة الضريبة المستحقة للفترة", 0m, output, total: true);
        Add("13", 3, "Total value of recoverable tax for the period", "إجمالي قيمة الضريبة القابلة للاسترداد للفترة", 0m, input, total: true);
        // Example: output 500 and input 700 give net -200, which makes the state REFUNDABLE. Box
        // 14 then shows 200, and stateCode carries the sign.
        var (stateCode, stateEn, stateAr) = net > 0 ? ("PAYABLE", "VAT payable for the period", "ضريبة القيمة المضافة المستحقة الدفع للفترة")
                                         : net < 0 ? ("REFUNDABLE", "VAT refundable for the period", "ضريبة القيمة المضافة المستحقة الاسترداد للفترة")
                                         : ("NIL", "Nothing to pay or claim for the period", "لا يوجد مبلغ مستحق أو مسترد للفترة");
        Add("14", 3, stateEn, stateAr, 0m, Math.Abs(net), total: true);

        var outBoxes = new HashSet<short> { 1, 2, 3, 4, 5, 6, 7 };
        var inBoxes = new HashSet<short> { 9, 10 };
        // The third DTO flag is true when both amount and VAT are zero. Totals and box 14 get the
        // same check.
        void Add(string box, int section, string en, string ar, decimal amount, decimal vat, bool total = false, string? emirate = null)
            => lines.Add(new Vat201LineDto(box, section, en, ar, amount, vat, amount == 0m && vat == 0m, total, emirate));
        (decimal, decimal) Sum(List<Vat201Row> xs) => (xs.Sum(r => r.Taxable), xs.Sum(r => r.Vat));

        // This sums VAT from rows with no box, or with a box outside their direction's set. Any
        // direction other than "OUTPUT" is checked against the input boxes 9 and 10. For example,
        // an INPUT row in box 1 counts here.
        var anyVat = all.Where(r => r.Box is null || !(r.Direction == "OUTPUT" ? outBoxes : inBoxes).Contains(r.Box.Value)).Sum(r => r.Vat);
        // The company emirate counts only when it matches one of the seven table codes.
        var eligible = companyEmirateCode is not null && Emirates.Any(e => e.code == companyEmirateCode);

        // The emirate is passed only when eligible, otherwise null. The next flag is raised when
        // the emirate is ineligible or unassigned taxable supplies exist. That check looks at
        // taxable value only, not VAT.
        return new Vat201FormDto(lines, output, input, net, stateCode, stateEn, stateAr,
            eligible ? companyEmirateCode : null,
            !eligible || stdOtherT != 0m,
            stdOtherT, anyVat);
    }
}
