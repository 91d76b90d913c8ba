/*
 * Drives the master-data and settings routes over HTTP with a signed-in client from the shared
 * fixture. Each test writes through POST or PUT and reads the result back through a list or GET.
 * Json and OkAsync are internal static helpers that TillDayHttpTests also imports; OkAsync fails
 * the test with the status, URI and body on any non-success response, and otherwise parses the
 * body. AccountAsync writes straight into the account table for the first company, because payment
 * modes refer to a ledger account by code. The template tests mix HTTP calls with direct SQL on
 * print_template and app_setting. They call TemplatesApi.ForgetStockTemplateSeed and then list
 * templates, which is how they get the stock templates seeded again to check which template ends
 * up as default.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Talroria.Edge.Tests.PosJobs;

/// <summary>
/// The till's and the print screens' masters and settings through the Edge's routes: each job saves
/// its row or setting and reads it back from its list or GET.
/// </summary>
public sealed class PosMastersHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Clone detaches the element from its JsonDocument, which is never disposed here, so the
    /// returned element stays usable on its own.
    /// </summary>
    internal static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    internal static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        // The assertion message carries the numeric status, the request URI and the response body,
        // so a failure shows what the server answered.
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        // An empty body yields a default JsonElement (ValueKind Undefined). Callers that ignore
        // the result can therefore use this on responses that have no body.
        return text.Length == 0 ? default : Json(text);
    }

    /// <summary>
    /// INSERT ... SELECT attaches the account to the company with the lowest id. The type argument
    /// fills both the name and account_type, and every account is an active non-group row under
    /// root 'A'.
    /// </summary>
    private async Task AccountAsync(string code, string type)
    {
        await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        await c.ExecuteAsync("""
            INSERT INTO account (company_id, code, name, root, is_group, account_type, is_active)
            SELECT id, @code, @type, 'A', false, @type, true FROM company ORDER BY id LIMIT 1
            """, new { code, type });
    }

    [Fact]
    public async Task Payment_mode_is_created_listed_and_renamed()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Account 1115 has to exist before a payment mode can name it as its accountCode.
        await AccountAsync("1115", "Bank");
        var made = await OkAsync(await http.PostAsJsonAsync("/api/v1/payment-modes",
            new { code = "visa", name = "Visa", kind = "card", accountCode = "1115", requiresRef = true }));
        // The code and kind were sent in lower case and come back upper-cased.
        Assert.Equal("VISA", made.GetProperty("code").GetString());
        Assert.Equal("CARD", made.GetProperty("kind").GetString());
        var listed = (await OkAsync(await http.GetAsync("/api/v1/payment-modes"))).EnumerateArray().Single(m => m.GetProperty("code").GetString() == "VISA");
        Assert.Equal("1115", listed.GetProperty("accountCode").GetString());
        // A PUT carrying only the name renames the mode found by its id.
        var renamed = await OkAsync(await http.PutAsJsonAsync($"/api/v1/payment-modes/{made.GetProperty("id").GetGuid()}", new { name = "Visa card" }));
        Assert.Equal("Visa card", renamed.GetProperty("name").GetString());
        // A second POST with the same code as the saved mode must not succeed.
        var dupe = await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = "VISA", name = "x", kind = "CARD", accountCode = "1115" });
        Assert.False(dupe.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Discount_rule_is_created_and_listed()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var made = await OkAsync(await http.PostAsJsonAsync("/api/v1/discount-rules",
            new { code = "ten", name = "Ten off", ruleType = "PERCENT", value = 10 }));
        var id = made.GetProperty("id").GetGuid();
        var list = await OkAsync(await http.GetAsync("/api/v1/discount-rules"));
        Assert.Contains(list.EnumerateArray(), r => r.GetProperty("id").GetGuid() == id);
        // A PERCENT rule with a value of 150 is refused with 422, while 10 was accepted above.
        var over = await http.PostAsJsonAsync("/api/v1/discount-rules", new { code = "BIG", name = "Big", ruleType = "PERCENT", value = 150 });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, over.StatusCode);
    }

    [Fact]
    public async Task Custom_field_and_print_variable_are_created_and_listed()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/custom-fields",
            new { scope = "ITEM", scopeKey = "", fieldKey = "origin", label = "Origin", dataType = "text" }));
        // The list is filtered by the scope query value given on create.
        var fields = await OkAsync(await http.GetAsync("/api/v1/custom-fields?scope=ITEM"));
        Assert.Contains(fields.EnumerateArray(), f => f.GetProperty("fieldKey").GetString() == "origin");

        await OkAsync(await http.PostAsJsonAsync("/api/v1/print-variables",
            new { key = "Slogan ", label = "Slogan", value = "Fresh every day", valueAr = "" }));
        var vars = await OkAsync(await http.GetAsync("/api/v1/print-variables"));
        Assert.Contains("slogan", vars.GetRawText());
        // A key beginning with a digit is refused with 422.
        var bad = await http.PostAsJsonAsync("/api/v1/print-variables", new { key = "9x", label = "Bad", value = "v", valueAr = "" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad.StatusCode);
    }

    [Fact]
    public async Task Proposal_library_keeps_blocks_signatories_templates_and_settings()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/proposal-blocks",
            new { section = "TERMS", name = "Payment terms", body = "30 days", bodyAr = "" }));
        Assert.Contains("Payment terms", (await OkAsync(await http.GetAsync("/api/v1/proposal-blocks"))).GetRawText());
        await OkAsync(await http.PostAsJsonAsync("/api/v1/proposal-signatories",
            new { name = "Sara", nameAr = "", designation = "Manager", designationAr = "" }));
        Assert.Contains("Sara", (await OkAsync(await http.GetAsync("/api/v1/proposal-signatories"))).GetRawText());
        await OkAsync(await http.PostAsJsonAsync("/api/v1/proposal-templates",
            new { name = "Standard offer", description = "d", content = new { intro = "Thank you for the enquiry." } }));
        Assert.Contains("Standard offer", (await OkAsync(await http.GetAsync("/api/v1/proposal-templates"))).GetRawText());
        await OkAsync(await http.PutAsJsonAsync("/api/v1/proposal-settings", new { showTab = true }));
        // The setting is read back through GET after the PUT.
        Assert.True((await OkAsync(await http.GetAsync("/api/v1/proposal-settings"))).GetProperty("showTab").GetBoolean());
    }

    [Fact]
    public async Task Label_cost_cipher_is_saved_and_a_cost_round_trips()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The LETTER_SUB cipher is saved with a keyword and zero decimals. GET then reports it as
        // configured.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/label-cipher", new { method = "LETTER_SUB", keyword = "makeprofit", decimals = 0 }));
        var got = await OkAsync(await http.GetAsync("/api/v1/settings/label-cipher"));
        Assert.True(got.GetProperty("configured").GetBoolean());
        // Cost 125 is encoded to a code, and the code is decoded back. The test checks only the
        // round trip, not the code itself.
        var code = (await OkAsync(await http.PostAsync("/api/v1/label-cipher/encode?cost=125", null))).GetProperty("code").GetString();
        var back = await OkAsync(await http.PostAsJsonAsync("/api/v1/label-cipher/decode", new { code }));
        Assert.Equal(125m, back.GetProperty("cost").GetDecimal());
        // A LETTER_SUB PUT with the keyword "short" is refused with 422.
        var bad = await http.PutAsJsonAsync("/api/v1/settings/label-cipher", new { method = "LETTER_SUB", keyword = "short" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad.StatusCode);
    }

    [Fact]
    public async Task Till_settings_are_saved_and_read_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/pos/line-control",
            new { lineVoid = new { mode = "REASON", maxPct = 100 } }));
        Assert.Contains("REASON", (await OkAsync(await http.GetAsync("/api/v1/settings/pos/line-control"))).GetRawText());
        await OkAsync(await http.PutAsJsonAsync("/api/v1/pos/extras-settings",
            new { salesmanEnabled = true, salesmen = new[] { new { name = "Ali", commissionPct = 2 } } }));
        Assert.True((await OkAsync(await http.GetAsync("/api/v1/pos/extras-settings"))).GetProperty("salesmanEnabled").GetBoolean());
        await OkAsync(await http.PutAsJsonAsync("/api/v1/pos/cash/settings", new { blindClose = true, paidOutApprovalThreshold = 50 }));
        Assert.True((await OkAsync(await http.GetAsync("/api/v1/pos/cash/settings"))).GetProperty("blindClose").GetBoolean());
    }

    [Fact]
    public async Task Template_is_saved_edited_versioned_cloned_and_assigned()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // A minimal layout, an A4 page with no bands, reused for every save in this test.
        var layout = new { pageSize = "A4", bands = Array.Empty<object>() };
        var made = await OkAsync(await http.PostAsJsonAsync("/api/v1/templates", new { kind = "DOCUMENT", docType = "SI", name = "Invoice A4", layout }));
        var id = made.GetProperty("id").GetGuid();
        // expectedVersion 1 matches the new template, so this edit is accepted. Sending 1 again
        // next is stale, is refused, and leaves the name at "Invoice A4 v2".
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/templates/{id}", new { name = "Invoice A4 v2", layout, expectedVersion = 1 }));
        var stale = await http.PutAsJsonAsync($"/api/v1/templates/{id}", new { name = "Invoice A4 v3", layout, expectedVersion = 1 });
        Assert.False(stale.IsSuccessStatusCode);
        Assert.Equal("Invoice A4 v2", (await OkAsync(await http.GetAsync($"/api/v1/templates/{id}"))).GetProperty("name").GetString());
        // The version history lists the template names, and version 1 can still be fetched on its
        // own.
        var versions = await OkAsync(await http.GetAsync($"/api/v1/templates/{id}/versions"));
        Assert.Contains("Invoice A4", versions.GetRawText());
        await OkAsync(await http.GetAsync($"/api/v1/templates/{id}/versions/1"));

        // The clone gets its own id and name and shows up in the SI document template list.
        var copy = await OkAsync(await http.PostAsJsonAsync($"/api/v1/templates/{id}/clone", new { name = "Till copy" }));
        Assert.Contains("Till copy", (await OkAsync(await http.GetAsync("/api/v1/templates?kind=DOCUMENT&docType=SI"))).GetRawText());
        Guid branch;
        // The lowest-code branch that is not deleted is read straight from the database to serve
        // as the assignment scope.
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            branch = await c.ExecuteScalarAsync<Guid>("SELECT id FROM branch WHERE NOT is_deleted ORDER BY code LIMIT 1");
        await OkAsync(await http.PutAsJsonAsync("/api/v1/templates/assignments",
            new { docType = "SI", scope = "BRANCH", scopeId = branch, templateId = copy.GetProperty("id").GetGuid() }));
        var pins = (await OkAsync(await http.GetAsync("/api/v1/templates/assignments?docType=SI"))).GetRawText();
        // On failure the message shows the assignment list next to the clone's body.
        Assert.True(pins.Contains(copy.GetProperty("id").GetGuid().ToString()), pins + " / " + copy.GetRawText());
    }

    [Fact]
    public async Task Company_default_invoice_stays_default_when_the_stock_templates_are_seeded_again()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var layout = new { pageSize = "A4", bands = Array.Empty<object>() };
        // A company template for SI, saved as default under a name close to the stock one.
        var made = await OkAsync(await http.PostAsJsonAsync("/api/v1/templates", new { kind = "DOCUMENT", docType = "SI", name = "Tax Invoice A4 (bilingual)", layout, isDefault = true }));
        // The stock seed is forgotten and the list is requested, which reseeds; the company
        // template must still be default afterwards.
        Talroria.Edge.Api.TemplatesApi.ForgetStockTemplateSeed();
        await OkAsync(await http.GetAsync("/api/v1/templates"));
        Assert.True((await OkAsync(await http.GetAsync($"/api/v1/templates/{made.GetProperty("id").GetGuid()}"))).GetProperty("isDefault").GetBoolean());
    }

    [Fact]
    public async Task Stock_tax_invoice_is_made_default_again_while_a_company_has_its_own_invoice_default()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/templates", new { kind = "DOCUMENT", docType = "SI", name = "Own invoice", layout = new { pageSize = "A4", bands = Array.Empty<object>() }, isDefault = true }));
        await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // The stock SI rows (company_id NULL) lose their default flag, so only the reseed can set
        // it back.
        await c.ExecuteAsync("UPDATE print_template SET is_default = false WHERE company_id IS NULL AND doc_type = 'SI'");
        Talroria.Edge.Api.TemplatesApi.ForgetStockTemplateSeed();
        await OkAsync(await http.GetAsync("/api/v1/templates"));
        // The named stock tax invoice must be default again even though the company keeps a
        // default of its own.
        Assert.True(await c.ExecuteScalarAsync<bool>("SELECT is_default FROM print_template WHERE company_id IS NULL AND doc_type = 'SI' AND name = 'Tax Invoice A4 · UAE VAT (bilingual)' AND NOT is_deleted"));
    }

    [Fact]
    public async Task Stock_classic_layout_is_made_default_on_a_library_update_while_a_company_has_its_own_default()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/templates", new { kind = "DOCUMENT", docType = "SO", name = "Own order", layout = new { pageSize = "A4", bands = Array.Empty<object>() }, isDefault = true }));
        await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // The stock SO defaults are cleared, and the stored template-library setting is deleted
        // along with them. This is the library update named in the test.
        await c.ExecuteAsync("UPDATE print_template SET is_default = false WHERE company_id IS NULL AND doc_type = 'SO'; DELETE FROM app_setting WHERE company_id IS NULL AND key = 'print.templates.library'");
        Talroria.Edge.Api.TemplatesApi.ForgetStockTemplateSeed();
        await OkAsync(await http.GetAsync("/api/v1/templates"));
        // The stock SO template whose name ends in "· A4 · Classic" must be default again after
        // the reseed.
        Assert.True(await c.ExecuteScalarAsync<bool>("SELECT is_default FROM print_template WHERE company_id IS NULL AND doc_type = 'SO' AND name LIKE '%· A4 · Classic' AND NOT is_deleted"));
    }

    [Fact]
    public async Task Stock_template_saved_from_a_stale_copy_is_refused_once_the_company_copy_was_saved()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The list is requested first so the stock templates exist before a PO one is read from
        // the database.
        await OkAsync(await http.GetAsync("/api/v1/templates"));
        await using var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // The first stock PO template by name, together with its current version, serves as the
        // copy the edit is based on.
        var (id, version) = await c.QuerySingleAsync<(Guid, int)>("SELECT id, version FROM print_template WHERE company_id IS NULL AND doc_type = 'PO' AND NOT is_deleted ORDER BY name LIMIT 1");
        var stock = await OkAsync(await http.GetAsync($"/api/v1/templates/{id}"));
        var edit = new { name = stock.GetProperty("name").GetString(), layout = stock.GetProperty("layout"), expectedVersion = version };
        // The first save with the read version succeeds. Sending the same body again carries a
        // version that is now stale, and it gets 409 Conflict.
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/templates/{id}", edit));
        Assert.Equal(HttpStatusCode.Conflict, (await http.PutAsJsonAsync($"/api/v1/templates/{id}", edit)).StatusCode);
    }

    [Fact]
    public async Task Document_types_are_listed()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var types = await OkAsync(await http.GetAsync("/api/v1/metadata/document-types"));
        // Checks only that POS appears somewhere in the raw document-type list.
        Assert.Contains("POS", types.GetRawText());
    }
}
