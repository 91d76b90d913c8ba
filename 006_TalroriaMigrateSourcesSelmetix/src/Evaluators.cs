/*
 * Turns each decoded Selmetix document into a ReplayEval. The ReplayEval holds its identity and
 * hash, the issue codes that block it, the DocSubmitRequest the replay would post, and sometimes a
 * Proposed request with a new date or a balancing line. Most evaluators follow the same order:
 * fill the record, run DateRules.Check and keep its date for the request, try DateRules.Propose
 * when the date is bad, run the type's own checks, build the request, and set Disposition from
 * whether any issue remains. The shared seen set keeps voucher numbers unique per type across
 * calls. ctx.CreatedDocs and ctx.PdcIds point at documents created earlier in the run, so the
 * order of evaluation decides which returns, allocations and clearances find their target.
 */
using System.Globalization;
using Talroria.Contracts;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>
/// One evaluator per document type. Each takes a decoded document and the side tables, and returns
/// a fully built <see cref="ReplayEval"/>: it either carries the exact <see cref="DocSubmitRequest"/>
/// the replay would post, or it carries the reasons it cannot.
///
/// The decisive fork for receipts and payments is whether the SINGLE detail row is a party account:
/// if it is, Talroria receives or pays against it as a document with allocations; any other single row
/// (or several rows) becomes a journal of the Selmetix ledger rows.
/// </summary>
public static class Evaluators
{
    /// <summary>
    /// Sent as RcmCategoryCode on every purchase line whose Selmetix tax id is 3, the id that
    /// PurchaseTax maps to RCM.
    /// </summary>
    public const string RcmCategory = "SELMETIX_RC";

    /// <summary>Ledger id to its name, for a readable request. <c>extra</c> carries ledger ids the
    /// document names outside of its GL rows.</summary>
    private static Dictionary<string, string> Names(IEnumerable<GlRow> gl, EvalContext ctx, IEnumerable<long> extra = null)
        => gl.Select(g => g.LedgerId).Concat(extra ?? [])
            .Distinct()
            .ToDictionary(i => Id(i), i => ctx.LedgerName(i));

    /// <summary>
    /// Both date formatters turn null into an empty string rather than null, so a request always
    /// carries a Date string; a value prints as, for example, 2021-03-05 whatever the culture.
    /// </summary>
    private static string D(DateOnly? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    private static string Ymd(DateTime? d) => d is { } x ? x.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
    /// <summary>
    /// Formats ids with the invariant culture so SourceId values and lookup keys such as "PIID:"
    /// plus an id read the same on any machine.
    /// </summary>
    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);

    // ---- SI: delegate the decision to SalesInvoiceCleaner, build the request when it says apply ----

    public static ReplayEval SalesInvoice(SiSource s, CleanContext cc, ISet<string> seen)
    {
        // SalesInvoiceCleaner receives the seen set and makes every decision for a sale. This
        // evaluator only copies the cleaner's disposition, request, proposal, follow-up and
        // messages onto the common record.
        var c = SalesInvoiceCleaner.Clean(s, cc, seen);
        var h = s.Header;
        // The hash is computed from the header's id, voucher number, date, total and party, plus
        // the line count and the sum of line amounts.
        var e = new ReplayEval
        {
            Type = "SI", TalroriaDocType = "SI",
            SourceTable = "tbl_SalesMaster", SourceId = Id(h.Id),
            Date = h.Date, Number = h.InvoiceNo, PartyName = h.CustomerName ?? "",
            Amount = h.GrandTotal,
            Hash = Mapping.Hash(h.Id, h.VoucherNo, h.Date, h.GrandTotal, h.LedgerId, s.Lines.Count, s.Lines.Sum(x => x.Amount)),
            Source = new { Header = h, Lines = s.Lines, Gl = s.Gl },
            Disposition = c.Disposition,
            Request = c.Request, Proposed = c.Proposed, ProposedNote = c.ProposedNote,
            SkipReason = c.SkipReason, FollowUp = c.FollowUp,
        };
        e.Issues.AddRange(c.Issues);
        e.Notes.AddRange(c.Notes);
        return e;
    }

    // ---- PI / PR: one purchase or purchase-return invoice ----

    /// <summary>The Talroria tax code for an Selmetix input tax code; codes above 5 have no equivalent.</summary>
    public static string PurchaseTax(long taxId) => taxId switch
    {
        0 or 1 => "OOS",   // Exempt Purchases and Out of Scope are the same thing in Selmetix
        2 => "SR5",
        3 => "RCM",        // reverse charge
        4 => "ZR",
        5 => "EX",
        _ => null
    };

