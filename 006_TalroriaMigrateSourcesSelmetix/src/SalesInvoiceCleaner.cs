using System.Globalization;
using Talroria.Contracts;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>
/// Cleans an Selmetix sales invoice into a Talroria document request.
///
/// Selmetix takes the header total from the header itself, so the lines and
/// the header can differ. Talroria computes the total from the lines, so when
/// they differ the document is reported with both numbers and not posted
/// blindly: the engineer decides.
/// </summary>
public static class SalesInvoiceCleaner
{
    /// <summary>
    /// Issue codes a proposal can still cover, by restating rates or posting the lines as they are.
    /// Any other code on the invoice blocks the recomputed proposal.
    /// </summary>
    private static readonly HashSet<string> RecomputableCodes = new()
    { "GL_MISMATCH", "LINE_TAX_MISMATCH", "LINE_AMOUNT_MISMATCH", "GL_UNBALANCED" };

    public static CleanResult Clean(SiSource src, CleanContext ctx,
        ISet<string>? seenVoucherNos = null)
    {
        var h = src.Header;
        var r = new CleanResult();
        var tol = ctx.Tolerance;
        DateOnly? proposedDate = null;

        // Cancelled at source is NOT automatically skipped: a cancelled
        // voucher that still carries ledger postings is reviewed like any
        // other.
        if (string.Equals(h.Status, "Cancel", StringComparison.OrdinalIgnoreCase))
        {
            // A cancelled voucher is skipped only when it has no ledger rows. A request is still
            // built so the record stays complete.
            if (src.Gl.Count == 0)
            {
                r.Disposition = Disposition.Skipped;
                r.SkipReason = "CANCELLED_IN_SOURCE: cancelled in Selmetix and " +
                               "carries no ledger postings.";
                r.Request = BuildRequest(src, ctx, h.Date is null ? null : DateOnly.FromDateTime(h.Date.Value), null);
                return r;
            }
            r.Issues.Add(new Issue("CANCELLED_WITH_POSTINGS",
                "Marked Cancel in Selmetix but it still has ledger postings."));
        }

        DateOnly? date = null;
        if (h.Date is null) r.Issues.Add(new Issue("DATE_MISSING", "The invoice has no date."));
        else
        {
            date = DateOnly.FromDateTime(h.Date.Value);
            // Both bounds are inclusive, so MinDate and MaxDate themselves are accepted.
            if (date < ctx.MinDate || date > ctx.MaxDate)
            {
                r.Issues.Add(new Issue("DATE_OUT_OF_RANGE",
                    $"Date {date:yyyy-MM-dd} is outside the books " +
                    $"({ctx.MinDate:yyyy-MM-dd} to {ctx.MaxDate:yyyy-MM-dd})."));
                // The substitutes come from the same voucher and its
                // numbering neighbours: the dates its Selmetix ledger rows
                // carry, or the date of the previous invoice number.
                var p = ProposeDate(src, ctx);
                if (p is not null)
                {
                    proposedDate = p.Value.D;
                    r.ProposedNote = $"Use {p.Value.D:yyyy-MM-dd}: {p.Value.Why}.";
                }
            }
        }

        // Customer. Two checks: the ledger is really a customer group, and,
        // when masters have been migrated, that the customer is actually
        // in Talroria.
        if (!ctx.Ledgers.TryGetValue(h.LedgerId, out var led))
            r.Issues.Add(new Issue("PARTY_MISSING", $"Customer ledger {h.LedgerId} does not exist in Selmetix."));
        else if (!ctx.CustomerGroupIds.Contains(led.GroupId))
            r.Issues.Add(new Issue("PARTY_NOT_CUSTOMER",
                $"Ledger '{led.Name}' is not a customer (group {led.GroupId}); a cash or account " +
                "ledger was used."));
        else if (ctx.MigratedParties is not null && !ctx.MigratedParties.Contains(h.LedgerId))
            r.Issues.Add(new Issue("PARTY_NOT_MIGRATED",
                $"Customer '{led.Name}' is not in Talroria yet: run the masters step first."));

        if (src.Lines.Count == 0) r.Issues.Add(new Issue("NO_LINES", "The invoice has no lines."));

        var lineProblems = new Dictionary<string, List<int>>();
        // Line numbers are grouped per code, so each code yields one issue listing its lines.
        void IssueLine(string code, int slNo)
        {
            if (!lineProblems.TryGetValue(code, out var l)) lineProblems[code] = l = new();
            l.Add(slNo);
        }
        foreach (var ln in src.Lines)
        {
            if (ln.Qty <= 0 || ln.Rate < 0) IssueLine("LINE_QTY_INVALID", ln.SlNo);
            if (Mapping.TaxCode(ln.TaxId) is null) IssueLine("TAX_UNSUPPORTED", ln.SlNo);
            if (ctx.MigratedItems is not null && !ctx.MigratedItems.Contains(ln.ProductId))
                IssueLine("ITEM_NOT_MIGRATED", ln.SlNo);
            // The unit must be one of the item's units, not merely an
            // existing unit; checked against the Selmetix items' real units
            // when masters were migrated.
            if (ctx.ProductUnits is not null && !ctx.ProductUnits.Contains((ln.ProductId, ln.UnitId)))
                IssueLine("UNIT_NOT_DEFINED", ln.SlNo);
            if (Math.Abs(ln.Qty * ln.Rate - ln.Gross) > tol) IssueLine("LINE_AMOUNT_MISMATCH", ln.SlNo);
            var taxRate = Mapping.TaxRate(ln.TaxId);
            // Net 100 at 5% gives 5.00. A midpoint such as 12.345 rounds away from zero, to 12.35.
            var expTax = Math.Round(ln.Net * taxRate / 100m, 2, MidpointRounding.AwayFromZero);
            if (Mapping.TaxCode(ln.TaxId) is not null && Math.Abs(ln.TaxAmount - expTax) > tol)
                IssueLine("LINE_TAX_MISMATCH", ln.SlNo);
        }
        var problemTexts = new Dictionary<string, string>
        {
            ["LINE_QTY_INVALID"] = "quantity is zero/negative or the rate is negative",
            ["TAX_UNSUPPORTED"] = "uses a tax code with no Talroria equivalent on a sale " +
                                  "(Rev Charge / Intra GCC / amendment)",
            ["ITEM_NOT_MIGRATED"] = "item is not in Talroria yet",
            ["UNIT_NOT_DEFINED"] = "unit is not defined for the item",
            ["LINE_AMOUNT_MISMATCH"] = "gross amount is not quantity x rate",
            ["LINE_TAX_MISMATCH"] = "tax amount is not net x tax rate",
        };
        // At most 8 line numbers are listed, followed by "..." when there are more.
        foreach (var (code, lines) in lineProblems)
            r.Issues.Add(new Issue(code,
                $"Line(s) {string.Join(", ", lines.Take(8))}{(lines.Count > 8 ? "..." : "")}: {problemTexts[code]}."));

        var sum = src.Lines.Sum(x => x.Amount);
        // Lines of 1,000 with a 50 bill discount and 20 additional cost give 970.
        var expected = sum - h.BillDiscount + h.AdditionalCost;
        if (src.Lines.Count > 0 && Math.Abs(h.GrandTotal - expected) > tol)
            r.Issues.Add(new Issue("TOTAL_MISMATCH",
                $"Invoice total {h.GrandTotal:N2} does not equal its lines less the bill discount " +
                $"({expected:N2}); difference {h.GrandTotal - expected:N2}."));

        // This fires only when both the header total and the line sum are exactly zero.
        if (h.GrandTotal == 0m && sum == 0m && src.Lines.Count > 0)
            r.Issues.Add(new Issue("ZERO_VALUE", "The invoice has lines but a zero value."));

        if (src.Gl.Count == 0)
        {
            // No ledger postings at all: posting such a voucher silently
            // invents an invoice that never reached the books.
            if (h.GrandTotal != 0m && r.Issues.All(i => i.Code != "CANCELLED_WITH_POSTINGS"))
                r.Issues.Add(new Issue("NO_POSTINGS",
                    $"A live invoice of {h.GrandTotal:N2} has no ledger postings in Selmetix: " +
                    "it never reached the books."));
        }
        else
        {
            var debit = src.Gl.Sum(x => x.Debit);
            var credit = src.Gl.Sum(x => x.Credit);
            // This uses a fixed half-cent and not ctx.Tolerance, so a balanced ledger is held to
            // rounding error only.
            if (Math.Abs(debit - credit) > 0.005m)
                r.Issues.Add(new Issue("GL_UNBALANCED",
                    $"The Selmetix ledger rows of this voucher do not balance (debit {debit:N2}, credit {credit:N2})."));

            // This is the customer's net debit. One row of debit 1,050 and credit 0 gives 1,050.
            var glTotal = src.Gl.Where(g => g.LedgerId == h.LedgerId).Sum(x => x.Debit - x.Credit);
            if (Math.Abs(glTotal - h.GrandTotal) > tol)
                r.Issues.Add(new Issue("GL_MISMATCH",
                    $"The customer was debited {glTotal:N2} in the Selmetix ledger but the invoice says {h.GrandTotal:N2}."));

            // Differing ledger dates only add a note and never block the invoice.
            if (date is not null && src.Gl.Select(x => DateOnly.FromDateTime(x.Date))
                    .Any(d => d != date))
                r.Notes.Add("The Selmetix ledger rows carry other dates; the invoice header date is used.");
        }

        // The header total differs, but the balanced ledger agrees with the
        // lines: the lines are what is posted.
        if (r.Issues.Any(i => i.Code == "TOTAL_MISMATCH") && src.Gl.Count > 0)
        {
            var glDeb = src.Gl.Sum(g => g.Debit);
            var glCr = src.Gl.Sum(g => g.Credit);
            // This repeats the balance test above with the same half-cent bound. GL_UNBALANCED is
            // not re-read here.
            if (Math.Abs(glDeb - glCr) <= 0.005m)
            {
                var glCust = src.Gl.Where(g => g.LedgerId == h.LedgerId).Sum(x => x.Debit - x.Credit);
                if (Math.Abs(glCust - expected) <= tol)
                {
                    // Both codes go together because the balanced ledger already agrees with the
                    // lines. Any other issue stays.
                    r.Issues.RemoveAll(i => i.Code is "TOTAL_MISMATCH" or "GL_MISMATCH");
                    r.Notes.Add($"HEADER_TOTAL_DIFFERS: the header says {h.GrandTotal:N2}; the lines " +
                                $"and Selmetix's ledger agree on {expected:N2}, which is what is posted.");
                }
            }
        }

        // HashSet.Add returns false only for a number already seen. The first occurrence passes,
        // and every later one in the same run is flagged.
        if (seenVoucherNos is not null && !seenVoucherNos.Add(h.VoucherNo))
            r.Issues.Add(new Issue("DUPLICATE_VOUCHER", $"Voucher number {h.VoucherNo} appears more than once."));

        r.Request = BuildRequest(src, ctx, date, null);
        // The discount journal is built only for a positive bill discount. It carries the header
        // date even when that date is out of range.
        if (h.BillDiscount > 0m) r.FollowUp = DiscountFollowUp(src, ctx, date);

        // Only the date is substituted and nothing else is auto-fixed, so
        // when that is the whole case the proposal IS the document. The
        // date problem stays a review issue on purpose, so the operator
        // sees it and decides.
        if (proposedDate is not null
            && r.Issues.All(i => i.Code == "DATE_OUT_OF_RANGE"))
            r.Proposed = BuildRequest(src, ctx, proposedDate.Value, null);
        else if (r.Issues.Count > 0 && r.Issues.All(i => RecomputableCodes.Contains(i.Code)))
        {
            // A line whose value does not follow from qty x rate. Talroria
            // computes the value from qty x rate, so restating the affected
            // lines' rate as gross/qty makes it post the value Selmetix
            // posted, and it recomputes its own tax and total from there.
            var textLines = src.Lines.Where(l => Math.Abs(l.Qty * l.Rate - l.Gross) > tol && l.Qty > 0)
                                     .Select(l => l.SlNo).ToList();
            // Only lines with a positive quantity are restated, so gross / qty never divides by
            // zero.
            if (textLines.Count > 0)
            {
                r.Proposed = BuildRequest(src, ctx, date, null, new HashSet<int>(textLines));
                r.ProposedNote =
                    $"Line(s) {string.Join(", ", textLines)}: set the rate to gross / quantity so " +
                    "the line value equals what Selmetix billed; Talroria then computes tax and total " +
                    "itself.";
            }
            else
            {
                // The proposal is the same object as Request, not a copy.
                r.Proposed = r.Request;
                r.ProposedNote =
                    $"Post the lines as Selmetix has them; Talroria computes the total itself " +
                    $"(Selmetix books: {h.GrandTotal:N2}, lines: {expected:N2}).";
            }
        }
        else r.ProposedNote = null;

        // Notes never affect the disposition. Only issues do.
        r.Disposition = r.Issues.Count == 0 ? Disposition.Ready : Disposition.NeedsReview;
        return r;
    }

