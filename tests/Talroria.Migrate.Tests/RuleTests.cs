/*
 * Tests of the Selmetix rules: the voucher evaluator, date checks and proposals, and hashing and
 * code mapping. Each test builds its inputs in place from the Rows book and asserts on the result,
 * with no database or Edge involved. The receipt tests share one context, in which invoice 100 is
 * already recorded as created.
 */
using Talroria.Contracts;
using Talroria.Migrate.Sources.Selmetix;
using Xunit;

namespace Talroria.Migrate.Tests;

public class EvaluatorTests
{
    private static readonly Guid Invoice = Guid.NewGuid();

    private static ReplayEval Receipt(decimal commission)
    {
        var ctx = new EvalContext { Source = Rows.Source(), MaxDate = new DateOnly(2021, 12, 31) };
        // The settlement below names bill "100", which resolves through this key to the Invoice id
        // asserted in the allocation.
        ctx.CreatedDocs["SI:100"] = Invoice;
        // The commission argument is the only input that differs between the two receipt tests.
        var header = new VoucherHeader(7, "55", "RV-55", Rows.Day, 601, 105m, 0m, 105m, commission, "Paid in cash", null);
        return Evaluators.Voucher("RV", header, [new VoucherDetail(7, 501, 105m, null, null, null, 0m)],
            [new GlRow(601, Rows.Day, 105m, 0m), new GlRow(501, Rows.Day, 0m, 105m)],
            [new BillSettlement(501, 19, "100", 105m)], ctx, new HashSet<string>());
    }

    [Fact]
    public void ReceiptFromOneCustomerIsCleanAndSettlesTheCreatedInvoice()
    {
        var e = Receipt(0m);

        Assert.Equal(Disposition.Clean, e.Disposition);
        Assert.Equal("RV", e.TalroriaDocType);
        // ACME comes from customer ledger 501's code "acme" upper-cased; EM601 is built from cash
        // ledger 601.
        Assert.Equal(("ACME", "EM601", 105m), (e.Request!.PartyCode, e.Request.ModeCode, e.Request.Amount));
        Assert.Equal(new VoucherAllocationRequest(Invoice, 105m), Assert.Single(e.Request.Allocations!));
    }

    [Fact]
    public void CardCommissionSendsTheReceiptToReview()
    {
        var e = Receipt(2m);

        Assert.Equal(Disposition.Rejected, e.Disposition);
        Assert.Equal("COMMISSION_UNSUPPORTED", Assert.Single(e.Issues).Code);
    }
}

public class DateRulesTests
{
    private static EvalContext Books()
    {
        var ctx = new EvalContext { MaxDate = new DateOnly(2021, 12, 31) };
        // Known-good dates keyed by voucher number: 10 on 3 March and 14 on 5 March 2020.
        ctx.SaneDates["PI"] = new SortedList<long, DateOnly> { [10] = new(2020, 3, 3), [14] = new(2020, 3, 5) };
        return ctx;
    }

    [Fact]
    public void DateOutsideTheBooksIsRejectedButKept()
    {
        var e = new ReplayEval();
        // The out-of-range date is still returned, so the voucher keeps it while being flagged.
        Assert.Equal(new DateOnly(2030, 1, 1), DateRules.Check(e, new DateTime(2030, 1, 1), [], "15", "PI", Books()));
        Assert.True(DateRules.IsBad(e));
        Assert.Equal("DATE_OUT_OF_RANGE", Assert.Single(e.Issues).Code);

        var missing = new ReplayEval();
        Assert.Null(DateRules.Check(missing, null, [], "15", "PI", Books()));
        Assert.Equal("DATE_MISSING", Assert.Single(missing.Issues).Code);
    }

    [Fact]
    public void ProposalComesFromTheLedgerRowsThenTheNumberingThenTheBooksStart()
    {
        var ctx = Books();
        GlRow[] gl = [new(1, new DateTime(2030, 1, 1), 1m, 0m), new(2, new DateTime(2020, 4, 1), 0m, 1m)];

        // The 2030 row lies past MaxDate, so the in-range 1 April row is proposed.
        Assert.Equal(new DateOnly(2020, 4, 1), DateRules.Propose(gl, "15", "PI", ctx)!.Value.Date);
        // With no ledger rows, number 15 takes the date of 14, the nearest lower number.
        Assert.Equal((new DateOnly(2020, 3, 5), "the date of the previous voucher number"), DateRules.Propose([], "15", "PI", ctx));
        // No number below 10 is known, so nothing is proposed.
        Assert.Null(DateRules.Propose([], "10", "PI", ctx));
        // An opening entry falls back to the start of the books.
        Assert.Equal(ctx.MinDate, DateRules.Propose([], "10", "OB", ctx, opening: true)!.Value.Date);
    }
}

public class MappingTests
{
    [Fact]
    public void HashIsStableAndCultureFree()
    {
        var h = Mapping.Hash(1L, "100", new DateTime(2020, 3, 5), 105.50m);
        Assert.Matches("^[0-9a-f]{32}$", h);
        Assert.Equal(h, Mapping.Hash(1L, "100", new DateTime(2020, 3, 5), 105.50m));
        Assert.NotEqual(h, Mapping.Hash(1L, "100", new DateTime(2020, 3, 5), 105.51m));
        // Null and empty text hash alike.
        Assert.Equal(Mapping.Hash("a", null), Mapping.Hash("a", ""));
    }

    [Fact]
    public void CodesAreNormalisedAndNeverShared()
    {
        var src = Rows.Source();
        Assert.Equal("ACME", src.CustomerCodes[501]);
        Assert.Equal("S701", src.SupplierCodes[701]);   // the supplier's code is taken by the customer
        Assert.Equal("C9", Mapping.PartyCode(new LedgerInfo(9, "X", 26, "a", ""), customer: true));
        Assert.Equal("AB-C-D", Mapping.Normalize(" ab_c d "));

        var taken = new HashSet<string>();
        // The numeric code "123" is passed over and the name is used instead.
        Assert.Equal("WIDGET", Mapping.ItemCode(1, "123", "Widget", taken));
        // "widget" normalises to the taken WIDGET, so the code becomes P plus the id.
        Assert.Equal("P2", Mapping.ItemCode(2, "widget", "Widget", taken));
        Assert.Equal(("EL301", "EG10"), (Mapping.LedgerAccountCode(301), Mapping.GroupAccountCode(10)));
    }
}
