using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.ReportJobs;

/// <summary>
/// Purchases that wait on a later step. Goods received before the supplier's bill: a goods receipt note posts the stock against the
/// received-not-invoiced clearing account, and the GRNI report lists it as not invoiced.
/// </summary>
public sealed class PurchaseReceiptReportsTests(BooksFixture f) : IClassFixture<BooksFixture>
{
    [Fact]
    public async Task A_goods_receipt_waits_on_the_grni_list_until_billed()
    {
        // The receipt posts to the standard chart's clearing account (2600, goods received not invoiced).
        var grn = await f.PostAsync("docs/grn/submit", new
        {
            partyCode = "S001", warehouseCode = "MAIN", date = f.Today,
            lines = new[] { new { itemCode = f.ItemCode, qty = 5, rate = 6 } },
        });
        var list = await f.GetAsync("reports/grni");
        var row = list.EnumerateArray().Single();
        Assert.Equal((grn.GetProperty("docNo").GetString(), "Not invoiced"), (row.GetProperty("docNo").GetString(), row.GetProperty("status").GetString()));
        Assert.Equal((5m, 0m, 30m), (row.GetProperty("receivedQty").GetDecimal(), row.GetProperty("invoicedQty").GetDecimal(), row.GetProperty("pendingValue").GetDecimal()));
    }

    [Fact]
    public async Task An_opening_asset_once_posted_stands_on_the_register()
    {
        // The standard chart's fixed-asset, accumulated-depreciation and depreciation-expense accounts.
        await f.PostAsync("accounting/asset-categories", new { code = "VEH", name = "Vehicles", assetAccountCode = "1500", accumDepAccountCode = "1510", depExpenseAccountCode = "6300", defaultMethod = "SL", defaultLifeMonths = 60 });
        var asset = await f.PostAsync("accounting/assets", new { name = "Delivery van", categoryCode = "VEH", purchaseDate = f.Today, cost = 1200, lifeMonths = 60 });
        await f.PostAsync("accounting/assets/opening/post", new { assetIds = new[] { asset.GetProperty("asset").GetProperty("id").GetGuid() }, date = f.Today });

        var register = await f.GetAsync($"reports/fixed-asset-register?asOf={f.Today}");
        Assert.Equal((1200m, 1200m), (register.GetProperty("totalCost").GetDecimal(), register.GetProperty("totalWrittenDownValue").GetDecimal()));
    }

    [Fact]
    public async Task A_depreciation_schedule_narrowed_to_one_asset_still_agrees_with_the_ledger()
    {
        // Two machines depreciated next year, so today's register is left as it was.
        var year = int.Parse(f.Today[..4]) + 1;
        await f.PostAsync("accounting/asset-categories", new { code = "MCH", name = "Machinery", assetAccountCode = "1500", accumDepAccountCode = "1510", depExpenseAccountCode = "6300", defaultMethod = "SL", defaultLifeMonths = 60 });
        var ids = new List<Guid>();
        foreach (var name in new[] { "Lathe", "Drill" })
            ids.Add((await f.PostAsync("accounting/assets", new { name, categoryCode = "MCH", purchaseDate = $"{year}-01-01", cost = 1200, lifeMonths = 60 })).GetProperty("asset").GetProperty("id").GetGuid());
        await f.PostAsync("accounting/assets/opening/post", new { assetIds = ids, date = $"{year}-01-01" });
        await f.PostAsync("accounting/assets/depreciation-run", new { period = $"{year}-01", assetIds = ids });

        var schedule = await f.GetAsync($"reports/depreciation-schedule?from={year}-01&to={year}-01&q=Lathe");
        Assert.Equal((1, 40m, 0m), (schedule.GetProperty("rows").GetArrayLength(), schedule.GetProperty("glPostedTotal").GetDecimal(), schedule.GetProperty("postedDifference").GetDecimal()));
    }
}