    /// <summary>
    /// The first Selmetix ledger date of the voucher that lies inside the
    /// books, else the date of the previous invoice number; null when
    /// neither exists.
    /// </summary>
    private static (DateOnly D, string Why)? ProposeDate(SiSource src, CleanContext ctx)
    {
        // This takes the first in-range date in Gl order, not the earliest one.
        foreach (var g in src.Gl)
        {
            var d = DateOnly.FromDateTime(g.Date);
            if (d >= ctx.MinDate && d <= ctx.MaxDate)
                return (d, "the Selmetix ledger rows of this voucher carry this date");
        }
        // The early break relies on SaneDatesByNumber enumerating in ascending key order. The
        // result is then the date of the greatest number below this one: for voucher 105 with keys
        // 100, 104 and 110, it is key 104's date.
        if (long.TryParse(src.Header.VoucherNo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            && ctx.SaneDatesByNumber.Count > 0)
        {
            DateOnly? previous = null;
            foreach (var (key, value) in ctx.SaneDatesByNumber)
            {
                if (key >= number) break;
                previous = value;
            }
            if (previous is not null)
                return (previous.Value, "the date of the previous invoice number");
        }
        return null;
    }

    /// <summary>
    /// Builds the request and remaps every Selmetix technical key to Talroria
    /// codes.
    /// </summary>
    public static DocSubmitRequest BuildRequest(SiSource src, CleanContext ctx, DateOnly? date,
        string? idempotencyKey, ISet<int>? fixRatesOfLines = null)
    {
        var h = src.Header;
        // The migrated customer code wins. Otherwise the code is derived from the Selmetix ledger,
        // and it is null when that ledger is unknown.
        var customerCode = ctx.CustomerCodes is not null && ctx.CustomerCodes.TryGetValue(h.LedgerId, out var cc)
            ? cc
            : ctx.Ledgers.TryGetValue(h.LedgerId, out var led) ? Mapping.PartyCode(led, true) : null;

        var lines = src.Lines.OrderBy(x => x.SlNo).Select(x => new DocSubmitLine(
            ItemCode: ctx.ItemCodes.TryGetValue(x.ProductId, out var pc) ? pc : "P" + x.ProductId.ToString(CultureInfo.InvariantCulture),
            Description: string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim(),
            WarehouseCode: null,
            Qty: x.Qty,
            Rate: fixRatesOfLines is not null && fixRatesOfLines.Contains(x.SlNo) && x.Qty > 0
                ? Math.Round(x.Gross / x.Qty, 6, MidpointRounding.AwayFromZero) : x.Rate,
            DiscPct: x.Discount > 0m && x.Gross > 0m
                ? Math.Round(x.Discount / x.Gross * 100m, 8, MidpointRounding.AwayFromZero)
                : 0m,
            UomCode: ctx.UnitCodes.TryGetValue(x.UnitId, out var uc) ? uc : null,
            TaxCode: Mapping.TaxCode(x.TaxId)
        )).ToList();

        return new DocSubmitRequest(
            Mode: "CREDIT",
            Lines: lines,
            PartyCode: customerCode,
            Date: date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Notes: string.IsNullOrWhiteSpace(h.Narration) ? null : h.Narration.Trim(),
            LpoNo: string.IsNullOrWhiteSpace(h.Lpo) ? null : h.Lpo.Trim(),
            LpoDate: h.LpoDate is { Year: >= 2000 } ld ? ld.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            PaymentTermsDays: h.CreditPeriod > 0 ? h.CreditPeriod : (int?)null,
            ManualRef: Truncate(h.ManualInvNo is null || string.IsNullOrWhiteSpace(h.ManualInvNo)
                ? h.InvoiceNo : h.InvoiceNo + " / " + h.ManualInvNo.Trim(), 60),
            BackDated: false,
            Migration: new MigrationStamp(h.VoucherNo, SalesOverride(src, ctx)),
            IdempotencyKey: idempotencyKey ?? IdempotencyKeyFor(h.Id)
        );
    }

    /// <summary>
    /// The sales account Selmetix credited this invoice with, expressed as
    /// the account override Talroria resolves to the same account it carries
    /// in Selmetix; null when it is unknown or not migrated.
    /// </summary>
    private static Dictionary<string, string>? SalesOverride(SiSource src, CleanContext ctx)
    {
        var h = src.Header;
        // The sales account is the group-10 ledger with the largest net credit. Ties keep the
        // ledger seen first, because OrderByDescending is stable. The header SalesAccount is used
        // only when no such row exists and it is positive.
        long? accountId = src.Gl
            .Where(g => g.Credit > 0m && ctx.Ledgers.TryGetValue(g.LedgerId, out var l) && l.GroupId == 10)
            .GroupBy(g => g.LedgerId)
            .OrderByDescending(g => g.Sum(x => x.Credit - x.Debit))
            .Select(g => (long?)g.Key)
            .FirstOrDefault()
            ?? (h.SalesAccount > 0 ? h.SalesAccount : null);

        if (accountId is not { } id) return null;
        // If the account was not migrated, no override is sent rather than a code that does not
        // resolve.
        if (ctx.MigratedAccounts is not null && !ctx.MigratedAccounts.Contains(id)) return null;
        return new Dictionary<string, string> { ["Sales"] = Mapping.LedgerAccountCode(id) };
    }

    /// <summary>
    /// The bill discount as a separate document: the discount account is
    /// debited and the customer credited.
    /// </summary>
    public static DocSubmitRequest? DiscountFollowUp(SiSource src, CleanContext ctx, DateOnly? date)
    {
        var h = src.Header;
        // The discount account is the ledger other than the customer's that carries the largest
        // single debit row. When none exists or it is not migrated, DiscountAllowedFallback is
        // used.
        var discountAccountId = src.Gl
            .Where(g => g.LedgerId != h.LedgerId && g.Debit > 0m)
            .OrderByDescending(g => g.Debit)
            .Select(g => (long?)g.LedgerId)
            .FirstOrDefault();
        var discountCode = discountAccountId is { } did
            && (ctx.MigratedAccounts is null || ctx.MigratedAccounts.Contains(did))
                ? Mapping.LedgerAccountCode(did)
                : ctx.DiscountAllowedFallback;
        // Unlike BuildRequest, there is no fallback to the Selmetix ledger here. The code is null
        // when the customer has no migrated code.
        var customerCode = ctx.CustomerCodes is not null && ctx.CustomerCodes.TryGetValue(h.LedgerId, out var cc)
            ? cc
            : null;

        var lines = new List<DocSubmitLine>
        {
            new(
                AccountCode: discountCode,
                Debit: h.BillDiscount,
                Credit: 0m,
                Narration: "Bill discount on invoice " + h.InvoiceNo
            ),
            new(
                AccountCode: ctx.ReceivableCode,
                Debit: 0m,
                Credit: h.BillDiscount,
                PartyCode: customerCode,
                Narration: "Bill discount on invoice " + h.InvoiceNo,
                Allocations: new List<VoucherAllocationRequest> { new(Guid.Empty, h.BillDiscount) }
            ),
        };

        return new DocSubmitRequest(
            Mode: null,
            Date: date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Notes: "Bill discount on invoice " + h.InvoiceNo,
            ManualRef: h.InvoiceNo,
            Lines: lines,
            Migration: new MigrationStamp(h.VoucherNo + "-D", null),
            // Distinct from the invoice key: the discount JE must be able
            // to exist beside the un-discounted invoice it corrects.
            IdempotencyKey: IdempotencyKeyFor(h.Id) + "-disc"
        );
    }

    public static string IdempotencyKeyFor(long salesMasterId) =>
        $"selmetix-si-{salesMasterId.ToString(CultureInfo.InvariantCulture)}-v1";

    private static string? Truncate(string? s, int n) =>
        s is null ? null : s.Length <= n ? s : s[..n];
}
