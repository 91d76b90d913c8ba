using Talroria.Migrate.Sources.Selmetix;

namespace Talroria.Migrate.Tests;

/// <summary>A small Selmetix book made in the test: a customer, a supplier, sales, VAT and cash
/// ledgers, one item in one unit, joined the way the session joins the master rows.</summary>
internal static class Rows
{
    public static readonly DateTime Day = new(2020, 3, 5);

    private static LedgerRow Ledger(long id, string name, long group, string code) =>
        new(id, name, group, code, "", "", "", "", "", 0, 0m, "", "", "", false, 0m, "Dr");

    public static SourceData Source() => SourceData.From(
        [new(10, "Sales Accounts", 0, "Income"), new(20, "Duties and Taxes", 0, "Liabilities"), new(22, "Sundry Creditors", 0, "Liabilities"),
         new(26, "Sundry Debtors", 0, "Assets"), new(27, "Cash-in-Hand", 0, "Assets")],
        [Ledger(501, "Acme Trading", 26, "acme"), Ledger(701, "Parts Supplier", 22, "acme"), Ledger(301, "Sales", 10, ""),
         Ledger(816, "VAT Output", 20, ""), Ledger(601, "Cash", 27, "")],
        [new(11, "W-1", "Widget", null, 1, 2, 40m, 50m, "StockItem", null, 0m, 0m, 0m, false, true)],
        [new(1, "PCS", 0)],
        []);

    /// <summary>Invoice 100 of 2 x 50 at 5% VAT to Acme, with its balanced ledger rows.</summary>
    public static SiSource Invoice(decimal rate = 50m, string? status = null, bool withGl = true)
    {
        var header = new SiHeader(1, "100", "SI-100", Day, 501, 301, 5m, 0m, 0m, 105m, status, null, null, null, "Counter sale", "Acme Trading", 30);
        var line = new SiLine(1, 11, 2m, rate, 0m, 2, 5m, 100m, 100m, 105m, 1, 1, "Widget");
        GlRow[] gl = withGl ? [new(501, Day, 105m, 0m), new(301, Day, 0m, 100m), new(816, Day, 0m, 5m)] : [];
        return new SiSource(header, [line], gl);
    }

    /// <summary>The clean-report context (no migrated sets), books up to the end of 2021.</summary>
    public static CleanContext CleanContext(SourceData src, SiSource si) =>
        SelmetixSession.BuildContext(src, [si.Header], null, null, new DateOnly(2021, 12, 31));
}
