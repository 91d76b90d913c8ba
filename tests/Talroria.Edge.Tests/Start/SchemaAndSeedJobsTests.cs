/*
 * Drives the Edge's HTTP routes on a fresh database, one fixture per class, and checks the answers
 * against the values the requests sent: company profile, tax codes, exception rules, till shifts,
 * card settlement and accrual, sharing, garage import, reminders and owner documents, enquiries,
 * amortization and corporate tax. The HTTP helpers come from GarageJobSetup through the static
 * using. ScalarAsync reads rows straight from the database to confirm what a route stored. All
 * tests in a class share that class's database, so the setup helpers are written to run more than
 * once. A second class sets the company time zone apart from the database server's day and checks
 * that an undated receipt falls on the company's day.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobSetup;

namespace Talroria.Edge.Tests.Start;

/// <summary>
/// Jobs that stand on the fresh install's schema and first-run seed: each runs through the Edge's routes on a new
/// database, and the answer and the stored or shown value follow from what was sent.
/// </summary>
public sealed class SchemaAndSeedJobsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// The test machine's local day in ISO form, used as asOf, statementDate and the accrual month;
    /// it is not the company-zone day that CompanyDayJobsTests deals with.
    /// </summary>
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Opens a pooled connection from the app's own NpgsqlDataSource and returns the first column
    /// of the first row through Dapper; with no row it gives default(T) (null for string,
    /// Guid.Empty for Guid), which the caller's assertion then rejects; the ! only silences the
    /// nullable warning.
    /// </summary>
    private async Task<T> ScalarAsync<T>(string sql, object? args = null)
    {
        await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        return (await c.ExecuteScalarAsync<T>(sql, args))!;
    }

    /// <summary>The till's cash and card modes, once per fixture.</summary>
    private static async Task PaymentModesAsync(HttpClient http)
    {
        // The class shares one database, so this runs on every receipt; the raw-JSON check for
        // "CARD" skips the two posts once they have been made.
        var modes = (await OkAsync(await http.GetAsync("/api/v1/payment-modes"))).GetRawText();
        if (!modes.Contains("\"CARD\""))
            foreach (var (kind, account) in new[] { ("CASH", "1000"), ("CARD", "1110") })
                await OkAsync(await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = kind, name = kind, kind, accountCode = account }));
    }

    /// <summary>A posted receipt from a new customer, paid by the mode given; its document id.</summary>
    private static async Task<Guid> ReceiptAsync(HttpClient http, string name, decimal amount, string mode)
    {
        await PaymentModesAsync(http);
        // Each receipt gets its own new customer, and the ref is built from the name, so two
        // receipts in one test differ in both.
        var customer = await CustomerAsync(http, name);
        var rv = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/RV/submit", new { partyId = customer, amount, modeCode = mode, @ref = "AUTH-" + name }));
        return rv.GetProperty("docId").GetGuid();
    }

    [Fact]
    public async Task Company_profile_of_the_fresh_install_goes_back_with_the_owners_trn()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var p = await OkAsync(await http.GetAsync("/api/v1/company/profile"));
        // The seeded defaults of a fresh install: fiscal year starting in month 1, country AE,
        // base currency AED.
        Assert.Equal((1, "AE", "AED"), (p.GetProperty("fiscalStart").GetInt32(), p.GetProperty("country").GetString(), p.GetProperty("baseCurrency").GetString()));
        // The PUT sends back every field just read, so only trn changes; the second GET proves it
        // was stored.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/company/profile", new
        {
            name = p.GetProperty("name").GetString(), country = p.GetProperty("country").GetString(),
            baseCurrency = p.GetProperty("baseCurrency").GetString(), fiscalStart = p.GetProperty("fiscalStart").GetInt32(),
            trn = "100000000000003",
        }));
        Assert.Equal("100000000000003", (await OkAsync(await http.GetAsync("/api/v1/company/profile"))).GetProperty("trn").GetString());
    }

    [Fact]
    public async Task Tax_codes_list_the_reverse_charge_codes_with_the_vat_ledgers()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var codes = (await OkAsync(await http.GetAsync("/api/v1/tax-codes"))).EnumerateArray().ToList();
        foreach (var code in new[] { "IMPORT", "IMPORT-ADJ", "RCM-ELEC" })
        {
            // Single throws if a code is missing or listed twice, so each code must appear exactly
            // once.
            var row = codes.Single(c => c.GetProperty("code").GetString() == code);
            Assert.Equal(("2200", "1400"), (row.GetProperty("outputAccountCode").GetString(), row.GetProperty("inputAccountCode").GetString()));
        }
    }

    [Fact]
    public async Task Exception_run_evaluates_every_rule_the_engine_knows()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var run = await OkAsync(await http.PostAsJsonAsync("/api/v1/exceptions/run", new { asOf = Today }));
        // Total and evaluated must both be 14; the empty notEvaluable list then means no rule was
        // skipped for lack of seed data.
        Assert.Equal((14, 14), (run.GetProperty("rulesTotal").GetInt32(), run.GetProperty("rulesEvaluated").GetInt32()));
        Assert.Empty(run.GetProperty("notEvaluable").EnumerateArray());
    }

    [Fact]
    public async Task Till_customer_gets_a_customer_code_and_is_listed_with_the_customers()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var made = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/customers", new { name = "Walk In Ali", phone = "0501234567" }));
        var code = made.GetProperty("data").GetProperty("code").GetString();
        Assert.StartsWith("C-", code);
        var listed = (await OkAsync(await http.GetAsync("/api/v1/parties?kind=CUSTOMER&q=Walk"))).GetRawText();
        Assert.Contains(code!, listed);
        // Checks the stored party row, not just the API echo, so the till customer is a real
        // CUSTOMER party.
        Assert.Equal("CUSTOMER", await ScalarAsync<string>("SELECT kind FROM party WHERE code = @code", new { code }));
    }

    [Fact]
    public async Task Till_shortage_posts_to_cash_short_and_over()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var shift = await OkAsync(await http.PostAsJsonAsync("/api/v1/pos/shifts/open", new { terminal = "TILL-S", openingFloat = 100 }));
        // No sales on the shift, so expected cash is the opening float: counted 97 minus float 100
        // gives -3.
        var closed = await OkAsync(await http.PostAsJsonAsync($"/api/v1/pos/shifts/{shift.GetProperty("shiftId").GetGuid()}/close", new { countedCash = 97 }));
        Assert.Equal(-3m, closed.GetProperty("overShort").GetDecimal());
        // Finds the one undeleted ledger line of the over/short document that debits 3 and checks
        // which account it hit.
        Assert.Equal("5910", await ScalarAsync<string>("""
            SELECT a.code FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
            WHERE d.doc_no = @no AND g.debit = 3 AND NOT g.is_deleted
            """, new { no = closed.GetProperty("overShortDocNo").GetString() }));
    }

    [Fact]
    public async Task Card_settlement_is_made_from_ticked_payments_and_from_a_statement_file()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var receipts = new[] { await ReceiptAsync(http, "Card payer one", 100, "CARD"), await ReceiptAsync(http, "Card payer two", 50, "CARD") };
        await OkAsync(await http.PutAsJsonAsync("/api/v1/card-fees/settings", new
        {
            enabled = true, vat = new { taxCode = "SR5", requireAcquirerTrn = false },
            profiles = new[] { new { id = "CARDS", modeCodes = new[] { "CARD" }, clearing = "DIRECT_BANK", rules = new[] { new { ratePct = 2 } } } },
        }));
        // The settlement needs the mode's id, not its code, so it is picked out of the settings
        // answer.
        var modeId = (await OkAsync(await http.GetAsync("/api/v1/card-fees/settings"))).GetProperty("modes").EnumerateArray()
            .Single(m => m.GetProperty("code").GetString() == "CARD").GetProperty("id").GetGuid();
        var paymentIds = new List<Guid>();
        // The receipt route returns only the document id, so each receipt's payment row is read
        // from doc_payment.
        foreach (var doc in receipts)
            paymentIds.Add(await ScalarAsync<Guid>("SELECT id FROM doc_payment WHERE doc_id = @doc AND NOT is_deleted", new { doc }));

        // Gross 150 is the two receipts (100 + 50); fee 3 is the profile's 2% of 150; feeVat 0.15
        // is 5% of that fee; net is 150 − 3 − 0.15 = 146.85.
        var settled = await OkAsync(await http.PostAsJsonAsync("/api/v1/card-settlements", new
        {
            paymentModeId = modeId, paymentIds, statementDate = Today, statementGross = 150, fee = 3, feeVat = 0.15, net = 146.85,
        }));
        Assert.Equal(2, settled.GetProperty("lines").GetArrayLength());

        // One statement row in the same arithmetic: 2% of 80.00 is 1.60, 5% of 1.60 is 0.08, and
        // 80.00 − 1.60 − 0.08 = 78.32; the header names the columns the importer reads.
        var csv = "date,auth,batch,terminal,scheme,cardType,origin,gross,fee,vat,net,type\n" +
                  $"{Today},654321,B001,T001,VISA,CREDIT,DOMESTIC,80.00,1.60,0.08,78.32,SALE\n";
        var imported = await OkAsync(await http.PostAsJsonAsync("/api/v1/card-settlements/import", new { paymentModeId = modeId, csv, fileName = "statement.csv" }));
        var line = imported.GetProperty("lines").EnumerateArray().Single();
        Assert.Equal("T001", line.GetProperty("terminalId").GetString());
    }

    [Fact]
    public async Task Card_fee_accrual_run_again_after_its_accrual_is_cancelled_keeps_one_reversal()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await ReceiptAsync(http, "Accrual payer", 200, "CARD");
        await OkAsync(await http.PostAsync("/api/v1/card-fees/standard-accounts", null));
        await OkAsync(await http.PutAsJsonAsync("/api/v1/card-fees/settings", new
        {
            enabled = true, monthEndAccrual = true, vat = new { taxCode = "SR5", requireAcquirerTrn = false },
            profiles = new[] { new { id = "CARDS", modeCodes = new[] { "CARD" }, clearing = "DIRECT_BANK", rules = new[] { new { ratePct = 2 } } } },
        }));
        // "yyyy-MM", the first seven characters of Today, matched against extra->>'period'.
        var month = Today[..7];
        await OkAsync(await http.PostAsJsonAsync("/api/v1/card-fees/month-end-accrual", new { month }));
        // Shared filter for all three queries: the month's card-fee accrual documents still
        // SUBMITTED and undeleted, so the cancelled accrual drops out once its status changes.
        var live = "FROM doc WHERE extra->>'source' = 'CARD_FEE_ACCRUAL' AND extra->>'period' = @month AND status = 'SUBMITTED' AND NOT is_deleted";
        var accrual = await ScalarAsync<Guid>($"SELECT id {live} AND extra->>'role' = 'ACCRUAL'", new { month });
        // The cancel must succeed for the rerun to be the case under test.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{accrual}/cancel", new { reason = "Entered in error" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/card-fees/month-end-accrual", new { month }));
        // The second run posts the accrual alone, so the month's fee expense nets to nothing.
        Assert.Equal((1L, 0m), (await ScalarAsync<long>($"SELECT count(*) {live} AND extra->>'role' = 'REVERSAL'", new { month }),
            await ScalarAsync<decimal>($"""
                SELECT COALESCE(sum(g.debit - g.credit), 0) FROM gl_entry g JOIN account a ON a.id = g.account_id
                WHERE a.code = '6505' AND NOT g.is_deleted AND g.doc_id IN (SELECT id {live})
                """, new { month })));
    }

    /// <summary>
    /// A fresh share creates one log row, so the row matching the returned id must show exactly one
    /// attempt.
    /// </summary>
    [Fact]
    public async Task Shared_receipt_counts_its_attempt()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var docId = await ReceiptAsync(http, "Share payer", 30, "CASH");
        var shared = await OkAsync(await http.PostAsJsonAsync($"/api/v1/sharing/docs/{docId}/whatsapp", new { to = "+971501230000" }));
        var logs = (await OkAsync(await http.GetAsync("/api/v1/sharing/logs"))).GetProperty("rows").EnumerateArray();
        Assert.Equal(1, logs.Single(r => r.GetProperty("id").GetGuid() == shared.GetProperty("id").GetGuid()).GetProperty("attempts").GetInt32());
    }

    [Fact]
    public async Task Garage_import_applies_and_is_marked_applied()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Sets up the garage masters through GarageJobSetup before the import touches them.
        await MastersAsync(fixture, http);
        var batch = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/import/batches", new { note = "Old system" }));
        var id = batch.GetProperty("id").GetGuid();
        // Sends one chunk of a single row 1; replace = true makes the chunk the file's whole
        // content.
        async Task UploadAsync(string file, Dictionary<string, string> cells) =>
            await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/import/batches/{id}/files/{file}",
                new { chunkNo = 1, replace = true, rows = new[] { new { rowNo = 1, cells } } }));
        await UploadAsync("manifest", new()
        {
            ["contract_version"] = "1", ["source_system"] = "SELMETIX_GARAGE_WINFORMS", ["database"] = "GARAGEDB", ["old_company_id"] = "1",
            ["exported_at"] = "2026-10-31T18:30:00", ["cutover_date"] = "2026-10-31",
        });
        await UploadAsync("parties", new() { ["old_id"] = "101", ["kind"] = "CUSTOMER", ["name"] = "Karim Haddad", ["mobile"] = "050 555 0100" });
        // old_owner_id matches the party's old_id above, which is how the vehicle row names its
        // owner.
        await UploadAsync("vehicles", new() { ["old_id"] = "801", ["plate_text"] = "DXB A 12345", ["make"] = "Nissan", ["model"] = "Patrol", ["year"] = "2019", ["old_owner_id"] = "101" });
        // The PUT below carries rowVersion, so the batch is read fresh after the uploads to get
        // its current value.
        var got = await OkAsync(await http.GetAsync($"/api/v1/garage/import/batches/{id}"));
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/import/batches/{id}", new
        {
            rowVersion = got.GetProperty("rowVersion").GetInt64(), cutoverDate = "2026-10-31", currencyConfirmed = true,
        }));
        // The batch is checked before apply; this test runs the steps in that order.
        await OkAsync(await http.PostAsync($"/api/v1/garage/import/batches/{id}/check", null));

        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/import/batches/{id}/apply", new { confirm = true }));
        var applied = await OkAsync(await http.GetAsync($"/api/v1/garage/import/batches/{id}"));
        Assert.Equal("APPLIED", applied.GetProperty("status").GetString());
        // appliedAt must come back as a string, not null, once the batch is applied.
        Assert.Equal(JsonValueKind.String, applied.GetProperty("appliedAt").ValueKind);
        // The vehicle file's year cell ends up in garage_vehicle.model_year as a smallint.
        Assert.Equal((short)2019, await ScalarAsync<short>("SELECT model_year FROM garage_vehicle WHERE make = 'Nissan' AND NOT is_deleted"));
    }

    [Fact]
    public async Task Garage_reminders_show_the_invoiced_car_with_its_model_year()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        // Merges the setting into the labour item's extra JSON; COALESCE turns a null extra into
        // {} so the || merge still works.
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            await c.ExecuteAsync("""UPDATE item SET extra = COALESCE(extra, '{}'::jsonb) || '{"garage":{"nextServiceMonths":1}}'::jsonb WHERE code = 'GAR-LABOUR'""");
        // With a one-month service interval the reminder falls inside the 60-day window queried
        // below.
        var (job, _, _) = await JobAsync(fixture, http, "reminder");
        var board = await OkAsync(await http.GetAsync($"/api/v1/garage/jobs/{job}/approvals"));
        // Whole-job approval sends the job's rowVersion read from the approvals board just before.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/approvals/whole-job", new
        {
            jobRowVersion = board.GetProperty("jobRowVersion").GetInt64(), approverName = "Customer reminder", channel = "IN_PERSON",
        }));
        // Converting gives a draft SI; only after submit is the car counted as invoiced for
        // reminders.
        var draft = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/jobs/{job}/convert", new { to = "SI" }));
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/docs/{draft.GetProperty("docId").GetGuid()}/submit", new { }));

        var from = DateTime.Today.ToString("yyyy-MM-dd");
        var to = DateTime.Today.AddDays(60).ToString("yyyy-MM-dd");
        var reminders = await OkAsync(await http.GetAsync($"/api/v1/garage/reminders?from={from}&to={to}"));
        var row = reminders.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("jobId").GetGuid() == job);
        // The car label joins make, model and model year of the vehicle that JobAsync set up.
        Assert.Equal("Toyota Corolla 2020", row.GetProperty("car").GetString());
    }

    [Fact]
    public async Task Owner_document_keeps_its_issue_date_and_upload_time()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await MastersAsync(fixture, http);
        var vehicle = await VehicleAsync(http, await CustomerAsync(http, "Paper owner"), "B 24680");
        const string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
        // One minute back, to allow for clock skew between the test and the server's upload stamp.
        var before = DateTimeOffset.UtcNow.AddMinutes(-1);
        var doc = await OkAsync(await http.PostAsJsonAsync($"/api/v1/garage/owner-docs/VEHICLE/{vehicle}", new
        {
            docType = "MULKIYA", filename = "mulkiya.png", base64 = png, docNo = "M-88", issuedOn = "2026-01-05", expiresOn = "2027-01-04",
        }));
        // The issue date comes back exactly as sent, with no shift from the time zone.
        Assert.Equal("2026-01-05", doc.GetProperty("issuedOn").GetString());
        Assert.True(DateTimeOffset.Parse(doc.GetProperty("uploadedAt").GetString()!) > before);
    }

    [Fact]
    public async Task Enquiry_events_come_back_timed_in_the_order_they_happened()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var partyId = await CustomerAsync(http, "Enquiring customer");
        var salesman = await OkAsync(await http.PostAsJsonAsync("/api/v1/employees", new { code = "S20", name = "Sara Salesman" }));
        var enquiry = await OkAsync(await http.PostAsJsonAsync("/api/v1/sales-activity/enquiries", new
        {
            partyId, salesmanId = salesman.GetProperty("id").GetGuid(), sourceCode = "WALK_IN", description = "Fleet servicing",
            lines = new[] { new { description = "Service", qty = 1 } },
        }));
        var id = enquiry.GetProperty("id").GetGuid();
        // Posted one after another, so the events have a known order to compare.
        foreach (var note in new[] { "Called back", "Sent brochure", "Asked for a visit" })
            await OkAsync(await http.PostAsJsonAsync($"/api/v1/sales-activity/enquiries/{id}/follow-up", new { note }));
        var events = (await OkAsync(await http.GetAsync($"/api/v1/sales-activity/enquiries/{id}"))).GetProperty("events").EnumerateArray().ToList();
        Assert.All(events, e => Assert.Equal(JsonValueKind.String, e.GetProperty("at").ValueKind));
        // The creation event comes first, then one FOLLOW_UP for each note in posting order.
        Assert.Equal(new[] { "CREATED", "FOLLOW_UP", "FOLLOW_UP", "FOLLOW_UP" }, events.Select(e => e.GetProperty("kind").GetString()));
        Assert.Equal(new[] { "Called back", "Sent brochure", "Asked for a visit" }, events.Skip(1).Select(e => e.GetProperty("note").GetString()));
    }

    [Fact]
    public async Task Prepaid_schedule_falls_due_and_posts()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var year = DateTime.Today.Year;
        // 1200 over 12 periods is 100 a period, spread over the whole current year.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/amortization/schedules", new
        {
            kind = "PREPAID", description = "Workshop rent", totalAmount = 1200, balanceSheetAccountCode = "1130", plAccountCode = "6100",
            startDate = $"{year}-01-01", endDate = $"{year}-12-31", periods = 12,
        }));
        var asOf = $"{year}-12-31";
        // At year end every one of the 12 periods is due.
        Assert.Equal(12, (await OkAsync(await http.GetAsync($"/api/v1/accounting/amortization/due?asOf={asOf}"))).GetArrayLength());
        var posted = await OkAsync(await http.PostAsJsonAsync("/api/v1/accounting/amortization/post-due", new { asOf }));
        // All 12 periods post at 100 each, totalling 1200.
        Assert.Equal((12, 1200m), (posted.GetProperty("postedCount").GetInt32(), posted.GetProperty("postedAmount").GetDecimal()));
    }

    [Fact]
    public async Task Saved_corporate_tax_computation_shows_when_it_was_computed()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var before = DateTimeOffset.UtcNow.AddMinutes(-1);
        var saved = await OkAsync(await http.PostAsJsonAsync("/api/v1/vat/corporate-tax/computations", new { fiscalYear = DateTime.Today.Year.ToString() }));
        Assert.True(DateTimeOffset.Parse(saved.GetProperty("computedAt").GetString()!) > before);
        // Single holds only while this is the one computation saved in this class's database.
        var history = (await OkAsync(await http.GetAsync("/api/v1/vat/corporate-tax/computations"))).EnumerateArray().Single();
        Assert.True(DateTimeOffset.Parse(history.GetProperty("computedAt").GetString()!) > before);
    }
}

/// <summary>
/// The company's day as the SQL dates documents: the day in the company's zone, the one the garage clock reads. The
/// zone is set so that its day differs from the database server's, so a document dated by the server's day would
/// miss the garage's day-close.
/// </summary>
public sealed class CompanyDayJobsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Receipt_without_a_date_is_dated_the_company_day_and_counted_by_the_garage_day_close()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
        {
            // The database server's own day, which the zone below must differ from.
            var serverDay = DateOnly.FromDateTime(await c.ExecuteScalarAsync<DateTime>("SELECT CURRENT_DATE"));
            // Etc/GMT+12 is UTC−12 and Etc/GMT-14 is UTC+14; being 26 hours apart, their local
            // days always differ from each other, so at least one differs from serverDay.
            var zone = new[] { "Etc/GMT+12", "Etc/GMT-14" }.First(z =>
                DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(z)).DateTime) != serverDay);
            // Upserts the company time zone for every company row, overwriting any earlier
            // regional setting.
            await c.ExecuteAsync("""
                INSERT INTO app_setting (company_id, key, value) SELECT id, 'display.regional', jsonb_build_object('timezone', @zone::text) FROM company
                ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value
                """, new { zone });
        }
        await OkAsync(await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = "CASH", name = "Cash", kind = "CASH", accountCode = "1000" }));
        var customer = await CustomerAsync(http, "Evening payer");
        // No date is sent, so the server has to choose one; the test expects the company's day.
        var rv = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/RV/submit", new { partyId = customer, amount = 40, modeCode = "CASH" }));

        var day = await OkAsync(await http.GetAsync("/api/v1/garage/day-close"));
        var doc = await OkAsync(await http.GetAsync($"/api/v1/docs/{rv.GetProperty("docId").GetGuid()}"));
        Assert.Equal(day.GetProperty("date").GetString(), doc.GetProperty("date").GetString());
        // The fresh database has only this receipt, so the count is exactly 1.
        Assert.Equal(1, day.GetProperty("receipts").GetInt32());
    }
}
