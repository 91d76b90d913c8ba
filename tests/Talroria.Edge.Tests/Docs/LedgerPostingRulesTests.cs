/*
 * Drives a running Edge over its HTTP API to check where submitted documents land in the ledger,
 * VAT, commission and report views. The fixture starts the Edge once, signs in a client, sets the
 * display timezone to UTC, writes the company's tax fields straight into the database and creates
 * a warehouse, a customer, a supplier and a service item. The test class shares that one instance,
 * so each test adds its own parties and supplier invoice numbers. Each test posts documents
 * through the fixture's helpers and reads the figure back from a report, a posting trail or an
 * error body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Talroria.Edge.Tests.Docs;

/// <summary>
/// One started Edge with what the owner enters first (tax number, a store, a customer, a supplier,
/// a service item), made over HTTP; each test posts its documents and reads the figure back where
/// the program shows it.
/// </summary>
public sealed class LedgerPostingFixture : IAsyncLifetime
{
    /// <summary>
    /// The fixture's own Edge; InitializeAsync starts it before anything reads its Services or
    /// signs in a client.
    /// </summary>
    public EdgeFixture Edge { get; } = new();
    /// <summary>
    /// Assigned only in InitializeAsync, so until then it is null despite the null! initializer,
    /// which DisposeAsync allows for.
    /// </summary>
    public HttpClient Http { get; private set; } = null!;
    /// <summary>
    /// The local date as yyyy-MM-dd, fixed when the fixture is built and used as the date of the
    /// documents the tests post.
    /// </summary>
    public string Today { get; } = DateTime.Today.ToString("yyyy-MM-dd");
    /// <summary>
    /// Year-to-date query string built from the first four characters of Today: for a Today of
    /// yyyy-MM-dd it yields from=yyyy-01-01&amp;to=yyyy-MM-dd.
    /// </summary>
    public string Year => $"from={Today[..4]}-01-01&to={Today}";
    /// <summary>
    /// Code of the service item made at start-up; the server assigns it, so it is read from the
    /// create response in InitializeAsync.
    /// </summary>
    public string Service { get; private set; } = "";

    /// <summary>
    /// Fails the test on any non-success status, with status, URI and body in the message. An empty
    /// body gives a default JsonElement. A non-empty one is cloned so the returned element stands
    /// apart from the parsed document.
    /// </summary>
    public static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// All three helpers prefix /api/v1/ and go through OkAsync, so a rejected call fails the test;
    /// tests that expect an error code call Http directly instead.
    /// </summary>
    public async Task<JsonElement> GetAsync(string url) => await OkAsync(await Http.GetAsync("/api/v1/" + url));
    public async Task<JsonElement> PostAsync(string url, object body) => await OkAsync(await Http.PostAsJsonAsync("/api/v1/" + url, body));
    public async Task<JsonElement> PutAsync(string url, object body) => await OkAsync(await Http.PutAsJsonAsync("/api/v1/" + url, body));

    public async Task InitializeAsync()
    {
        // Must come first: the signed-in client and the Services container used below both come
        // from the started Edge.
        await Edge.InitializeAsync();
        Http = await Edge.CreateSignedInClientAsync();
        // The documents are dated by the server's day (UTC here), so the company's day is read in UTC too (Settings > Display).
        await PutAsync("settings/display", new { timezone = "UTC" });
        await using (var c = await Edge.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
        {
            // The first company by id is the one whose tax fields are set, written to the table
            // directly rather than through the API.
            var company = await c.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
            // The company's tax number and emirate (Settings > Company), which a tax invoice needs.
            await c.ExecuteAsync("UPDATE company SET trn = '100234567800003', emirate_code = 'DU' WHERE id = @company", new { company });
        }
        // Shared master data: MAIN is the warehouse on every invoice, and C001 and S001 serve the
        // tests that add no party of their own.
        await PostAsync("warehouses", new { code = "MAIN", name = "Main store" });
        await PostAsync("parties", new { code = "C001", name = "Noor Trading", kind = "CUSTOMER" });
        await PostAsync("parties", new { code = "S001", name = "Gulf Power", kind = "SUPPLIER" });
        // The invoices on this item add 5% VAT in the tests' figures, so 100 becomes 105.
        var service = await PostAsync("items", new { name = "Site work", baseUom = "PCS", vatCode = "SR5", itemType = "SERVICE" });
        Service = service.GetProperty("code").GetString()!;
    }

    public async Task DisposeAsync()
    {
        // The null-conditional covers an InitializeAsync that failed before Http was assigned; the
        // client is disposed before the Edge it talks to.
        Http?.Dispose();
        await Edge.DisposeAsync();
    }
}

/// <summary>Where posted documents land: job centres, reverse charge, cheque bounces, settlements, cost true-ups and commission.</summary>
public sealed class LedgerPostingRulesTests(LedgerPostingFixture f) : IClassFixture<LedgerPostingFixture>
{
    /// <summary>What a posted document moved on one account, debit less credit.</summary>
    private async Task<decimal> NetAsync(JsonElement posted, string account) =>
        (await f.GetAsync($"reports/posting-trail?docId={posted.GetProperty("docId").GetGuid()}")).GetProperty("gl").EnumerateArray()
            .Where(g => g.GetProperty("accountCode").GetString() == account).Sum(g => g.GetProperty("debit").GetDecimal() - g.GetProperty("credit").GetDecimal());

    [Fact]
    public async Task Receipt_with_a_discount_settles_tender_plus_discount_with_its_discount_and_vat_lines()
    {
        // The fixture is shared across the class, so each test makes its own party and the
        // balances and open items of other tests cannot mix in.
        await f.PostAsync("parties", new { code = "C010", name = "Prompt payer", kind = "CUSTOMER" });
        // A 200 service line at 5% makes an invoice of 210, the amount the receipt has to settle.
        await f.PostAsync("docs/si/submit", new { partyCode = "C010", warehouseCode = "MAIN", date = f.Today, lines = new[] { new { itemCode = f.Service, qty = 1, rate = 200 } } });
        // 210 settles as 199.50 cash and 10.50 off after tax: 10 discount allowed and 0.50 of output VAT.
        var rv = await f.PostAsync("docs/rv/submit", new
        {
            partyCode = "C010", amount = 199.5, discount = 10.5, discountTaxMode = "after", discountVatRate = 5, mode = "CASH", date = f.Today,
        });
        // 1200 is credited the full 210, cash plus discount. The 10 is debited to 6200 and the
        // 0.50 to 2200. NetAsync sums to 0 for an account missing from the trail, so a missing leg
        // fails the assertion instead of throwing.
        Assert.Equal((-210m, 10m, 0.5m), (await NetAsync(rv, "1200"), await NetAsync(rv, "6200"), await NetAsync(rv, "2200")));
        // Single requires exactly one VAT row for the receipt, and its vat must be −0.50, lowering
        // output VAT.
        var vat = (await f.GetAsync($"reports/posting-trail?docId={rv.GetProperty("docId").GetGuid()}")).GetProperty("vat").EnumerateArray().Single();
        Assert.Equal(-0.5m, vat.GetProperty("vat").GetDecimal());
    }

    [Fact]
    public async Task Foreign_currency_receipt_posts_its_exchange_difference()
    {
        // USD is created only in this test within the class.
        await f.PostAsync("currencies", new { code = "USD", name = "US Dollar", symbol = "$", decimals = 2 });
        await f.PostAsync("parties", new { code = "C011", name = "Dollar customer", kind = "CUSTOMER" });
        // 100 USD plus 5% is 105 USD, booked at rate 4 as 420.
        await f.PostAsync("docs/si/submit", new
        {
            partyCode = "C011", warehouseCode = "MAIN", date = f.Today, currency = "USD", fxRate = 4, lines = new[] { new { itemCode = f.Service, qty = 1, rate = 100 } },
        });
        // 105 USD booked at 4 (420) and received at 3.8 (399): a loss of 21.
        var rv = await f.PostAsync("docs/rv/submit", new { partyCode = "C011", amount = 105, currency = "USD", fxRate = 3.8, mode = "CASH", date = f.Today });
        // 1200 is credited the 420 the invoice was booked at, not the 399 received, and the 21 gap
        // is debited to 4910.
        Assert.Equal((-420m, 21m), (await NetAsync(rv, "1200"), await NetAsync(rv, "4910")));
    }

    [Fact]
    public async Task Purchase_invoice_takes_its_supplier_advance()
    {
        await f.PostAsync("parties", new { code = "S010", name = "Advance supplier", kind = "SUPPLIER" });
        // A 105 cash advance to the same supplier; its docId is what the invoice applies against.
        var adp = await f.PostAsync("docs/adp/submit", new { partyCode = "S010", amount = 105, mode = "CASH", date = f.Today });
        // 4 × 50 = 200 plus 10 VAT makes 210. The application names 100, and the posting moves its
        // 5 of VAT separately.
        var pi = await f.PostAsync("docs/pi/submit", new
        {
            partyCode = "S010", warehouseCode = "MAIN", date = f.Today, supplierInvoiceNo = "ADV-1", lines = new[] { new { itemCode = f.Service, qty = 4, rate = 50 } },
            advanceApplications = new[] { new { docId = adp.GetProperty("docId").GetGuid(), amount = 100 } },
        });
        // 210 less the advance of 100 and its VAT of 5 taken back.
        Assert.Equal((-100m, 5m, -105m), (await NetAsync(pi, "1450"), await NetAsync(pi, "1400"), await NetAsync(pi, "2100")));
    }

    [Fact]
    public async Task Customer_open_items_with_a_blank_kind_list_the_unpaid_invoice()
    {
        await f.PostAsync("parties", new { code = "C013", name = "Open account customer", kind = "CUSTOMER" });
        var si = await f.PostAsync("docs/si/submit", new { partyCode = "C013", warehouseCode = "MAIN", date = f.Today, lines = new[] { new { itemCode = f.Service, qty = 1, rate = 100 } } });
        // A blank kind falls back to the party's own kind, so the invoice is read on the receivable side.
        var item = (await f.GetAsync("parties/C013/open-items?kind=%20")).EnumerateArray().Single();
        // %20 sends a single space as the kind. The only open item must be this invoice, with its
        // full 105 outstanding: 100 plus 5% VAT.
        Assert.Equal((si.GetProperty("docId").GetGuid(), 105m), (item.GetProperty("docId").GetGuid(), item.GetProperty("outstanding").GetDecimal()));
    }

    [Fact]
    public async Task Receipt_naming_one_invoice_twice_may_not_take_more_than_it_owes()
    {
        await f.PostAsync("parties", new { code = "C014", name = "Split payer", kind = "CUSTOMER" });
        var si = (await f.PostAsync("docs/si/submit", new { partyCode = "C014", warehouseCode = "MAIN", date = f.Today, lines = new[] { new { itemCode = f.Service, qty = 1, rate = 100 } } }))
            .GetProperty("docId").GetGuid();
        // The invoice owes 105; two picks of 60 on it would take 120.
        var rv = await f.Http.PostAsJsonAsync("/api/v1/docs/rv/submit", new
        {
            partyCode = "C014", amount = 120, mode = "CASH", date = f.Today,
            allocations = new[] { new { docId = si, amount = 60 }, new { docId = si, amount = 60 } },
        });
        // The raw client keeps a rejection from failing inside OkAsync. The test only needs
        // ALLOC_OVER in the response body, whatever the status.
        Assert.Contains("ALLOC_OVER", await rv.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Foreign_currency_journal_balanced_in_its_currency_posts_balanced_in_base()
    {
        // GBP is added here for this journal alone.
        await f.PostAsync("currencies", new { code = "GBP", name = "Pound Sterling", symbol = "£", decimals = 2 });
        // 100.50 + 100.50 against 201 GBP at 3.6725: each half alone rounds to 369.09, the whole to 738.17.
        var jv = await f.PostAsync("docs/jv/submit", new
        {
            date = f.Today, currency = "GBP", fxRate = 3.6725,
            lines = new object[] { new { accountCode = "6000", debit = 100.50 }, new { accountCode = "6900", debit = 100.50 }, new { accountCode = "1100", credit = 201 } },
        });
        // Converting each 100.50 line alone would give 369.09 + 369.09 = 738.18, a cent over the
        // credit. The two debits must sum to 738.17 to match the 738.17 credit on 1100.
        Assert.Equal((738.17m, -738.17m), (await NetAsync(jv, "6000") + await NetAsync(jv, "6900"), await NetAsync(jv, "1100")));
    }

    [Fact]
    public async Task Supplier_invoice_number_is_booked_once()
    {
        // A local function, so each post sends a fresh but identical body: supplier S001 and
        // supplierInvoiceNo INV-7 both times.
        object Bill() => new { partyCode = "S001", warehouseCode = "MAIN", date = f.Today, supplierInvoiceNo = "INV-7", lines = new[] { new { itemCode = f.Service, qty = 1, rate = 10 } } };
        await f.PostAsync("docs/pi/submit", Bill());
        // The repeat goes through the raw client because a rejection is expected, and the body
        // must name DUPLICATE_SUPPLIER_INVOICE.
        var again = await f.Http.PostAsJsonAsync("/api/v1/docs/pi/submit", Bill());
        Assert.Contains("DUPLICATE_SUPPLIER_INVOICE", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Return_of_a_provisional_sale_closes_its_open_slice_and_a_purchase_return_may_not_run_ahead()
    {
        // Moving average with negative stock forbidden but provisional cost on, from the last
        // purchase rate. The setting stays on the shared Edge after this test.
        await f.PutAsync("settings/costing", new
        {
            defaultCostMethod = "MAVG", cogsTiming = "INVOICE", allowNegativeStock = false,
            provisionalCost = new { enabled = true, source = "LAST_PURCHASE", settle = "REVIEW", basis = "MATCHED" },
        });
        var item = (await f.PostAsync("items", new { name = "Gadget", baseUom = "PCS", vatCode = "SR5" })).GetProperty("code").GetString()!;
        // One unit bought at 20 and three sold leaves two units sold beyond stock.
        await f.PostAsync("docs/pi/submit", new { partyCode = "S001", warehouseCode = "MAIN", date = f.Today, supplierInvoiceNo = "G-1", lines = new[] { new { itemCode = item, qty = 1, rate = 20 } } });
        var si = (await f.PostAsync("docs/si/submit", new { partyCode = "C001", warehouseCode = "MAIN", date = f.Today, lines = new[] { new { itemCode = item, qty = 3, rate = 50 } } }))
            .GetProperty("docId").GetGuid();
        // The invoice's first line id, which the return sends as refLineId to tie itself to that
        // line.
        var line = (await f.GetAsync($"docs/{si}")).GetProperty("lines")[0].GetProperty("id").GetGuid();
        await f.PostAsync("docs/sr/submit", new
        {
            partyCode = "C001", warehouseCode = "MAIN", date = f.Today, refDocId = si, lines = new[] { new { itemCode = item, qty = 2, rate = 50, refLineId = line } },
        });
        // Returning 2 of the 3 takes back the units sold beyond stock, so the item must no longer
        // appear in sales-waiting.
        Assert.DoesNotContain((await f.GetAsync("reports/sales-waiting")).EnumerateArray(), r => r.GetProperty("itemCode").GetString() == item);
        // Nothing is left on hand, so a return to the supplier may not run ahead of stock.
        var pr = await f.Http.PostAsJsonAsync("/api/v1/docs/pr/submit", new { partyCode = "S001", warehouseCode = "MAIN", date = f.Today, lines = new[] { new { itemCode = item, qty = 1, rate = 20 } } });
        // 1 bought, 3 sold and 2 returned leaves 0 on hand, so returning 1 unit to the supplier is
        // refused with NEGSTK_NOT_COVERED.
        Assert.Contains("NEGSTK_NOT_COVERED", await pr.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Negative_commission_statement_carries_into_the_next()
    {
        await f.PostAsync("employees", new { code = "E1", name = "Ehsan Salesman" });
        await f.PostAsync("parties", new { code = "C012", name = "Monthly customer", kind = "CUSTOMER" });
        await f.PostAsync("commission/standard-accounts", new { });
        // BASIC pays E1 10% at invoice time, with approval required and maker-checker off.
        await f.PutAsync("commission/settings", new
        {
            enabled = true, timing = "INVOICE", approval = new { required = true, makerChecker = false },
            schemes = new[] { new { id = "BASIC", assignees = new { employeeCodes = new[] { "E1" } }, rules = new[] { new { pay = new { type = "PCT", pct = 10 } } } } },
        });
        // First day of the current month: on day 17, AddDays(1 − 17) steps back 16 days to day 1.
        var first = DateTime.Today.AddDays(1 - DateTime.Today.Day);
        // Posts one invoice dated on the given day for salesperson E1, runs the calculation for
        // that yyyy-MM period and loads the first statement it returns.
        async Task<JsonElement> StatementAsync(DateTime month, int rate)
        {
            await f.PostAsync("docs/si/submit", new
            {
                partyCode = "C012", warehouseCode = "MAIN", date = month.ToString("yyyy-MM-dd"), salespersonCode = "E1", confirmWarnings = true, lines = new[] { new { itemCode = f.Service, qty = 1, rate } },
            });
            var made = await f.PostAsync("commission/calculate", new { period = month.ToString("yyyy-MM") });
            return await f.GetAsync($"commission/statements/{made.GetProperty("statements")[0].GetProperty("id").GetGuid()}");
        }
        // Last month: 100 sold at 10% accrues 10.
        var before = await StatementAsync(first.AddMonths(-1), 100);
        // The −50 adjustment leaves that statement at 10 − 50 = −40 before it is approved.
        await f.PostAsync($"commission/statements/{before.GetProperty("id").GetGuid()}/adjustments", new { amount = -50, reason = "Returned bonus" });
        await f.PostAsync($"commission/statements/{before.GetProperty("id").GetGuid()}/approve", new { });
        var next = await StatementAsync(first, 200);
        // This month accrues 10% of 200 = 20, takes −40 carried in and nets 20 − 40 = −20. The
        // statement number is CM-, the month and the employee code.
        Assert.Equal(($"CM-{first:yyyy-MM}-E1", 20m, -40m, -20m),
            (next.GetProperty("statementNo").GetString(), next.GetProperty("accrual").GetDecimal(), next.GetProperty("carriedIn").GetDecimal(), next.GetProperty("net").GetDecimal()));
    }

    [Fact]
    public async Task Team_override_pays_the_manager_on_the_team_members_sales_only()
    {
        // M1 is both team member and manager, T1 a member, and O1 outside the team; all three are
        // assignees of TEAM.
        foreach (var code in new[] { "M1", "T1", "O1" }) await f.PostAsync("employees", new { code, name = "Salesman " + code });
        await f.PostAsync("parties", new { code = "C015", name = "Team customer", kind = "CUSTOMER" });
        // One team NORTH and one scheme, whose override pays M1 10% of the team's net sales.
        await f.PutAsync("commission/settings", new
        {
            enabled = true, timing = "INVOICE", teams = new[] { new { id = "NORTH", memberCodes = new[] { "M1", "T1" } } },
            schemes = new[]
            {
                new
                {
                    id = "TEAM", assignees = new { employeeCodes = new[] { "M1", "T1", "O1" } }, rules = new[] { new { pay = new { type = "PCT", pct = 10 } } },
                    @override = new { teamId = "NORTH", managerCode = "M1", managerPct = 10, @base = "TEAM_NET_SALES" },
                },
            },
        });
        // The manager sells 50, the team member 100, and a salesman outside the team 1,000.
        foreach (var (code, rate) in new[] { ("M1", 50), ("T1", 100), ("O1", 1000) })
            await f.PostAsync("docs/si/submit", new
            {
                partyCode = "C015", warehouseCode = "MAIN", date = f.Today, salespersonCode = code, confirmWarnings = true, lines = new[] { new { itemCode = f.Service, qty = 1, rate } },
            });
        // The period is the yyyy-MM prefix of Today.
        var made = await f.PostAsync("commission/calculate", new { period = f.Today[..7] });
        var lines = new List<JsonElement>();
        // Lines are collected from every statement, so the test does not rely on which statement
        // holds the override; Single then requires exactly one OVERRIDE line.
        foreach (var statement in made.GetProperty("statements").EnumerateArray())
            lines.AddRange((await f.GetAsync($"commission/statements/{statement.GetProperty("id").GetGuid()}")).GetProperty("lines").EnumerateArray());
        // The manager's own sales stay out of the base, as the override leaves them out unless told otherwise.
        var line = lines.Single(l => l.GetProperty("kind").GetString() == "OVERRIDE");
        // A base of 100 is T1's sale alone: M1's 50 is left out and O1's 1,000 is outside NORTH,
        // and 10% of 100 is 10.
        Assert.Equal((100m, 10m), (line.GetProperty("base").GetDecimal(), line.GetProperty("amount").GetDecimal()));
    }
    [Fact]
    public async Task Invoice_job_centres_reach_the_ledger_from_the_header_and_from_a_line()
    {
        // Two job centres: the invoice header names SITE1 and its second line names SITE2.
        await f.PostAsync("settings/job-centers", new { code = "SITE1", name = "Site one" });
        await f.PostAsync("settings/job-centers", new { code = "SITE2", name = "Site two" });
        // The first line names no centre and takes the header's SITE1, while the second line's own
        // SITE2 wins over the header.
        await f.PostAsync("docs/si/submit", new
        {
            partyCode = "C001", warehouseCode = "MAIN", date = f.Today, jobCenterCode = "SITE1",
            lines = new object[]
            {
                new { itemCode = f.Service, qty = 1, rate = 100 },
                new { itemCode = f.Service, qty = 1, rate = 300, jobCenterCode = "SITE2" },
            },
        });
        // Centre profit by job for the year to date. The asserted income is the net line amounts,
        // 100 and 300, without their VAT.
        var report = await f.GetAsync($"reports/centre-profit?by=job&{f.Year}");
        // Single throws unless the report has exactly one row for the given centre code.
        decimal Income(string code) => report.GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("centreCode").GetString() == code).GetProperty("income").GetDecimal();
        Assert.Equal((100m, 300m), (Income("SITE1"), Income("SITE2")));
    }

    [Fact]
    public async Task Reverse_charge_purchase_claims_its_input_vat_and_counts_as_a_purchase()
    {
        // ELEC on tax code RCM-ELEC, open-ended with a blank effectiveTo.
        await f.PostAsync("settings/rcm-categories", new
        {
            code = "ELEC", name = "Electronics", nameAr = "", legalRef = "Art 48", effectiveFrom = "2020-01-01", effectiveTo = "", taxCode = "RCM-ELEC",
        });
        // A second category on the same tax code: each register entry is still listed and summed once.
        await f.PostAsync("settings/rcm-categories", new
        {
            code = "PHONES", name = "Mobile phones", nameAr = "", legalRef = "Art 48", effectiveFrom = "2020-01-01", effectiveTo = "", taxCode = "RCM-ELEC",
        });
        // Both lines name ELEC under RCM-ELEC: 1000 + 500 = 1500 taxable.
        await f.PostAsync("docs/pi/submit", new
        {
            partyCode = "S001", warehouseCode = "MAIN", date = f.Today, supplierInvoiceNo = "GP-1",
            lines = new[]
            {
                new { itemCode = f.Service, qty = 1, rate = 1000, taxCode = "RCM-ELEC", rcmCategoryCode = "ELEC" },
                new { itemCode = f.Service, qty = 1, rate = 500, taxCode = "RCM-ELEC", rcmCategoryCode = "ELEC" },
            },
        });
        var worksheet = await f.GetAsync($"vat/worksheet?{f.Year}");
        // Box 10 on the input side must hold the 1500 and 75 of VAT, 5% of it.
        var box10 = worksheet.GetProperty("inputs").EnumerateArray().Single(b => b.GetProperty("box").GetInt32() == 10);
        Assert.Equal((1500m, 75m), (box10.GetProperty("taxable").GetDecimal(), box10.GetProperty("vat").GetDecimal()));
        // Neither line is a sale, so salesValue is 0. The 75 appears both as self-accounted output
        // VAT and as recovered input VAT.
        var register = (await f.GetAsync($"reports/rcm-register?{f.Year}")).GetProperty("summary");
        Assert.Equal((0m, 1500m, 75m, 75m), (register.GetProperty("salesValue").GetDecimal(), register.GetProperty("purchaseValue").GetDecimal(),
            register.GetProperty("selfAccountedOutputVat").GetDecimal(), register.GetProperty("recoveredInputVat").GetDecimal()));
    }

    [Fact]
    public async Task Undoing_a_bounced_cheque_gives_the_customer_back_the_receipt()
    {
        await f.PostAsync("parties", new { code = "C002", name = "Cheque payer", kind = "CUSTOMER" });
        // A CHEQUE payment mode on account 1210, which the receipt names through modeCode.
        await f.PostAsync("payment-modes", new { code = "PDCIN", name = "Cheques received", kind = "CHEQUE", accountCode = "1210" });
        // 250 at 5% makes an invoice of 262.50.
        await f.PostAsync("docs/si/submit", new
        {
            partyCode = "C002", warehouseCode = "MAIN", date = f.Today,
            lines = new[] { new { itemCode = f.Service, qty = 1, rate = 250 } },
        });
        // 800 by cheque, more than the invoice, so the customer ends in credit.
        var receipt = await f.PostAsync("docs/rv/submit", new
        {
            partyCode = "C002", amount = 800, mode = "CHEQUE", modeCode = "PDCIN", chequeNo = "100200", chequeDate = f.Today, bank = "ENBD", date = f.Today,
        });
        // Finds the cheque this receipt created in the PDC list by its sourceDocId.
        var cheque = (await f.GetAsync("pdc")).GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("sourceDocId").GetGuid() == receipt.GetProperty("docId").GetGuid()).GetProperty("id").GetGuid();
        // Bounce, then undo. The statement read after both must count the receipt again.
        await f.PostAsync($"pdc/{cheque}/bounce", new { });
        await f.PostAsync($"pdc/{cheque}/undo", new { reason = "The bank bounced it in error" });
        // Invoice 262.50 against the receipt of 800: the customer is 537.50 in credit again.
        var statement = await f.GetAsync($"reports/party-statement?party=C002&{f.Year}");
        Assert.Equal(-537.50m, statement.GetProperty("closing").GetDecimal());
    }

    [Fact]
    public async Task Cost_true_up_shows_the_admin_the_provisional_cost_and_settles_against_the_later_purchase()
    {
        // The same costing settings as the provisional-sale test, put again so this test holds
        // whatever ran before it.
        await f.PutAsync("settings/costing", new
        {
            defaultCostMethod = "MAVG", cogsTiming = "INVOICE", allowNegativeStock = false,
            provisionalCost = new { enabled = true, source = "LAST_PURCHASE", settle = "REVIEW", basis = "MATCHED" },
        });
        var item = (await f.PostAsync("items", new { name = "Widget", baseUom = "PCS", vatCode = "SR5" })).GetProperty("code").GetString()!;
        // Buys qty units of the item from S001 at rate, under the given supplier invoice number.
        async Task BuyAsync(string invoiceNo, int qty, int rate) => await f.PostAsync("docs/pi/submit", new
        {
            partyCode = "S001", warehouseCode = "MAIN", date = f.Today, supplierInvoiceNo = invoiceNo,
            lines = new[] { new { itemCode = item, qty, rate } },
        });
        await BuyAsync("W-1", 2, 30);
        // Selling 5 with 2 on hand leaves 3 units sold beyond stock, at the last purchase rate of
        // 30.
        await f.PostAsync("docs/si/submit", new
        {
            partyCode = "C001", warehouseCode = "MAIN", date = f.Today,
            lines = new[] { new { itemCode = item, qty = 5, rate = 50 } },
        });
        await BuyAsync("W-2", 3, 40);
        var waiting = (await f.GetAsync("reports/sales-waiting")).EnumerateArray().Single(r => r.GetProperty("itemCode").GetString() == item);
        // 3 open units at a provisional 30 give an open cost of 90.
        Assert.Equal((3m, 30m, 90m), (waiting.GetProperty("openQty").GetDecimal(), waiting.GetProperty("provRate").GetDecimal(), waiting.GetProperty("openCost").GetDecimal()));
        // The 3 provisional units settle against the 3 bought at 40 after the sale: 3 × (40 − 30).
        var settled = await f.PostAsync("inventory/cost-trueup/settle", new { });
        // One chunk with a total delta of 30, and the proposal's actual rate is the 40 paid on
        // W-2.
        Assert.Equal((1, 30m), (settled.GetProperty("chunks").GetInt32(), settled.GetProperty("totalDelta").GetDecimal()));
        Assert.Equal(40m, settled.GetProperty("proposals")[0].GetProperty("actualRate").GetDecimal());
    }

    [Fact]
    public async Task Day_end_checks_commission_payable_and_books_integrity_ties_party_balances()
    {
        // Commission is turned on. Then today's day-end status must list a commission-payable
        // check with severity OK.
        await f.PutAsync("commission/settings", new { enabled = true });
        var status = await f.GetAsync($"day-end/status?date={f.Today}");
        var payable = status.GetProperty("checks").EnumerateArray().Single(c => c.GetProperty("key").GetString() == "commission-payable");
        Assert.Equal("OK", payable.GetProperty("severity").GetString());

        // A journal straight to a customer's receivable is a balance no bill explains.
        await f.PostAsync("parties", new { code = "C003", name = "Opening customer", kind = "CUSTOMER" });
        // Debits 1200 for C003 by 150 against 4000, with no invoice behind it.
        await f.PostAsync("docs/jv/submit", new
        {
            date = f.Today,
            lines = new object[] { new { accountCode = "1200", partyCode = "C003", debit = 150 }, new { accountCode = "4000", credit = 150 } },
        });
        var check = await f.GetAsync("reports/books-integrity/partyVsOpenItems");
        var row = check.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("partyCode").GetString() == "C003");
        // The check as a whole reports FAIL, and C003's row shows the full 150 as not tied to any
        // bill.
        Assert.Equal(("FAIL", 150m), (check.GetProperty("status").GetString(), row.GetProperty("notTiedToBill").GetDecimal()));
    }
}