    /// <summary>
    /// Shared by purchases (PI) and purchase returns (PR). The type string picks the source table,
    /// the sign used to read the supplier's ledger rows, the return link and the key prefixes.
    /// </summary>
    public static ReplayEval Purchase(string type, PiHeader h, IReadOnlyList<SiLine> lines,
        IReadOnlyList<GlRow> gl, EvalContext ctx, ISet<string> seen)
    {
        var isReturn = type == "PR";
        var e = new ReplayEval
        {
            Type = type, TalroriaDocType = type,
            SourceTable = isReturn ? "tbl_PurchaseReturnMaster" : "tbl_PurchaseMaster",
            SourceId = Id(h.Id),
            Date = h.Date, Number = h.InvoiceNo,
            PartyName = ctx.LedgerName(h.LedgerId),
            Amount = h.GrandTotal,
            Hash = Mapping.Hash(h.Id, h.VoucherNo, h.Date, h.GrandTotal, h.LedgerId, lines.Count, lines.Sum(x => x.Amount)),
            Source = new { Header = h, Lines = lines, Gl = gl, Names = Names(gl, ctx) },
        };
        var tol = ctx.Tolerance;
        // The date Check returns, not h.Date, is the one the request carries; IsBad then reads e
        // to see whether the date failed.
        var dateFix = DateRules.Check(e, h.Date, gl, h.VoucherNo, type, ctx);
        DateOnly? proposed = null;
        // A replacement date is sought only when the date is bad and the header has a date at all.
        // It is offered further down only if no other issue stands.
        if (DateRules.IsBad(e)
            && h.Date.HasValue
            && DateRules.Propose(gl, h.VoucherNo, type, ctx) is var (day, why))
        {
            proposed = day;
            e.ProposedNote = $"Use {day:yyyy-MM-dd}: {why}.";
        }

        // ---- Header ----
        if (!ctx.Source.Ledgers.TryGetValue(h.LedgerId, out var supp))
            e.Reject("PARTY_MISSING", $"Supplier ledger {h.LedgerId} does not exist in Selmetix.");
        else if (supp.GroupId != SourceData.CreditorsGroup)
            e.Reject("PARTY_NOT_SUPPLIER", $"Ledger '{supp.Name}' is not a supplier (group {supp.GroupId}).");
        else if (ctx.MigratedLedgers != null && !ctx.MigratedLedgers.ContainsKey(h.LedgerId))
            e.Reject("PARTY_NOT_MIGRATED", $"Supplier '{supp.Name}' is not in Talroria yet: run the masters step first.");
        if (lines.Count == 0) e.Reject("NO_LINES", "The document has no lines.");

        // ---- Lines ----
        var problems = new Dictionary<string, List<int>>();
        // Collects the SlNo of every failing line under its issue code, so each kind of line
        // problem gives one rejection instead of one per line.
        void Bad(string code, int sl) { if (!problems.TryGetValue(code, out var l)) problems[code] = l = []; l.Add(sl); }
        foreach (var l in lines)
        {
            if (l.Qty <= 0 || l.Rate < 0) Bad("LINE_QTY_INVALID", l.SlNo);
            if (PurchaseTax(l.TaxId) == null) Bad("TAX_UNSUPPORTED", l.SlNo);
            // The unit check runs only when the side table lists any product units; with an empty
            // table every unit passes.
            if (ctx.Source.ProductUnits.Count > 0 && !ctx.Source.ProductUnits.Contains((l.ProductId, l.UnitId)))
                Bad("UNIT_NOT_DEFINED", l.SlNo);
            if (!ctx.Source.ItemCodes.ContainsKey(l.ProductId)) Bad("ITEM_NOT_MIGRATED", l.SlNo);
            // Gross must equal Qty x Rate within the tolerance: 3 x 12.50 = 37.50, so a gross of
            // 37.60 fails when the tolerance is 0.05.
            if (Math.Abs(l.Qty * l.Rate - l.Gross) > tol) Bad("LINE_AMOUNT_MISMATCH", l.SlNo);
        }
        var text = new Dictionary<string, string>
        {
            ["LINE_QTY_INVALID"] = "quantity is zero/negative or the rate is negative",
            ["TAX_UNSUPPORTED"] = "uses a tax code with no Talroria equivalent",
            ["UNIT_NOT_DEFINED"] = "unit is not defined for the item",
            ["ITEM_NOT_MIGRATED"] = "item is not in Talroria",
            ["LINE_AMOUNT_MISMATCH"] = "gross amount is not quantity x rate",
        };
        foreach (var (code, sls) in problems)
            e.Reject(code, $"Line(s) {string.Join(", ", sls.Take(8))}{(sls.Count > 8 ? "..." : "")}: {text[code]}.");

        // ---- Totals ----
        var rcm = lines.Where(l => l.TaxId == 3).Sum(l => l.TaxAmount);
        // Tax on reverse-charge lines (tax id 3) is taken out of the line amounts, then the bill
        // discount is subtracted and the additional cost added. Lines of 1,050 with 50
        // reverse-charge tax, a discount of 20 and a cost of 10 expect 990.
        var expected = lines.Sum(x => x.Amount) - rcm - h.BillDiscount + h.AdditionalCost;
        if (lines.Count > 0 && Math.Abs(h.GrandTotal - expected) > tol)
            e.Reject("TOTAL_MISMATCH", $"Document total {h.GrandTotal:N2} does not equal its lines less the discount ({expected:N2}); difference {h.GrandTotal - expected:N2}.");

        // ---- GL ----
        if (gl.Count == 0)
        {
            // A document without postings is accepted only when its total is zero.
            if (h.GrandTotal != 0) e.Reject("NO_POSTINGS", $"A live document of {h.GrandTotal:N2} has no ledger postings in Selmetix.");
        }
        else
        {
            var d0 = gl.Sum(x => x.Debit);
            var c0 = gl.Sum(x => x.Credit);
            // The balance test uses a fixed half-cent margin, not ctx.Tolerance.
            if (Math.Abs(d0 - c0) > 0.005m)
                e.Reject("GL_UNBALANCED", $"The Selmetix ledger rows of this voucher do not balance (debit {d0:N2}, credit {c0:N2}).");

            // The supplier's net posting is read as credit minus debit for a bill and as debit
            // minus credit for a return, so either comes out positive when it matches the grand
            // total.
            var partyPosted = gl.Where(x => x.LedgerId == h.LedgerId)
                .Sum(x => isReturn ? x.Debit - x.Credit : x.Credit - x.Debit);
            if (Math.Abs(partyPosted - h.GrandTotal) > tol)
                e.Reject("GL_MISMATCH", $"The supplier was booked for {partyPosted:N2} in the Selmetix ledger but the document says {h.GrandTotal:N2}.");
        }
        // A header total that is wrong while the lines and Selmetix's ledger agree with each other:
        // the figure the lines give is the one that posts, so the total issues are dropped.
        if (e.Issues.Any(i => i.Code == "TOTAL_MISMATCH") && gl.Count > 0)
        {
            // Recomputes the GL sums because the earlier ones are local to the else block.
            // Agreement needs a balanced voucher and a supplier posting equal to the figure
            // derived from the lines, not to the header total.
            var glD = gl.Sum(x => x.Debit);
            var glC = gl.Sum(x => x.Credit);
            var agree = Math.Abs(glD - glC) <= 0.005m
                && Math.Abs(gl.Where(x => x.LedgerId == h.LedgerId).Sum(x => isReturn ? x.Debit - x.Credit : x.Credit - x.Debit) - expected) <= tol;
            if (agree)
            {
                // GL_MISMATCH is dropped as well, because it compared the posting against the
                // header total, which is the figure that disagrees here.
                e.Issues.RemoveAll(i => i.Code is "TOTAL_MISMATCH" or "GL_MISMATCH");
                e.Notes.Add($"HEADER_TOTAL_DIFFERS: the header says {h.GrandTotal:N2}; the lines and Selmetix's ledger agree " +
                            $"on {expected:N2}, which is what is posted.");
            }
        }

        // The key joins type and voucher number, for example "PR:77", so a bill and a return may
        // share a number; a repeat within one shared set is rejected.
        if (!seen.Add(type + ":" + h.VoucherNo)) e.Reject("DUPLICATE_VOUCHER", $"Voucher number {h.VoucherNo} appears more than once.");

        // The request is built even for a rejected document, so a rejected evaluation still shows
        // what would post.
        e.Request = PurchaseRequest(type, h, lines, gl, ctx, dateFix, null);
        // A return is linked to its original bill only when that bill was created earlier in the
        // run under "PIID:" plus the return's RefMasterId.
        if (isReturn && ctx.CreatedDocs.TryGetValue($"PIID:{h.RefMasterId.ToString(CultureInfo.InvariantCulture)}", out var refDocId))
            e.Request = e.Request with { RefDocId = refDocId };

        // ---- Follow-ups, and the values that change with a date ----
        if (h.BillDiscount > 0) e.FollowUp = PurchaseDiscountJournal(type, h, gl, ctx, dateFix);

        // A date proposal is offered only when the date is the sole issue. Otherwise, when the
        // only issues are the ledger rows, the unchanged request is proposed and Talroria builds
        // the postings from the lines.
        if (proposed is not null && e.Issues.All(i => i.Code == "DATE_OUT_OF_RANGE"))
        {
            // The proposal keeps every field of the request and only swaps in the proposed date.
            e.Proposed = e.Request with { Date = D(proposed) };
        }
        else if (e.Issues.Count > 0 && e.Issues.All(i => i.Code is "GL_UNBALANCED" or "GL_MISMATCH"))
        {
            // The lines are right but the recorded postings are not the lines: post the lines and
            // let Talroria compute the ledger itself.
            e.Proposed = e.Request;
            // This replaces any date note set above.
            e.ProposedNote = "The lines agree with the billed total; post them and Talroria computes the ledger itself.";
        }

        // Disposition depends only on whether any issue is left after the header-total clean-up
        // above.
        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    /// <summary>
    /// Builds the credit bill itself: one line per Selmetix line in SlNo order, the supplier code,
    /// the vendor invoice details, and Migration overrides for the purchase account.
    /// </summary>
    private static DocSubmitRequest PurchaseRequest(string type, PiHeader h, IReadOnlyList<SiLine> lines,
        IReadOnlyList<GlRow> gl, EvalContext ctx, DateOnly? date, string key)
    {
        // The purchase account: the ledger this bill was mostly debited to in Selmetix.
        long? acc = gl.Where(g => g.Debit > 0 && !ctx.IsSupplier(g.LedgerId) && !ctx.IsCustomer(g.LedgerId)
                                  && !Mapping.VatLedgers.Contains(g.LedgerId) && g.LedgerId is not (8 or 9))
            .GroupBy(g => g.LedgerId)
            .OrderByDescending(g => g.Sum(x => x.Debit - x.Credit))
            .Select(g => (long?)g.Key).FirstOrDefault() ?? (h.PurchaseAccount > 0 ? h.PurchaseAccount : null);
        // The account is the eligible ledger with the largest net debit over all its rows.
        // Customers, suppliers, VAT ledgers and ledger ids 8 and 9 are excluded, and a positive
        // PurchaseAccount on the header is the fallback. The Expense and Inventory overrides both
        // point at it, and are sent only when it is in the migrated list or no list exists.
        Dictionary<string, string> accountOverrides = acc.HasValue && (ctx.MigratedLedgers == null || ctx.MigratedLedgers.ContainsKey(acc.Value))
            ? new() { ["Expense"] = Mapping.LedgerAccountCode(acc.Value), ["Inventory"] = Mapping.LedgerAccountCode(acc.Value) }
            : null;

        // An unknown item falls back to "P" plus the product id, so product 42 becomes P42. The
        // line discount goes as a percentage of gross rounded to 8 places, so 25 off a gross of
        // 200 sends 12.5.
        var dlines = lines.OrderBy(x => x.SlNo).Select(x => new DocSubmitLine(
            ItemCode: ctx.Source.ItemCodes.GetValueOrDefault(x.ProductId, "P" + Id(x.ProductId)),
            UomCode: ctx.Source.UnitCodes.GetValueOrDefault(x.UnitId),
            Qty: x.Qty, Rate: x.Rate,
            DiscPct: x.Discount > 0 && x.Gross > 0 ? Math.Round(x.Discount / x.Gross * 100, 8, MidpointRounding.AwayFromZero) : 0,
            TaxCode: PurchaseTax(x.TaxId),
            RcmCategoryCode: x.TaxId == 3 ? RcmCategory : null)).ToList();

        // Vendor invoice dates before 2000 are sent as null, and a credit period of zero or less
        // sends no terms. The idempotency key depends only on type and Selmetix id, for example
        // selmetix-pi-812-v1.
        return new DocSubmitRequest(
            Lines: dlines, Mode: "CREDIT",
            PartyCode: ctx.Source.SupplierCodes.GetValueOrDefault(h.LedgerId),
            Date: D(date),
            Notes: string.IsNullOrWhiteSpace(h.Narration) ? null : h.Narration.Trim(),
            SupplierInvoiceNo: Trunc(h.VendorInvoiceNo, 60),
            SupplierInvoiceDate: h.VendorInvoiceDate is { } vd && vd.Year >= 2000 ? Ymd(vd) : null,
            PaymentTermsDays: h.CreditPeriod > 0 ? h.CreditPeriod : null,
            ManualRef: Trunc(h.InvoiceNo, 60),
            TaxInclusive: false,
            Migration: new(h.VoucherNo, accountOverrides), IdempotencyKey: $"selmetix-{type.ToLowerInvariant()}-{h.Id}-v1");
    }

    /// <summary>The journal that books a purchase bill's discount: the supplier's payable is debited by
    /// the discount, and the largest other ledger the bill credited (or the discount-received fallback)
    /// is credited.</summary>
    private static DocSubmitRequest PurchaseDiscountJournal(string type, PiHeader h, IReadOnlyList<GlRow> gl,
        EvalContext ctx, DateOnly? date)
    {
        // Picks the single credit row with the largest credit, not a per-ledger total; the
        // supplier's own rows are skipped.
        long? acc = gl.Where(g => g.LedgerId != h.LedgerId && g.Credit > 0)
            .OrderByDescending(g => g.Credit).Select(g => (long?)g.LedgerId).FirstOrDefault();
        // That ledger is used only when it is migrated (or no list exists) and is not a customer
        // or supplier; otherwise ctx.DiscountReceivedFallback takes the credit.
        var ledger = acc.HasValue && (ctx.MigratedLedgers == null || ctx.MigratedLedgers.ContainsKey(acc.Value))
                     && !ctx.IsSupplier(acc.Value) && !ctx.IsCustomer(acc.Value)
            ? Mapping.LedgerAccountCode(acc.Value) : ctx.DiscountReceivedFallback;
        var narration = "Bill discount on " + (type == "PR" ? "return " : "purchase ") + h.InvoiceNo;
        // The two lines of equal amount keep the journal balanced: a discount of 20 debits the
        // payable by 20 with the supplier as party and credits the chosen ledger by 20.
        var lines = new List<DocSubmitLine>
        {
            new(AccountCode: ctx.PayableCode, Debit: h.BillDiscount, Credit: 0, Narration: narration,
                PartyCode: ctx.Source.SupplierCodes.GetValueOrDefault(h.LedgerId),
                Allocations: [new(Guid.Empty, h.BillDiscount)]),
            new(AccountCode: ledger, Debit: 0, Credit: h.BillDiscount, Narration: narration)
        };
        // The Migration reference and the idempotency key carry a -D or -disc suffix, so this
        // follow-up gets an identity of its own next to the bill, for example PI55-D.
        return new DocSubmitRequest(
            Lines: lines, Mode: null,
            PartyCode: null, Date: D(date),
            Notes: narration,
            ManualRef: Trunc(h.InvoiceNo, 60),
            Migration: new(type + h.VoucherNo + "-D", null), IdempotencyKey: $"selmetix-{type.ToLowerInvariant()}-{h.Id}-v1-disc");
    }

    // ---- RV / PV: receipt or payment ----

    public static ReplayEval Voucher(string type, VoucherHeader h, IReadOnlyList<VoucherDetail> details,
        IReadOnlyList<GlRow> gl, IEnumerable<BillSettlement> settled, EvalContext ctx, ISet<string> seen)
    {
        // isReceipt decides whether the single detail row must be a customer or a supplier, and
        // which created-bill prefix and invoice voucher type the allocations look for.
        var isReceipt = type == "RV";
        // The name comes from the first detail row. With no rows the lookup uses id 0, and a
        // missing ledger gives an empty name; the name is shown only when there is exactly one
        // row.
        var partyName = ctx.Source.Ledgers.TryGetValue(details.FirstOrDefault()?.LedgerId ?? 0, out var firstLedger) ? firstLedger.Name : "";
        var e = new ReplayEval
        {
            Type = type, TalroriaDocType = type,
            SourceTable = isReceipt ? "tbl_ReceiptMaster" : "tbl_PaymentMaster",
            SourceId = Id(h.Id),
            Date = h.Date, Number = h.InvoiceNo,
            PartyName = details.Count == 1 ? partyName : $"{details.Count} lines",
            Amount = h.TotalAmount,
            Hash = Mapping.Hash(h.Id, h.VoucherNo, h.Date, h.TotalAmount, h.NetAmount, h.TenderLedgerId, details.Count),
            Source = new { Header = h, Details = details, Gl = gl, Settled = settled.ToList(),
                           Names = Names(gl, ctx, details.Select(d => d.LedgerId).Append(h.TenderLedgerId)) },
        };
        var tol = ctx.Tolerance;
        var dateFix = DateRules.Check(e, h.Date, gl, h.VoucherNo, type, ctx);
        DateOnly? proposed = null;
        if (DateRules.IsBad(e) && h.Date.HasValue && DateRules.Propose(gl, h.VoucherNo, type, ctx) is var (day, why))
        {
            proposed = day;
            e.ProposedNote = $"Use {day:yyyy-MM-dd}: {why}.";
        }

        if (details.Count == 0) e.Reject("NO_LINES", "The voucher has no detail rows.");
        // A cash or bank ledger without a Talroria mapping rejects the voucher, whichever shape it
        // takes below.
        var cashLedger = ctx.MapLedger(h.TenderLedgerId);
        if (cashLedger == null) e.Reject("TENDER_MISSING", $"The cash / bank ledger {ctx.LedgerName(h.TenderLedgerId)} is not in Talroria.");

        // There are two independent total checks: the rows must add up to the total, and net plus
        // discount must equal it. Total 1,000 with discount 50 and net 950 passes both when the
        // rows add to 1,000. Both failures use the same code, so two TOTAL_MISMATCH issues can
        // appear.
        var sum = details.Sum(x => x.Amount);
        if (Math.Abs(sum - h.TotalAmount) > tol)
            e.Reject("TOTAL_MISMATCH", $"The voucher total {h.TotalAmount:N2} does not equal its rows ({sum:N2}).");
        if (Math.Abs(h.NetAmount + h.Discount - h.TotalAmount) > tol)
            e.Reject("TOTAL_MISMATCH", $"Net {h.NetAmount:N2} plus discount {h.Discount:N2} is not the total {h.TotalAmount:N2}.");

        // Unlike a purchase, a voucher without postings is rejected whatever its amount.
        if (gl.Count == 0) e.Reject("NO_POSTINGS", "The voucher has no ledger postings in Selmetix.");
        else
        {
            var d0 = gl.Sum(x => x.Debit);
            var c0 = gl.Sum(x => x.Credit);
            if (Math.Abs(d0 - c0) > 0.005m)
                e.Reject("GL_UNBALANCED", $"The Selmetix ledger rows of this voucher do not balance (debit {d0:N2}, credit {c0:N2}).");
        }
        // Any nonzero commission, positive or negative, blocks the voucher.
        if (h.Commission != 0)
            e.Reject("COMMISSION_UNSUPPORTED", $"The voucher carries a card commission of {h.Commission:N2}; Talroria books it through card settlement, " +
                                               "so a person must decide.");

        if (!seen.Add(type + ":" + h.VoucherNo)) e.Reject("DUPLICATE_VOUCHER", $"Voucher number {h.VoucherNo} appears more than once.");

        // ---- shape: party document or journal ----
        var partyRow = details.Count == 1 && (isReceipt ? ctx.IsCustomer(details[0].LedgerId) : ctx.IsSupplier(details[0].LedgerId));
        // The party-document shape applies only to exactly one detail row on a customer account
        // (receipt) or supplier account (payment). Two rows, even if both are parties, go to the
        // journal branch.
        if (partyRow)
        {
            var d = details[0];
            // The migration check on the party is skipped when no migrated-ledger list exists.
            if (ctx.MigratedLedgers != null && !ctx.MigratedLedgers.ContainsKey(d.LedgerId))
                e.Reject("PARTY_NOT_MIGRATED", $"'{ctx.LedgerName(d.LedgerId)}' is not in Talroria yet.");

            // Settlements of other ledgers are ignored, and a settlement of zero or less is
            // neither allocated nor listed as unlocated.
            var allocs = new List<VoucherAllocationRequest>();
            var unlocated = new List<string>();
            foreach (var b in settled.Where(x => x.LedgerId == d.LedgerId))
            {
                // A bill is allocated only when it is of the invoice voucher type and was already
                // created in this run. Allocation amounts come from Selmetix's settlement rows.
                var key = (isReceipt ? "SI:" : "PI:") + b.BillVoucherNo;
                // Only a bill of the invoice voucher type (19 for a receipt, 13 for a payment) that is
                // already in Talroria is settled; the rest stays on account.
                if (b.BillVoucherType == (isReceipt ? 19 : 13) && ctx.CreatedDocs.TryGetValue(key, out var docId) && b.Amount > 0)
                    allocs.Add(new VoucherAllocationRequest(docId, b.Amount));
                else if (b.Amount > 0)
                    unlocated.Add(b.BillVoucherNo);
            }
            // The note names only the first six unlocated bills.
            if (unlocated.Count > 0)
                e.Notes.Add($"Bill(s) {string.Join(", ", unlocated.Take(6))} are not in Talroria at this point: that part stays on account.");

            // With no payment modes loaded, the mode is always EM plus the tender ledger id, for
            // example EM37. With a list, the mode is sent only if listed, and a missing mode adds
            // a further TENDER_MISSING next to any from the ledger check.
            var mode = ctx.PaymentModes.Count == 0 || ctx.PaymentModes.Contains("EM" + Id(h.TenderLedgerId)) ? "EM" + Id(h.TenderLedgerId) : null;
            if (mode == null) e.Reject("TENDER_MISSING", "No Talroria payment mode exists for this cash / bank ledger.");

            // The party document carries the net amount, and the discount travels separately. For
            // example, a total of 1,000 with a 50 discount sends Amount 950 and Discount
            // 50.
            e.Request = new DocSubmitRequest(
                Lines: null, Mode: null,
                PartyCode: (isReceipt ? ctx.Source.CustomerCodes : ctx.Source.SupplierCodes).GetValueOrDefault(d.LedgerId),
                ModeCode: mode,
                Amount: h.NetAmount,
                ChequeNo: Trunc(d.ChequeNo, 60),
                ChequeDate: d.ChequeDate is { Year: >= 2000 } cd ? Ymd(cd) : null,
                Bank: Trunc(d.Bank, 80), Date: D(dateFix),
                Notes: string.IsNullOrWhiteSpace(h.Narration) ? null : h.Narration.Trim(),
                Allocations: allocs,
                Discount: h.Discount > 0 ? h.Discount : null,
                Migration: new(h.VoucherNo, null), IdempotencyKey: $"selmetix-{type.ToLowerInvariant()}-{h.Id}-v1",
                ManualRef: Trunc(h.InvoiceNo, 60));
            // Set to the voucher's own type here; the journal branch sets JV instead.
            e.TalroriaDocType = type;
        }
        else
        {
            // Not a party document: post every ledger row as a journal line.
            e.Request = JournalFromGl(gl, ctx, dateFix, h.Narration, type + h.VoucherNo, h.InvoiceNo,
                $"selmetix-{type.ToLowerInvariant()}-{h.Id}-v1", e);
            // The journal posts every Selmetix ledger row as it stands, so it needs no mode, no
            // allocations and no discount field.
            e.TalroriaDocType = "JV";
            e.Notes.Add(details.Count > 1 ? "Several rows: posted as a journal of the Selmetix ledger rows."
                                          : "The row is not a customer / supplier account: posted as a journal.");
        }

        // The date proposal is offered only when the bad date is the sole issue, and it applies to
        // either shape.
        if (proposed is not null && e.Request != null && e.Issues.All(i => i.Code == "DATE_OUT_OF_RANGE"))
            e.Proposed = e.Request with { Date = D(proposed) };

        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    // ---- JV / OB: a plain journal or opening balance made of ledger rows ----

    /// <summary>
    /// A voucher that is nothing but its ledger rows. An unbalanced one is proposed with the
    /// difference on the opening balance suspense account, for the accountant to place.
    /// </summary>
    public static ReplayEval Journal(string type, long id, string voucherNo, string invoiceNo, DateTime? headerDate,
        string narration, IReadOnlyList<GlRow> gl, EvalContext ctx, ISet<string> seen, string table,
        string talroriaType = "JV", string numberPrefix = "")
    {
        // talroriaType and numberPrefix let a caller post any voucher made only of ledger rows
        // under another Talroria type or number.
        var isOpening = type == "OB";
        var debit = gl.Sum(x => x.Debit);
        var credit = gl.Sum(x => x.Credit);
        // With no header date, the first ledger row's date stands in. Amount is the larger side,
        // so an unbalanced voucher shows its bigger total.
        var e = new ReplayEval
        {
            Type = type, TalroriaDocType = talroriaType,
            SourceTable = table, SourceId = Id(id),
            Date = headerDate ?? gl.FirstOrDefault()?.Date,
            Number = invoiceNo, PartyName = "",
            Amount = Math.Max(debit, credit),
            Hash = Mapping.Hash(id, voucherNo, headerDate, debit, credit, gl.Count),
            Source = new { VoucherNo = voucherNo, Date = headerDate, Narration = narration, Gl = gl, Names = Names(gl, ctx) },
        };
        // A voucher with no rows stops here without a request. Disposition is set directly because
        // the normal end of the method is not reached, and the voucher number is not added to
        // seen.
        if (gl.Count == 0)
        {
            e.Disposition = Disposition.Rejected;
            e.Reject("NO_LINES", "The voucher has no ledger rows.");
            return e;
        }
        // All rows are zero: the voucher is skipped as Empty rather than rejected, before any date
        // check.
        if (debit == 0 && credit == 0)
        {
            e.Disposition = Disposition.Empty;
            e.SkipReason = "ZERO_VALUE: every row of the voucher is zero; nothing to post.";
            return e;
        }

        // The date checked is e.Date, which may already be the first row's date.
        var dateFix = DateRules.Check(e, e.Date, gl, voucherNo, type, ctx);
        DateOnly? proposed = null;
        // Only this evaluator passes isOpening to Propose.
        if (DateRules.IsBad(e) && e.Date.HasValue && DateRules.Propose(gl, voucherNo, type, ctx, isOpening) is var (day, why))
        {
            proposed = day;
            e.ProposedNote = $"Use {day:yyyy-MM-dd}: {why}.";
        }

        // The same imbalance gets a different code for an opening balance; both codes can still
        // receive the suspense proposal below.
        if (Math.Abs(debit - credit) > 0.005m)
        {
            if (isOpening)
                e.Reject("OPENING_ONE_SIDED", $"This opening balance is one-sided (debit {debit:N2}, credit {credit:N2}): Selmetix never posted the other side.");
            else
                e.Reject("GL_UNBALANCED", $"The voucher does not balance (debit {debit:N2}, credit {credit:N2}, difference {debit - credit:N2}).");
        }
        // Each distinct ledger is checked once, and a ledger missing from Selmetix's own table is
        // told apart from one that only lacks a Talroria mapping.
        foreach (var ledgerId in gl.Select(g => g.LedgerId).Distinct())
        {
            if (!ctx.Source.Ledgers.ContainsKey(ledgerId))
                e.Reject("LEDGER_MISSING", $"Ledger {ledgerId} does not exist in Selmetix (the account was deleted).");
            else if (ctx.MapLedger(ledgerId) == null)
                e.Reject("LEDGER_NOT_MIGRATED", $"'{ctx.LedgerName(ledgerId)}' is not in Talroria yet.");
        }
        if (!seen.Add(type + ":" + voucherNo)) e.Reject("DUPLICATE_VOUCHER", $"Voucher number {voucherNo} appears more than once.");

        // A caller's prefix wins; otherwise an opening balance becomes "OB" plus its number, so
        // voucher 12 becomes OB12; any other voucher keeps its number.
        var number = numberPrefix.Length > 0 ? numberPrefix + voucherNo : isOpening ? "OB" + voucherNo : voucherNo;
        // The request holds the rows as they are, even when they are unbalanced; the suspense line
        // goes only into the proposal.
        e.Request = JournalFromGl(gl, ctx, dateFix, narration, number, invoiceNo, $"selmetix-{type.ToLowerInvariant()}-{id}-v1", e);

        // A proposal is considered only when every issue is a date or balance problem; a missing
        // ledger or a duplicate number rules it out.
        if (e.Issues.Count > 0 && e.Issues.All(i => i.Code is "DATE_OUT_OF_RANGE" or "OPENING_ONE_SIDED" or "GL_UNBALANCED"))
        {
            var fixedRequest = e.Request with { Date = proposed.HasValue ? D(proposed) : e.Request.Date };
            // diff is debit minus credit, and the suspense line takes the opposite side. Debit
            // 1,000 and credit 940 give a diff of 60, posted as a 60 credit to
            // ctx.OpeningSuspenseCode; debit 940 and credit 1,000 give a 60 debit.
            var diff = debit - credit;
            if (Math.Abs(diff) > 0.005m)
            {
                var lines = fixedRequest.Lines.ToList();
                lines.Add(new DocSubmitLine(
                    AccountCode: ctx.OpeningSuspenseCode,
                    Debit: diff < 0 ? -diff : 0, Credit: diff > 0 ? diff : 0,
                    Narration: isOpening ? "Selmetix one-sided opening balance: other side to suspense" : "Selmetix voucher difference to suspense"));
                fixedRequest = fixedRequest with { Lines = lines };
                // The suspense note is appended after any date note, so both reasons show.
                e.ProposedNote = (e.ProposedNote == null ? "" : e.ProposedNote + " ") +
                                 $"Put the difference of {Math.Abs(diff):N2} on {ctx.OpeningSuspenseCode} Opening Balance Suspense so the voucher balances (the accountant decides where it really belongs).";
            }
            // When the date is out of range and no replacement date was found, nothing is
            // proposed, even if the suspense line alone would balance the voucher. Otherwise the
            // request with any balancing line and any new date is proposed.
            e.Proposed = proposed.HasValue || !e.Issues.Any(i => i.Code == "DATE_OUT_OF_RANGE") ? fixedRequest : null;
        }

        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    /// <summary>
    /// The journal-of-the-GL-rows shape. Every row becomes a journal line on its own side, carrying
    /// the ledger's name as its narration and the party code its mapping gives.
    /// </summary>
    public static DocSubmitRequest JournalFromGl(IReadOnlyList<GlRow> gl, EvalContext ctx,
        DateOnly? date, string narration, string voucherNo, string invoiceNo, string key,
        ReplayEval e = null)
    {
        // Rows are copied in their given order with amounts unchanged, so the journal balances
        // exactly when the Selmetix rows do.
        var lines = new List<DocSubmitLine>();
        foreach (var g in gl)
        {
            // MapLedger yields the account code and the party code as a pair. When it is null, the
            // account falls back to Mapping.LedgerAccountCode and no party is set.
            var m = ctx.MapLedger(g.LedgerId);
            lines.Add(new DocSubmitLine(
                AccountCode: m?.Item1 ?? Mapping.LedgerAccountCode(g.LedgerId),
                Debit: g.Debit, Credit: g.Credit,
                Narration: ctx.LedgerName(g.LedgerId),
                PartyCode: m?.Item2));
        }
        // The header carries no Mode and no party; any party travels on its line.
        return new DocSubmitRequest(
            Lines: lines, Mode: null, PartyCode: null,
            Date: D(date),
            Notes: string.IsNullOrWhiteSpace(narration) ? null : narration.Trim(),
            ManualRef: Trunc(invoiceNo, 60),
            Migration: new(voucherNo, null), IdempotencyKey: key);
    }

    // ---- EXP: one expense bill ----

    public static ReplayEval Expense(ExpenseHeader h, IReadOnlyList<ExpenseDetail> details,
        IReadOnlyList<GlRow> gl, EvalContext ctx, ISet<string> seen)
    {
        // PartyName is the first detail row's supplier name; it is empty when there are no rows or
        // the name is null.
        var e = new ReplayEval
        {
            Type = "EXP", TalroriaDocType = "EXP",
            SourceTable = "tbl_ExpenseMaster", SourceId = Id(h.Id),
            Date = h.Date, Number = h.InvoiceNo,
            PartyName = details.FirstOrDefault()?.SupplierName ?? "",
            Amount = h.GrandTotal,
            Hash = Mapping.Hash(h.Id, h.VoucherNo, h.Date, h.GrandTotal, h.PaidFromLedgerId, details.Count),
            Source = new
            {
                Header = h, Details = details, Gl = gl,
                Names = Names(gl, ctx, details.Select(d => d.LedgerId).Append(h.PaidFromLedgerId)),
            },
        };
        var tol = ctx.Tolerance;
        var dateFix = DateRules.Check(e, h.Date, gl, h.VoucherNo, "EXP", ctx);
        DateOnly? proposed = null;
        if (DateRules.IsBad(e) && h.Date.HasValue && DateRules.Propose(gl, h.VoucherNo, "EXP", ctx) is var (day, why))
        {
            proposed = day;
            e.ProposedNote = $"Use {day:yyyy-MM-dd}: {why}.";
        }

        // ---- Header ----
        if (details.Count == 0) e.Reject("NO_LINES", "The expense has no detail rows.");
        // The paid-from mapping is kept to build the closing credit line.
        var paidMapping = ctx.MapLedger(h.PaidFromLedgerId);
        if (paidMapping == null) e.Reject("TENDER_MISSING", $"The paid-from ledger {ctx.LedgerName(h.PaidFromLedgerId)} is not in Talroria.");
        // Only the detail ledgers are checked here; the paid-from ledger is checked above through
        // its mapping.
        foreach (var ledgerId in details.Select(d => d.LedgerId).Distinct())
        {
            if (!ctx.Source.Ledgers.ContainsKey(ledgerId))
                e.Reject("LEDGER_MISSING", $"Expense ledger {ledgerId} does not exist in Selmetix.");
            else if (ctx.MapLedger(ledgerId) == null)
                e.Reject("LEDGER_NOT_MIGRATED", $"'{ctx.LedgerName(ledgerId)}' is not in Talroria yet.");
        }

        // ---- Totals ----
        var gross = details.Sum(d => d.Amount);
        // Gross excludes tax, and both the paid-from check and the credit line use gross plus tax.
        var tax = details.Sum(d => d.TaxAmount);
        // A row with an unmapped tax id passes as long as it carries no tax amount, because such a
        // row gets no tax code below.
        if (details.Any(d => Mapping.TaxCode(d.TaxId) == null && d.TaxAmount != 0)) e.Reject("TAX_UNSUPPORTED", "A row uses a tax code with no Talroria equivalent.");

        // ---- GL: paid-from ledger equals lines; voucher balances ----
        if (gl.Count == 0) e.Reject("NO_POSTINGS", "The expense has no ledger postings in Selmetix.");
        else
        {
            var d0 = gl.Sum(x => x.Debit);
            var c0 = gl.Sum(x => x.Credit);
            if (Math.Abs(d0 - c0) > 0.005m)
                e.Reject("GL_UNBALANCED", $"The Selmetix ledger rows of this voucher do not balance (debit {d0:N2}, credit {c0:N2}, difference {d0 - c0:N2}).");
            // The paid-from ledger's net credit must match the rows: rows of 100 with 5 tax and 50
            // without tax need a credit of 155.
            var paidTotal = gl.Where(x => x.LedgerId == h.PaidFromLedgerId).Sum(x => x.Credit - x.Debit);
            if (Math.Abs(paidTotal - (gross + tax)) > tol)
                e.Reject("GL_MISMATCH", $"The paid-from ledger was credited {paidTotal:N2} but the rows add up to {gross + tax:N2}.");
        }

        if (!seen.Add("EXP:" + h.VoucherNo)) e.Reject("DUPLICATE_VOUCHER", $"Voucher number {h.VoucherNo} appears more than once.");

        var dlines = new List<DocSubmitLine>();
        // Each row debits its expense ledger with its amount without tax; the tax goes on a
        // separate VAT input line.
        foreach (var d in details)
        {
            var m = ctx.MapLedger(d.LedgerId);
            // The tax code and the taxable, VAT and direction fields are filled only when the row
            // carries tax.
            var taxCode = d.TaxAmount != 0 ? Mapping.TaxCode(d.TaxId) : null;
            dlines.Add(new DocSubmitLine(
                AccountCode: m?.Item1 ?? Mapping.LedgerAccountCode(d.LedgerId),
                Debit: d.Amount, Credit: 0,
                Narration: Trunc(string.Join(" - ", new[] { d.SupplierName, d.Memo }.Where(x => !string.IsNullOrWhiteSpace(x))), 200),
                PartyCode: m?.Item2,
                TaxCode: taxCode,
                Taxable: taxCode != null ? d.Amount : null,
                Vat: taxCode != null ? d.TaxAmount : null,
                VatDirection: taxCode != null ? "INPUT" : null));
            if (d.TaxAmount != 0)
                dlines.Add(new DocSubmitLine(
                    AccountCode: ctx.VatInputCode, Debit: d.TaxAmount, Credit: 0, Narration: "VAT on " + (d.SupplierName ?? "expense")));
        }
        // One credit of gross plus tax balances all the debits. For the rows above, the journal
        // debits 100, 5 and 50 and credits 155 to the paid-from account.
        dlines.Add(new DocSubmitLine(
            AccountCode: paidMapping?.Item1 ?? Mapping.LedgerAccountCode(h.PaidFromLedgerId),
            Debit: 0, Credit: gross + tax, Narration: "Paid", PartyCode: paidMapping?.Item2));

        e.Request = new DocSubmitRequest(
            Lines: dlines, Mode: null, PartyCode: null,
            Date: D(dateFix), Notes: string.IsNullOrWhiteSpace(h.Narration) ? null : h.Narration.Trim(),
            ManualRef: Trunc(h.InvoiceNo, 60),
            Migration: new(h.VoucherNo, null), IdempotencyKey: $"selmetix-exp-{h.Id}-v1");

        if (proposed is not null && e.Issues.All(i => i.Code == "DATE_OUT_OF_RANGE"))
            e.Proposed = e.Request with { Date = D(proposed) };

        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    /// <summary>
    /// Blank text becomes null. Other text is trimmed and cut to n characters, so a 65-character
    /// number keeps its first 60.
    /// </summary>
    private static string Trunc(string s, int n) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= n ? s.Trim() : s.Trim()[..n];

    // ---- SR: one sales return -- a reverse sales invoice ----------------------------------

    public static ReplayEval SalesReturn(PiHeader h, IReadOnlyList<SiLine> lines,
        IReadOnlyList<GlRow> gl, EvalContext ctx, ISet<string> seen)
    {
        // Built like a purchase but on the customer side, and it uses Mapping.TaxCode rather than
        // PurchaseTax for the lines.
        var e = new ReplayEval
        {
            Type = "SR", TalroriaDocType = "SR",
            SourceTable = "tbl_SalesReturnMaster", SourceId = Id(h.Id),
            Date = h.Date, Number = h.InvoiceNo,
            PartyName = ctx.LedgerName(h.LedgerId),
            Amount = h.GrandTotal,
            Hash = Mapping.Hash(h.Id, h.VoucherNo, h.Date, h.GrandTotal, h.LedgerId, lines.Count, lines.Sum(x => x.Amount)),
            Source = new { Header = h, Lines = lines, Gl = gl, Names = Names(gl, ctx) },
        };
        var tol = ctx.Tolerance;
        var dateFix = DateRules.Check(e, h.Date, gl, h.VoucherNo, "SR", ctx);
        DateOnly? proposed = null;
        if (DateRules.IsBad(e) && h.Date.HasValue && DateRules.Propose(gl, h.VoucherNo, "SR", ctx) is var (day, why))
        {
            proposed = day;
            e.ProposedNote = $"Use {day:yyyy-MM-dd}: {why}.";
        }

        // ---- Header ----
        if (!ctx.Source.Ledgers.TryGetValue(h.LedgerId, out var cust))
            e.Reject("PARTY_MISSING", $"Customer ledger {h.LedgerId} does not exist in Selmetix.");
        else if (cust.GroupId != SourceData.DebtorsGroup)
            e.Reject("PARTY_NOT_CUSTOMER", $"Ledger '{cust.Name}' is not a customer (group {cust.GroupId}).");
        else if (ctx.MigratedLedgers != null && !ctx.MigratedLedgers.ContainsKey(h.LedgerId))
            e.Reject("PARTY_NOT_MIGRATED", $"Customer '{cust.Name}' is not in Talroria yet.");
        if (lines.Count == 0) e.Reject("NO_LINES", "The return has no lines.");

        // ---- Lines ----
        foreach (var l in lines)
        {
            // The loop stops at the first line that fails either check, so only one line is named;
            // a line that fails the quantity check is not tax-checked.
            if (l.Qty <= 0 || l.Rate < 0) { e.Reject("LINE_QTY_INVALID", $"Line {l.SlNo}: quantity is zero/negative or the rate is negative."); break; }
            if (Mapping.TaxCode(l.TaxId) == null) { e.Reject("TAX_UNSUPPORTED", $"Line {l.SlNo}: tax code has no Talroria equivalent."); break; }
        }
        // The amount check covers every line but reports no line numbers.
        if (lines.Any(l => Math.Abs(l.Qty * l.Rate - l.Gross) > tol))
            e.Reject("LINE_AMOUNT_MISMATCH", "A line's gross is not quantity x rate.");
        // Any bill discount is rejected outright, so the expected total below differs from the
        // line sum only on a return that is already rejected.
        if (h.BillDiscount > 0)
            e.Reject("RETURN_DISCOUNT", $"The return carries a discount of {h.BillDiscount:N2}; Talroria's return has no bill discount, so a person decides.");

        // ---- Totals ----
        var expected = lines.Sum(x => x.Amount) - h.BillDiscount;
        if (lines.Count > 0 && Math.Abs(h.GrandTotal - expected) > tol)
            e.Reject("TOTAL_MISMATCH", $"Return total {h.GrandTotal:N2} does not equal its lines ({expected:N2}).");

        // ---- GL ----
        if (gl.Count == 0) e.Reject("NO_POSTINGS", "The return has no ledger postings in Selmetix.");
        else
        {
            var d0 = gl.Sum(x => x.Debit);
            var c0 = gl.Sum(x => x.Credit);
            if (Math.Abs(d0 - c0) > 0.005m)
                e.Reject("GL_UNBALANCED", $"The Selmetix ledger rows do not balance (debit {d0:N2}, credit {c0:N2}).");
        }
        if (!seen.Add("SR:" + h.VoucherNo)) e.Reject("DUPLICATE_VOUCHER", $"Voucher number {h.VoucherNo} appears more than once.");

        // The return's account: the revenue ledger the GL debited most, else the account on the header.
        long? acc = gl.Where(g => g.Debit > 0 && ctx.Source.Ledgers.TryGetValue(g.LedgerId, out var li)
                                  && li.GroupId == 10)
            .GroupBy(g => g.LedgerId).OrderByDescending(g => g.Sum(x => x.Debit)).Select(g => (long?)g.Key).FirstOrDefault()
                    ?? (h.PurchaseAccount > 0 ? h.PurchaseAccount : null);
        // The account is the group-10 ledger with the largest total debit, with the header's
        // PurchaseAccount as fallback; it overrides only Talroria's SalesReturns account, under
        // the same migration rule as purchases.
        Dictionary<string, string> accountOverrides = acc.HasValue && (ctx.MigratedLedgers == null || ctx.MigratedLedgers.ContainsKey(acc.Value))
            ? new() { ["SalesReturns"] = Mapping.LedgerAccountCode(acc.Value) }
            : null;

        // The sale this returns, when it was migrated.
        Guid? refSale = ctx.CreatedDocs.TryGetValue("SIID:" + h.RefMasterId.ToString(CultureInfo.InvariantCulture), out var saleId) ? saleId : null;

        // refSale is found under "SIID:" plus the header's RefMasterId when that sale was created
        // earlier. With a linked sale, each line leaves its reason and action empty.
        e.Request = new DocSubmitRequest(
            Lines: lines.OrderBy(x => x.SlNo).Select(x =>
                // A return that cites no migrated sale is typed OTHER and puts its goods back in stock.
                new DocSubmitLine(
                    ItemCode: ctx.Source.ItemCodes.GetValueOrDefault(x.ProductId, "P" + Id(x.ProductId)),
                    UomCode: ctx.Source.UnitCodes.GetValueOrDefault(x.UnitId),
                    Qty: x.Qty, Rate: x.Rate,
                    DiscPct: x.Discount > 0 && x.Gross > 0 ? Math.Round(x.Discount / x.Gross * 100, 8, MidpointRounding.AwayFromZero) : 0,
                    TaxCode: Mapping.TaxCode(x.TaxId),
                    ReturnReasonCode: refSale.HasValue ? null : "OTHER",
                    ReturnAction: refSale.HasValue ? null : "RESTOCK")).ToList(),
            Mode: "CREDIT",
            PartyCode: ctx.Source.CustomerCodes.GetValueOrDefault(h.LedgerId),
            Date: D(dateFix), Notes: Trunc(h.Narration, 400),
            RefDocId: refSale,
            ManualRef: Trunc(h.InvoiceNo, 60),
            TaxInclusive: false,
            Migration: new(h.VoucherNo, accountOverrides), IdempotencyKey: $"selmetix-sr-{h.Id}-v1");

        if (proposed is not null && e.Issues.All(i => i.Code == "DATE_OUT_OF_RANGE"))
            e.Proposed = e.Request with { Date = D(proposed) };

        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    // ---- AP: one fixed-asset purchase bill. Its tax code is document-level, so this path is
    // one-tax only (multi-tax asset bills hold back). ---------

    public static ReplayEval AssetPurchase(PiHeader h, IReadOnlyList<SiLine> lines,
        IReadOnlyList<GlRow> gl, EvalContext ctx, ISet<string> seen)
    {
        // Unlike the other purchase hashes, this one is computed without the sum of line amounts.
        var e = new ReplayEval
        {
            Type = "AP", TalroriaDocType = "AP",
            SourceTable = "tbl_AssetPurchaseMaster", SourceId = Id(h.Id),
            Date = h.Date, Number = h.InvoiceNo,
            PartyName = ctx.LedgerName(h.LedgerId),
            Amount = h.GrandTotal,
            Hash = Mapping.Hash(h.Id, h.VoucherNo, h.Date, h.GrandTotal, h.LedgerId, lines.Count),
            Source = new { Header = h, Lines = lines, Gl = gl, Names = Names(gl, ctx) },
        };
        decimal tol = ctx.Tolerance;
        var dateFix = DateRules.Check(e, h.Date, gl, h.VoucherNo, "AP", ctx);
        DateOnly? proposed = null;
        if (DateRules.IsBad(e) && h.Date.HasValue && DateRules.Propose(gl, h.VoucherNo, "AP", ctx) is var (day, why))
        {
            proposed = day;
            e.ProposedNote = $"Use {day:yyyy-MM-dd}: {why}.";
        }

        // Header
        if (!ctx.Source.Ledgers.TryGetValue(h.LedgerId, out var supp))
            e.Reject("PARTY_MISSING", $"Supplier ledger {h.LedgerId} does not exist in Selmetix.");
        else if (supp.GroupId != SourceData.CreditorsGroup)
            e.Reject("PARTY_NOT_SUPPLIER", $"Ledger '{supp.Name}' is not a supplier.");
        else if (ctx.MigratedLedgers != null && !ctx.MigratedLedgers.ContainsKey(h.LedgerId))
            e.Reject("PARTY_NOT_MIGRATED", $"Supplier '{supp.Name}' is not in Talroria yet.");
        if (lines.Count == 0) e.Reject("NO_LINES", "The asset purchase has no lines.");

        // Distinct tax ids across the lines: more than one is rejected, and with no lines the
        // request sends no tax code.
        var lineTax = lines.Select(l => l.TaxId).Distinct().ToList();
        if (lineTax.Count > 1) e.Reject("TAX_MIXED", "The lines use different tax codes; Talroria's asset purchase carries one tax code.");
        if (lineTax.Any(t => PurchaseTax(t) == null)) e.Reject("TAX_UNSUPPORTED", "A line uses a tax code with no Talroria equivalent.");
        if (h.BillDiscount > 0) e.Reject("PURCHASE_DISCOUNT", $"A bill discount of {h.BillDiscount:N2} on an asset purchase needs a person.");

        // Totals
        decimal net = lines.Sum(l => l.Net), expect = lines.Sum(x => x.Amount) + h.AdditionalCost - h.BillDiscount;
        // The expected total adds the additional cost to the line amounts and subtracts the
        // discount. The request's Amount is the sum of line Net values, not this total.
        if (lines.Count > 0 && Math.Abs(h.GrandTotal - expect) > tol)
            e.Reject("TOTAL_MISMATCH", $"Total {h.GrandTotal:N2} does not equal its lines ({expect:N2}).");

        // GL
        if (gl.Count == 0) e.Reject("NO_POSTINGS", "The asset purchase has no ledger postings in Selmetix.");
        else
        {
            var d0 = gl.Sum(x => x.Debit);
            var c0 = gl.Sum(x => x.Credit);
            if (Math.Abs(d0 - c0) > 0.005m)
                e.Reject("GL_UNBALANCED", $"The Selmetix ledger rows do not balance (debit {d0:N2}, credit {c0:N2}, difference {d0 - c0:N2}).");
        }
        if (!seen.Add("AP:" + h.VoucherNo)) e.Reject("DUPLICATE_VOUCHER", $"Voucher number {h.VoucherNo} appears more than once.");

        // The asset account: the largest debit ledger that is neither a supplier nor VAT.
        long? acc = gl.Where(g => g.Debit > 0 && !ctx.IsSupplier(g.LedgerId) && !Mapping.VatLedgers.Contains(g.LedgerId))
            .GroupBy(g => g.LedgerId).OrderByDescending(g => g.Sum(x => x.Debit)).Select(g => (long?)g.Key).FirstOrDefault()
                    ?? (h.PurchaseAccount > 0 ? h.PurchaseAccount : null);
        // Unlike a purchase, an asset purchase requires the account: no eligible ledger and no
        // header fallback rejects the document.
        if (acc == null || (ctx.MigratedLedgers != null && !ctx.MigratedLedgers.ContainsKey(acc.Value)))
            e.Reject("LEDGER_NOT_MIGRATED", "The fixed-asset ledger is not in Talroria.");

        // The asset purchase is sent without lines, as one amount, account and tax code. When
        // there is no vendor invoice number, the Selmetix invoice number is sent in its place.
        e.Request = new DocSubmitRequest(
            Lines: null, Mode: null,
            PartyCode: ctx.Source.SupplierCodes.GetValueOrDefault(h.LedgerId),
            Amount: net,
            AccountCode: acc == null ? null : Mapping.LedgerAccountCode(acc.Value),
            TaxCode: lineTax.Count == 1 ? PurchaseTax(lineTax[0]) : null,
            Date: D(dateFix), Notes: Trunc(h.Narration, 400),
            SupplierInvoiceNo: Trunc(string.IsNullOrWhiteSpace(h.VendorInvoiceNo) ? h.InvoiceNo : h.VendorInvoiceNo, 60),
            SupplierInvoiceDate: h.VendorInvoiceDate is { } vd0 && vd0.Year >= 2000 ? Ymd(vd0) : null,
            ManualRef: Trunc(h.InvoiceNo, 60),
            Migration: new(h.VoucherNo, null), IdempotencyKey: $"selmetix-ap-{h.Id}-v1");

        if (proposed is not null && e.Issues.All(i => i.Code == "DATE_OUT_OF_RANGE"))
            e.Proposed = e.Request with { Date = D(proposed) };

        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    // ---- ADR: one advance receipt from a customer ---

    public static ReplayEval Advance(AdvanceHeader h, IReadOnlyList<GlRow> gl, EvalContext ctx, ISet<string> seen)
    {
        var e = new ReplayEval
        {
            Type = "ADR", TalroriaDocType = "ADR",
            SourceTable = "tbl_AdvanceReceipt", SourceId = Id(h.Id),
            Date = h.Date, Number = h.InvoiceNo,
            PartyName = ctx.LedgerName(h.LedgerId),
            Amount = h.Amount,
            Hash = Mapping.Hash(h.Id, h.VoucherNo, h.Date, h.Amount, h.LedgerId, h.TenderLedgerId),
            Source = new { Header = h, Gl = gl, Names = Names(gl, ctx, new[] { h.LedgerId, h.TenderLedgerId }) },
        };
        var dateFix = DateRules.Check(e, h.Date, gl, h.VoucherNo, "ADR", ctx);
        DateOnly? proposed = null;
        if (DateRules.IsBad(e) && h.Date.HasValue && DateRules.Propose(gl, h.VoucherNo, "ADR", ctx) is var (day, why))
        {
            proposed = day;
            e.ProposedNote = $"Use {day:yyyy-MM-dd}: {why}.";
        }

        // Whether the party is a customer is checked with ctx.IsCustomer rather than the ledger's
        // group, unlike the sales return header.
        if (!ctx.IsCustomer(h.LedgerId)) e.Reject("PARTY_NOT_CUSTOMER", $"'{ctx.LedgerName(h.LedgerId)}' is not a customer.");
        else if (ctx.MigratedLedgers != null && !ctx.MigratedLedgers.ContainsKey(h.LedgerId))
            e.Reject("PARTY_NOT_MIGRATED", "The customer is not in Talroria yet.");
        if (h.Amount <= 0) e.Reject("ZERO_VALUE", "The advance has no amount.");

        var mode = "EM" + Id(h.TenderLedgerId);
        // Unlike Voucher, the mode needs both a tender mapping and, when modes are loaded, a
        // listed mode.
        if (ctx.MapLedger(h.TenderLedgerId) is null || (ctx.PaymentModes.Count > 0 && !ctx.PaymentModes.Contains(mode)))
            e.Reject("TENDER_MISSING", "The cash / bank ledger has no Talroria payment mode.");

        if (gl.Count == 0) e.Reject("NO_POSTINGS", "The advance has no ledger postings in Selmetix.");
        else if (Math.Abs(gl.Sum(x => x.Debit) - gl.Sum(x => x.Credit)) > 0.005m)
            e.Reject("GL_UNBALANCED", "The Selmetix ledger rows do not balance.");

        if (!seen.Add("ADR:" + h.VoucherNo)) e.Reject("DUPLICATE_VOUCHER", $"Voucher number {h.VoucherNo} appears more than once.");

        // An advance dated before 2018 is sent with tax code OOS; a null date compares as
        // DateOnly.MinValue, so it gets OOS as well.
        bool pre2018 = (dateFix ?? DateOnly.MinValue) < new DateOnly(2018, 1, 1);
        e.Request = new DocSubmitRequest(
            Lines: null, Mode: null,
            PartyCode: ctx.Source.CustomerCodes.GetValueOrDefault(h.LedgerId),
            Amount: h.Amount,
            ModeCode: mode,
            ChequeNo: Trunc(h.ChequeNo, 60),
            ChequeDate: h.ChequeDate is { Year: >= 2000 } cd ? Ymd(cd) : null,
            Date: D(dateFix), Notes: Trunc(h.Narration, 400),
            TaxCode: pre2018 ? "OOS" : null,
            ManualRef: Trunc(h.InvoiceNo, 60),
            Migration: new(h.VoucherNo, null), IdempotencyKey: $"selmetix-adr-{h.Id}-v1");

        if (proposed is not null && e.Issues.All(i => i.Code == "DATE_OUT_OF_RANGE")) e.Proposed = e.Request with { Date = D(proposed) };
        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    // ---- PDCR / PDCP: a post-dated CHEQUE ON HAND ---------------------------------------

    /// <summary>
    /// One post-dated cheque header, posted as a receipt or payment of the party through the
    /// post-dated cheque payment mode, settling the migrated bills recorded against it.
    /// </summary>
    public static ReplayEval PdcCheque(bool receivable, PdcHeader h, IEnumerable<BillSettlement> settled,
        IReadOnlyList<GlRow> gl, EvalContext ctx, ISet<string> seen)
    {
        // A post-dated cheque posts as a Talroria receipt or payment, using the PDCIN or PDCOUT
        // payment mode.
        var type = receivable ? "PDCR" : "PDCP";
        // Type keeps the PDC origin, while TalroriaDocType is the receipt or payment it posts as.
        var talroria = receivable ? "RV" : "PV";
        var e = new ReplayEval
        {
            Type = type, TalroriaDocType = talroria,
            SourceTable = receivable ? "tbl_PDCReceivableMaster" : "tbl_PDCPayableMaster",
            SourceId = Id(h.Id), Date = h.Date, Number = h.InvoiceNo,
            PartyName = ctx.LedgerName(h.LedgerId),
            Amount = h.Amount,
            Hash = Mapping.Hash(h.Id, h.VoucherNo, h.Date, h.Amount, h.LedgerId, h.ChequeNo),
            Source = new { Header = h, Gl = gl, Settled = settled.ToList(), Names = Names(gl, ctx, new[] { h.LedgerId }) },
        };
        var dateFix = DateRules.Check(e, h.Date, gl, h.VoucherNo, type, ctx);
        DateOnly? proposed = null;
        if (DateRules.IsBad(e) && h.Date.HasValue && DateRules.Propose(gl, h.VoucherNo, type, ctx) is var (day, why))
        {
            proposed = day;
            e.ProposedNote = $"Use {day:yyyy-MM-dd}: {why}.";
        }

        if (!(receivable ? ctx.IsCustomer(h.LedgerId) : ctx.IsSupplier(h.LedgerId)))
            e.Reject(receivable ? "PARTY_NOT_CUSTOMER" : "PARTY_NOT_SUPPLIER",
                $"'{ctx.LedgerName(h.LedgerId)}' is not a {(receivable ? "customer" : "supplier")}.");
        else if (ctx.MigratedLedgers != null && !ctx.MigratedLedgers.ContainsKey(h.LedgerId))
            e.Reject("PARTY_NOT_MIGRATED", "The party is not in Talroria yet.");
        if (h.Amount <= 0) e.Reject("ZERO_VALUE", "The cheque has no amount.");
        // Both a cheque number and a due date from the year 2000 on are required.
        if (string.IsNullOrWhiteSpace(h.ChequeNo) || h.ChequeDate is not { Year: >= 2000 })
            e.Reject("PDC_NO_CHEQUE", "A post-dated cheque needs its cheque number and due date; the old record has none.");
        if (gl.Count == 0) e.Reject("NO_POSTINGS", "The cheque has no ledger postings in Selmetix.");
        else if (Math.Abs(gl.Sum(x => x.Debit) - gl.Sum(x => x.Credit)) > 0.005m)
            e.Reject("GL_UNBALANCED", "The Selmetix ledger rows do not balance.");
        if (!seen.Add(type + ":" + h.VoucherNo)) e.Reject("DUPLICATE_VOUCHER", $"Voucher number {h.VoucherNo} appears more than once (Selmetix reuses a cheque voucher number).");

        // An allocation needs the bill created earlier under the SI: or PI: prefix and a positive
        // amount. Unlike Voucher, the bill voucher type is not checked, and unmatched bills get no
        // note.
        var allocs = new List<VoucherAllocationRequest>();
        // Only settlements of this cheque's own party are allocated.
        foreach (var b in settled.Where(x => x.LedgerId == h.LedgerId))
            if (ctx.CreatedDocs.TryGetValue((receivable ? "SI:" : "PI:") + b.BillVoucherNo, out var docId) && b.Amount > 0)
                allocs.Add(new VoucherAllocationRequest(docId, b.Amount));

        // The whole cheque amount is posted through PDCIN or PDCOUT, with no discount. Migration
        // carries the type prefix, for example PDCR45.
        e.Request = new DocSubmitRequest(
            Lines: null, Mode: null,
            PartyCode: (receivable ? ctx.Source.CustomerCodes : ctx.Source.SupplierCodes).GetValueOrDefault(h.LedgerId),
            Amount: h.Amount,
            ModeCode: receivable ? "PDCIN" : "PDCOUT",
            ChequeNo: Trunc(h.ChequeNo, 60), ChequeDate: h.ChequeDate is { Year: >= 2000 } cd ? Ymd(cd) : null,
            Bank: Trunc(h.CustomerBank, 80),
            Date: D(dateFix), Notes: Trunc(h.Narration, 400),
            Allocations: allocs,
            ManualRef: Trunc(h.InvoiceNo, 60),
            Migration: new(type + h.VoucherNo, null), IdempotencyKey: $"selmetix-{type.ToLowerInvariant()}-{h.Id}-v1");

        if (proposed != null && e.Issues.All(i => i.Code == "DATE_OUT_OF_RANGE")) e.Proposed = e.Request with { Date = D(proposed) };
        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    /// <summary>
    /// The clearance or bounce of a migrated post-dated cheque, pushed as Talroria's own clear / bounce
    /// action on that cheque. The bank is taken from the bank ledger row of Selmetix's clearance voucher.
    /// </summary>
    public static ReplayEval PdcClearanceAction(PdcClearance c, IReadOnlyList<GlRow> gl, EvalContext ctx)
    {
        // Any Type other than "PDC Receivable", in any letter case, is handled as payable.
        bool receivable = string.Equals(c.Type, "PDC Receivable", StringComparison.OrdinalIgnoreCase);
        // The key looked up in ctx.PdcIds, for example PDCR:118 for receivable cheque 118.
        string kind = (receivable ? "PDCR:" : "PDCP:") + Id(c.AgainstId);
        bool isCleared = string.Equals(c.Status, "Cleared", StringComparison.OrdinalIgnoreCase);

        // Amount is the larger side of the clearance voucher's rows, and zero when it has none.
        var e = new ReplayEval
        {
            Type = receivable ? "PDCRC" : "PDCPC", TalroriaDocType = "PDC",
            SourceTable = "tbl_PDCClearanceMaster", SourceId = Id(c.Id),
            Date = c.Date, Number = c.InvoiceNo,
            PartyName = ctx.LedgerName(c.LedgerId),
            Amount = Math.Max(gl.Sum(x => x.Debit), gl.Sum(x => x.Credit)),
            Hash = Mapping.Hash(c.Id, c.VoucherNo, c.Date, c.AgainstId, c.Status),
            Source = new { Clearance = c, Gl = gl, Names = Names(gl, ctx, new[] { c.LedgerId }) },
        };
        // The date Check returns is discarded; the body and the request use c.Date as recorded.
        DateRules.Check(e, c.Date, gl, c.VoucherNo, e.Type, ctx);
        // A status that is neither Cleared nor Bounced is rejected, and with isCleared false it is
        // built as a bounce.
        if (!isCleared && !string.Equals(c.Status, "Bounced", StringComparison.OrdinalIgnoreCase))
            e.Reject("PDC_STATUS_UNKNOWN", $"Clearance status '{c.Status}' is not Cleared or Bounced.");
        // When the key is missing, docId is Guid.Empty, which later leaves ActionPath null.
        if (!ctx.PdcIds.TryGetValue(kind, out var docId))
            e.Reject("PDC_NOT_FOUND", "The cheque this clearance refers to is not in Talroria (it was rejected, or the old record no longer exists).");

        // Selmetix's own clearance voucher names the bank in its ledger rows: debited for a received
        // cheque, credited for an issued one.
        var bank = gl.Where(g => receivable ? g.Debit > 0 && ctx.BankLedgers.Contains(g.LedgerId)
                                            : g.Credit > 0 && ctx.BankLedgers.Contains(g.LedgerId))
            .OrderByDescending(g => receivable ? g.Debit : g.Credit).Select(g => (long?)g.LedgerId).FirstOrDefault();
        // The bank is the bank-ledger row with the largest debit for a received cheque, or the
        // largest credit for an issued one. It is sent as EMB plus its id, for example EMB21, or
        // null when there is none.
        var body = new
        {
            date = Ymd(c.Date),
            bankAccountCode = bank != null ? "EMB" + Id(bank.Value) : null,
            notes = "Selmetix clearance " + c.InvoiceNo,
        };
        // Only a clearance needs a bank; a bounce with no rows or no bank row passes these checks.
        if (isCleared && gl.Count == 0)
            e.Reject("CLEARANCE_NO_POSTINGS", "Selmetix's clearance voucher has no ledger rows: in Selmetix's books the cheque " +
                                             "never reached a bank. Choose the bank it was really paid into, or leave the cheque uncleared.");
        else if (isCleared && bank is null)
            e.Reject("CLEARANCE_NO_BANK", "None of the ledger rows of the clearance voucher is a bank account, " +
                                          "so Talroria cannot tell which bank the cheque was paid into.");

        // The action is addressed to the migrated cheque's own id, for example pdc/<id>/clear.
        e.ActionPath = docId == Guid.Empty ? null : $"pdc/{docId}/{(isCleared ? "clear" : "bounce")}";
        e.ActionBody = body;
        // Request carries only the date and the summary text from JsonNote.
        e.Request = new DocSubmitRequest(Lines: null, Mode: null, PartyCode: null,
            Date: Ymd(c.Date), Notes: JsonNote(docId, isCleared, body.bankAccountCode));
        e.Disposition = e.Issues.Count == 0 ? Disposition.Clean : Disposition.Rejected;
        return e;
    }

    /// <summary>
    /// Builds plain text such as "bounce pdc &lt;id&gt; bank EMB21"; a null bank leaves nothing
    /// after "bank".
    /// </summary>
    private static string JsonNote(Guid pdc, bool cleared, string bank) =>
        $"{(cleared ? "clear" : "bounce")} pdc {pdc} bank {bank}";

    // ---- STJ / PHY / ADJ: a stock movement document -----------------------------------

    /// <summary>
    /// One stock movement header (STJ stock journal, PHY physical stock, ADJ stock posting). Stock is
    /// never replayed line by line: the document is always held back, with the reason, and the
    /// adjustment it would have been is still built so the accountant can reconcile.
    /// </summary>
    public static ReplayEval StockDocument(StockDocHeader h, IReadOnlyList<StockLine> lines, EvalContext ctx)
    {
        // Type is the stock kind, and every kind becomes Talroria's ADJ; any kind other than STJ
        // or PHY reads as tbl_StockPosting. Amount adds absolute line values, so stock going in
        // and going out both count.
        var e = new ReplayEval
        {
            Type = h.Kind, TalroriaDocType = "ADJ",
            SourceTable = h.Kind == "STJ" ? "tbl_StockJournalMaster" : h.Kind == "PHY" ? "tbl_PhysicalStockMaster" : "tbl_StockPosting",
            SourceId = Id(h.Id), Date = h.Date, Number = h.Kind + h.VoucherNo,
            PartyName = "",
            Amount = lines.Sum(l => Math.Abs(l.Amount)),
            Hash = Mapping.Hash(h.Id, h.Kind, h.VoucherNo, h.Date, lines.Count, lines.Sum(l => l.Qty)),
            Source = new { Header = h, Lines = lines },
        };
        // Lines with zero quantity and zero value are dropped; if none remain, the document is
        // Empty rather than Rejected.
        var nonEmptyLines = lines.Where(l => l.Qty != 0 || l.Amount != 0).ToList();
        if (nonEmptyLines.Count == 0) { e.Disposition = Disposition.Empty; e.SkipReason = "NO_STOCK_LINES: the stock document has no quantity or value."; return e; }

        // The placeholder item is looked up by name without regard to case, and lines on it are
        // rejected.
        var gmi = ctx.Source.Products.FirstOrDefault(p => string.Equals(p.Name, "GMI", StringComparison.OrdinalIgnoreCase))?.Id;
        if (nonEmptyLines.Any(l => l.ProductId == gmi)) e.Reject("STOCK_PLACEHOLDER_ITEM", "A line is on the GMI placeholder item (mixed units at conversion rate 1): any stock quantity posted from it would be invented.");
        // The limits are a rate or absolute quantity of 100,000 or more, or an absolute amount of
        // 100,000,000 or more.
        if (nonEmptyLines.Any(l => l.Rate >= 100000 || Math.Abs(l.Qty) >= 100000 || Math.Abs(l.Amount) >= 100000000))
            e.Reject("STOCK_VALUE_CORRUPT", "A quantity or rate is impossible (a corrupt Selmetix row), so no cost can be derived.");
        // STOCK_NEEDS_DECISION is added only when nothing else is wrong, so each stock document
        // that reaches this point ends with at least one issue and the Rejected disposition set
        // next.
        if (e.Issues.Count == 0)
            e.Reject("STOCK_NEEDS_DECISION", "Stock is not migrated line by line: start stock from a counted opening stock per real item (owner decision in the reconcile report).");

        // A map SHAPE is still produced (adjustment lines keyed to the Talroria item code), so the
        // accountant can reconcile without going back to the source.
        e.Disposition = Disposition.Rejected;
        // Each line sends its absolute quantity and moves the sign into Direction: a line of -4
        // goes as 4 OUT, and Consumption lines go OUT whatever their sign.
        e.Request = new DocSubmitRequest(
            Lines: nonEmptyLines.Select(l => new DocSubmitLine(
                ItemCode: ctx.Source.ItemCodes.GetValueOrDefault(l.ProductId, "P" + Id(l.ProductId)),
                Qty: Math.Abs(l.Qty), Rate: l.Rate,
                Direction: l.Qty < 0 || string.Equals(l.Direction, "Consumption", StringComparison.OrdinalIgnoreCase) ? "OUT" : "IN",
                ReasonCode: "OTHER",
                Description: "Selmetix " + h.Kind + " " + h.VoucherNo)).ToList(),
            Mode: null, Date: Ymd(h.Date), Notes: Trunc(h.Narration, 400),
            IdempotencyKey: $"selmetix-{h.Kind.ToLowerInvariant()}-{h.Id}-v1");
        // The built request stays on the record for reconciliation even though the disposition is
        // Rejected.
        return e;
    }
}
