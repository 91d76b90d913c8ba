/*
 * Works through the setup routes as a signed-in owner: finance masters, job and project centres,
 * expense types, master-code rules, party activity, import batches, carry-over exceptions and
 * document numbering. Most tests write through a route and read back through the settings masters
 * route, where Lists looks for a record by name in one named array. Each test also sends an
 * invalid request and expects a refusal, mostly 422. The permission test switches the client's
 * sign-in part way through. It signs out in a finally block so the clerk's session ends even when
 * the assert fails.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Talroria.Contracts;
using Xunit;

namespace Talroria.Edge.Tests.Masters;

/// <summary>
/// The setup screens through the Edge's routes: finance masters, job and project centres, expense
/// types, code rules, making a master inactive, an import run undone, and carry-over exceptions.
/// </summary>
public sealed class SetupMastersHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Reads the body as text first, so a failing call reports status, address and body. It returns
    /// the root cloned free of its document.
    /// </summary>
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// One read returns every setup list, each under its own property.
    /// </summary>
    private static async Task<JsonElement> MastersAsync(HttpClient http) => await OkAsync(await http.GetAsync("/api/v1/settings/masters"));

    /// <summary>
    /// Matches on name only. GetProperty throws if the named list is absent.
    /// </summary>
    private static bool Lists(JsonElement masters, string list, string name) =>
        masters.GetProperty(list).EnumerateArray().Any(x => x.GetProperty("name").GetString() == name);

    [Fact]
    public async Task Finance_masters_are_created_and_listed_together()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var term = await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/payment-terms", new { code = "N45", name = "Net 45", days = 45 }));
        Assert.Equal("N45", term.GetProperty("code").GetString());
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/cost-centers", new { code = "CC-OPS", name = "Operations" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/fiscal-years", new { name = "FY2031", starts = "2031-01-01", ends = "2031-12-31" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/bank-accounts", new { code = "ENBD", name = "Emirates NBD current", iban = "AE070331234567890123456" }));
        var m = await MastersAsync(http);
        // The raw masters JSON is the failure message, which shows which list lacked its record.
        Assert.True(Lists(m, "paymentTerms", "Net 45") && Lists(m, "costCenters", "Operations") && Lists(m, "fiscalYears", "FY2031") && Lists(m, "bankAccounts", "Emirates NBD current"), m.GetRawText());
        // A fiscal year that ends before it starts must be refused with 422.
        var backwards = await http.PostAsJsonAsync("/api/v1/settings/fiscal-years", new { name = "FY-BAD", starts = "2032-12-31", ends = "2032-01-01" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, backwards.StatusCode);
    }

    [Fact]
    public async Task Job_and_project_centres_nest_under_their_parents()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/job-centers", new { code = "JOBS", name = "All jobs" }));
        // JOB-7 names JOBS, created just above, as its parent.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/job-centers", new { code = "JOB-7", name = "Villa fit-out", parentCode = "JOBS" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/project-centers", new { code = "PRJ-1", name = "Marina tower" }));
        var m = await MastersAsync(http);
        Assert.True(Lists(m, "jobCenters", "Villa fit-out") && Lists(m, "projectCenters", "Marina tower"), m.GetRawText());
        // A parent code that does not exist must be refused.
        var orphan = await http.PostAsJsonAsync("/api/v1/settings/job-centers", new { code = "JOB-8", name = "Orphan", parentCode = "NOPE" });
        Assert.False(orphan.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Expense_type_posts_to_an_expense_account_only()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounts", new { code = "5300", name = "Freight in", root = "EXPENSE" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/accounts", new { code = "4300", name = "Other income", root = "INCOME" }));
        // Freight points at 5300, created above under the EXPENSE root.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/expense-types", new { kind = "PURCHASE", code = "FRT", name = "Freight", accountCode = "5300", allocBasis = "VALUE" }));
        // The kind filter is sent in lower case and must still match PURCHASE.
        var list = await OkAsync(await http.GetAsync("/api/v1/expense-types?kind=purchase"));
        Assert.Contains(list.EnumerateArray(), t => t.GetProperty("name").GetString() == "Freight");
        // The same request against 4300, an INCOME account, must be refused with 422.
        var wrong = await http.PostAsJsonAsync("/api/v1/expense-types", new { kind = "PURCHASE", code = "BAD", name = "Bad", accountCode = "4300", allocBasis = "VALUE" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, wrong.StatusCode);
    }

    [Fact]
    public async Task Item_code_rule_numbers_the_next_item_and_an_inactive_party_leaves_the_active_list()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The rule upper-cases the prefix sku, adds the separator, and pads the next number 7 to 4
        // digits, giving SKU-0007.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/master-codes/rules/ITEM", new { mode = "AUTO", prefix = "sku", separator = "-", pad = 4, nextNo = 7 }));
        Assert.Equal("SKU-0007", (await OkAsync(await http.GetAsync("/api/v1/master-codes/hint/ITEM"))).GetProperty("nextCode").GetString());
        await OkAsync(await http.PostAsJsonAsync("/api/v1/tax-codes", new { code = "ZR", name = "Zero rated", kind = "ZR", rate = 0 }));
        // The item is created without a code, so it takes SKU-0007 from the rule.
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Gift card", baseUom = "PCS", vatCode = "ZR" }));
        Assert.Equal("SKU-0007", item.GetProperty("code").GetString());
        // An unknown mode must be refused with 422.
        var bad = await http.PutAsJsonAsync("/api/v1/master-codes/rules/ITEM", new { mode = "SOMETIMES" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad.StatusCode);

        var party = await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Oasis Cafe", kind = "CUSTOMER", type = "CASH" }));
        var code = party.GetProperty("code").GetString()!;
        // The PATCH changes only the active flag. The two lists below must then show the party's
        // code on the inactive side only.
        await OkAsync(await http.PatchAsJsonAsync($"/api/v1/parties/{party.GetProperty("id").GetGuid()}/active", new { isActive = false }));
        // Searches the raw JSON text, so any occurrence of the code counts as listed.
        Assert.DoesNotContain(code, (await OkAsync(await http.GetAsync("/api/v1/parties?status=active"))).GetRawText());
        Assert.Contains(code, (await OkAsync(await http.GetAsync("/api/v1/parties?status=inactive"))).GetRawText());
    }

    [Fact]
    public async Task Code_rule_change_is_refused_without_its_code_permission()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The role has the settings view and amend permissions but no code-rule permission.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/users/roles", new { name = "Settings clerks", permissions = new[] { "settings.view", "settings.amend" } }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/users", new
        {
            username = "setclerk", fullName = "Settings Clerk", password = "Clerk-pass-1", roleNames = new[] { "Settings clerks" },
        }));
        // The trial has one desktop seat: the owner signs out before the clerk signs in.
        await OkAsync(await http.PostAsync("/api/v1/auth/logout", null));

        // The clerk signs in on the same client, and the clerk's bearer token replaces the owner's
        // for the requests that follow.
        var login = await OkAsync(await http.PostAsJsonAsync("/api/v1/auth/login", new AuthLoginRequest("setclerk", "Clerk-pass-1", "DESKTOP")));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
        try
        {
            var change = await http.PutAsJsonAsync("/api/v1/master-codes/rules/ITEM_BRAND", new { mode = "AUTO", prefix = "BR", separator = "-", pad = 3 });
            // Being able to amend settings is not enough to change a code rule, so the answer must
            // be 403.
            Assert.Equal(HttpStatusCode.Forbidden, change.StatusCode);
        }
        finally
        {
            // Ends the clerk's session whether or not the assert above passed, so it does not keep
            // holding the single seat.
            await http.PostAsync("/api/v1/auth/logout", null);
        }
    }

    [Fact]
    public async Task Party_without_a_code_takes_its_master_code_rule()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The hint is read first and must equal the code the codeless supplier gets, provided
        // nothing else takes a supplier code in between.
        var next = (await OkAsync(await http.GetAsync("/api/v1/master-codes/hint/SUPPLIER"))).GetProperty("nextCode").GetString();
        var party = await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "No Code Supplier", kind = "SUPPLIER" }));
        Assert.Equal(next, party.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Import_run_records_what_it_created_and_its_rollback_removes_it()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // N10 exists before the batch opens. N60 is created after it.
        var before = await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/payment-terms", new { code = "N10", name = "Net 10", days = 10 }));
        var batchId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/import/batches", new { entity = "payment-terms", fileName = "terms.csv", rowCount = 2 }))).GetProperty("batchId").GetGuid();
        var term = await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/payment-terms", new { code = "N60", name = "Net 60", days = 60 }));

        // A record that existed before the run is not the run's to claim.
        var claim = await http.PostAsJsonAsync($"/api/v1/import/batches/{batchId}/rows",
            new { rows = new[] { new { line = 1, key = "N10", action = "CREATED", entityId = before.GetProperty("id").GetGuid() } } });
        // Claiming N10 as CREATED must be refused with 422, because it predates the batch.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, claim.StatusCode);
        // Records one created row and one rejected row with its message.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/import/batches/{batchId}/rows", new
        {
            rows = new object[] { new { line = 1, key = "N60", action = "CREATED", entityId = term.GetProperty("id").GetGuid() }, new { line = 2, key = "N-1", action = "REJECTED", message = "days negative" } },
        }));
        var done = await OkAsync(await http.PostAsync($"/api/v1/import/batches/{batchId}/complete", null));
        // Only the CREATED row counts as created. The rejected row does not.
        Assert.Contains("\"created\":1", done.GetRawText());

        // The rollback needs confirm=true, and it deletes the one record the batch created.
        var undo = await OkAsync(await http.PostAsync($"/api/v1/import/batches/{batchId}/rollback?confirm=true", null));
        Assert.Contains("\"deleted\":1", undo.GetRawText());
        var m = await MastersAsync(http);
        // N60 is gone, while N10, made before the batch, stays.
        Assert.False(Lists(m, "paymentTerms", "Net 60"));
        Assert.True(Lists(m, "paymentTerms", "Net 10"));
    }

    [Fact]
    public async Task Running_import_batch_reads_back_its_counts_as_zero()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Opens a batch with rowCount 3 and posts no rows to it.
        var batchId = (await OkAsync(await http.PostAsJsonAsync("/api/v1/import/batches", new { entity = "units", fileName = "units.csv", rowCount = 3 }))).GetProperty("batchId").GetGuid();
        var batch = (await OkAsync(await http.GetAsync($"/api/v1/import/batches/{batchId}"))).GetProperty("batch");
        Assert.Equal("RUNNING", batch.GetProperty("status").GetString());
        // Each of the four counters must read 0, not be missing or null.
        Assert.All(new[] { "created", "updated", "unchanged", "rejected" }, k => Assert.Equal(0, batch.GetProperty(k).GetInt32()));
    }

    [Fact]
    public async Task Carry_over_exception_is_taken_in_once_listed_and_skipped()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var item = new
        {
            sourceSystem = "LEGACY", sourceTable = "INVOICES", sourceId = "INV-77", docType = "SI", sourceDate = "2025-11-30",
            sourceNumber = "77", partyName = "Old customer", amount = 525.0, reasonCode = "missing_item", reasonText = "item ZX not found",
        };
        // The identical item is sent twice.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/migration/exceptions/intake", new { items = new[] { item } }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/migration/exceptions/intake", new { items = new[] { item } }));
        var list = await OkAsync(await http.GetAsync("/api/v1/migration/exceptions?reason=MISSING_ITEM"));
        // The second intake adds nothing. The filter is given in upper case while the intake used
        // lower case, and it finds one exception.
        Assert.Equal(1, list.GetProperty("total").GetInt32());
        var row = list.GetProperty("items")[0];
        Assert.Equal("2025-11-30", row.GetProperty("sourceDate").GetString());

        // Skipping with a reason closes the exception out.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/migration/exceptions/{row.GetProperty("id").GetGuid()}/skip", new { reason = "customer closed" }));
        var summary = await OkAsync(await http.GetAsync("/api/v1/migration/exceptions/summary"));
        // The summary's totals must then show the exception closed out, with none left open.
        Assert.Equal(1, summary.GetProperty("totals").GetProperty("closedOut").GetInt32());
        Assert.Equal(0, summary.GetProperty("totals").GetProperty("open").GetInt32());
    }

    [Fact]
    public async Task Numbering_takes_opening_stock_production_and_garage_estimate_series()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The install already numbers these types company-wide, so a second company-wide series is refused as a duplicate.
        foreach (var docType in new[] { "OST", "MFG", "GARAGE_EST" })
        {
            // Each type is tried with a fresh prefix and no branch.
            var again = await http.PostAsJsonAsync("/api/v1/settings/numbering", new { docType, prefix = docType + "2-" });
            Assert.Equal(HttpStatusCode.UnprocessableEntity, again.StatusCode);
            // The refusal must be the duplicate, not an unsupported type.
            Assert.DoesNotContain("not a supported", await again.Content.ReadAsStringAsync());
        }
        // A series scoped to branch MAIN is accepted for MFG even though a company-wide one
        // exists.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/numbering", new { docType = "MFG", branchCode = "MAIN", prefix = "MFGM-" }));
    }
}
