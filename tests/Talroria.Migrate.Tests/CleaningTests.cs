/*
 * Calls SalesInvoiceCleaner.Clean directly on rows built by the Rows helpers, one test per
 * Disposition, and checks the request, issues, proposal and notes it returns.
 */
using Talroria.Migrate.Sources.Selmetix;
using Xunit;

namespace Talroria.Migrate.Tests;

public class SalesInvoiceCleanerTests
{
    [Fact]
    public void CleanInvoiceIsReadyWithItsTalroriaRequest()
    {
        var si = Rows.Invoice();
        var r = SalesInvoiceCleaner.Clean(si, Rows.CleanContext(Rows.Source(), si), new HashSet<string>());

        Assert.Equal(Disposition.Clean, r.Disposition);
        Assert.Empty(r.Issues);
        var req = r.Request!;
        Assert.Equal(("ACME", "2020-03-05", "CREDIT"), (req.PartyCode, req.Date, req.Mode));
        Assert.Equal(("W-1", "PCS", "SR5", 2m, 50m), (req.Lines![0].ItemCode, req.Lines[0].UomCode, req.Lines[0].TaxCode, req.Lines[0].Qty, req.Lines[0].Rate));
        Assert.Equal("100", req.Migration!.DocNo);
        Assert.Equal("EL301", req.Migration.AccountOverrides!["Sales"]);
        Assert.Equal("selmetix-si-1-v1", req.IdempotencyKey);
    }

    [Fact]
    public void LineNotQuantityTimesRateIsReviewedWithTheRateRestated()
    {
        var si = Rows.Invoice(rate: 45m);
        var r = SalesInvoiceCleaner.Clean(si, Rows.CleanContext(Rows.Source(), si), new HashSet<string>());

        // Rate 45 stays in the request as read, while the proposal restates the rate as gross /
        // quantity; with quantity 2, the proposed 50 means the line's gross is 100.
        Assert.Equal(Disposition.NeedsReview, r.Disposition);
        Assert.Equal("LINE_AMOUNT_MISMATCH", Assert.Single(r.Issues).Code);
        Assert.Equal(45m, r.Request!.Lines![0].Rate);
        Assert.Equal(50m, r.Proposed!.Lines![0].Rate);
        Assert.StartsWith("Line(s) 1: set the rate to gross / quantity", r.ProposedNote);
    }

    [Fact]
    public void CancelledInvoiceWithoutPostingsIsSkipped()
    {
        var si = Rows.Invoice(status: "Cancel", withGl: false);
        var r = SalesInvoiceCleaner.Clean(si, Rows.CleanContext(Rows.Source(), si), new HashSet<string>());

        // With no ledger postings (withGl: false) a cancelled invoice is only skipped and raises
        // no issues of its own.
        Assert.Equal(Disposition.Cancelled, r.Disposition);
        Assert.StartsWith("CANCELLED_IN_SOURCE", r.SkipReason);
        Assert.Empty(r.Issues);
    }
}
