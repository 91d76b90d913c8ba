/*
 * Covers the garage configuration endpoints. Each settings PUT is followed by its GET to check
 * that the value was kept, and bad values are checked for their error codes. Catalogue entries are
 * added and found again, and the stock setting is shown to block an oversold sale. The tests share
 * one EdgeFixture and so one database, and settings written here stay in force for later tests, so
 * the oversell test sets BLOCK itself rather than relying on the first test.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;
using static Talroria.Edge.Tests.GarageJobs.GarageJobLinesTests;

namespace Talroria.Edge.Tests.GarageJobs;

/// <summary>
/// The garage's settings screens over HTTP: each save is read back by its GET; a bad value is refused
/// before anything is written.
/// </summary>
public sealed class GarageSettingsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Garage_settings_are_saved_and_read_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();

        // Modules are sent as a name-to-flag map; only "pos" is set and read back.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/modules", new { modules = new Dictionary<string, bool> { ["pos"] = true } }));
        Assert.True((await OkAsync(await http.GetAsync("/api/v1/garage/modules"))).GetProperty("modules").GetProperty("pos").GetBoolean());

        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/stock-settings", new { mode = "BLOCK", countReserved = true }));
        var stock = await OkAsync(await http.GetAsync("/api/v1/garage/stock-settings"));
        Assert.Equal("BLOCK", stock.GetProperty("mode").GetString());

        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/consumables/settings", new { shopSuppliesMode = "FIXED", shopSuppliesAmount = 15 }));
        var supplies = await OkAsync(await http.GetAsync("/api/v1/garage/consumables/settings"));
        Assert.Equal("FIXED", supplies.GetProperty("shopSuppliesMode").GetString());
        Assert.Equal(15m, supplies.GetProperty("shopSuppliesAmount").GetDecimal());

        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/print-settings", new { invoice = new { termsEn = "Parts carry 30 days warranty." } }));
        Assert.Contains("30 days warranty", (await OkAsync(await http.GetAsync("/api/v1/garage/print-settings"))).GetRawText());

        // The profile is sent in lower case and read back as "COMPACT", so the stored or returned
        // value is upper-cased.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/settings/profile", new { profile = "compact" }));
        Assert.Contains("COMPACT", (await OkAsync(await http.GetAsync("/api/v1/garage/settings/profile"))).GetRawText());

        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/party-id-settings", new { strictIds = true }));
        Assert.True((await OkAsync(await http.GetAsync("/api/v1/garage/party-id-settings"))).GetProperty("strictIds").GetBoolean());

        // Marking a single step done is expected to move the setup status to IN_PROGRESS.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/setup", new { action = "STEP_DONE", step = "labour" }));
        var setup = await OkAsync(await http.GetAsync("/api/v1/garage/setup"));
        Assert.Equal("IN_PROGRESS", setup.GetProperty("status").GetString());

        // The WhatsApp CRM keeps its address and key; the key is never read back, and a CRM that does not
        // answer is reported, not thrown.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/sharing/crm", new { enabled = true, baseUrl = "http://localhost:9/crm", apiKey = "crm-key-123", fallbackToLink = true }));
        // The raw JSON is searched, so the key must not appear anywhere in the GET response; only
        // the hasKey flag shows that one is kept.
        var crm = (await OkAsync(await http.GetAsync("/api/v1/sharing/crm"))).GetRawText();
        Assert.Contains("localhost:9", crm);
        Assert.DoesNotContain("crm-key-123", crm);
        Assert.Contains("\"hasKey\":true", crm);
        // connected false depends on nothing replying at the saved localhost:9 address.
        Assert.False((await OkAsync(await http.PostAsJsonAsync("/api/v1/sharing/crm/test", new { }))).GetProperty("connected").GetBoolean());
        // clearKey drops the stored key while the CRM is switched off, so hasKey is already false
        // in this PUT's own response.
        var off = await OkAsync(await http.PutAsJsonAsync("/api/v1/sharing/crm", new { enabled = false, clearKey = true }));
        Assert.False(off.GetProperty("hasKey").GetBoolean());
    }

    [Fact]
    public async Task Bad_setting_values_are_refused()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // "warp" is not a known module name.
        var modules = await http.PutAsJsonAsync("/api/v1/garage/modules", new { modules = new Dictionary<string, bool> { ["warp"] = true } });
        Assert.Contains("MODULE_UNKNOWN", await modules.Content.ReadAsStringAsync());
        var stock = await http.PutAsJsonAsync("/api/v1/garage/stock-settings", new { mode = "SOMETIMES" });
        Assert.Contains("MODE_INVALID", await stock.Content.ReadAsStringAsync());
        var profile = await http.PutAsJsonAsync("/api/v1/garage/settings/profile", new { profile = "HUGE" });
        Assert.Contains("PROFILE_INVALID", await profile.Content.ReadAsStringAsync());
        var setup = await http.PutAsJsonAsync("/api/v1/garage/setup", new { action = "JUMP" });
        Assert.Contains("SETUP_ACTION_INVALID", await setup.Content.ReadAsStringAsync());
        // Each refusal must also carry a non-success status, not only the error code in its body.
        Assert.All(new[] { modules, stock, profile, setup }, r => Assert.False(r.IsSuccessStatusCode));
    }

    [Fact]
    public async Task Catalogues_take_a_new_make_model_and_document_type()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var make = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/vehicle-catalogue/makes", new { name = "Zeta Motors" }));
        Assert.Equal("Zeta Motors", make.GetProperty("name").GetString());
        // The model is linked to its make by name, not by id.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/vehicle-catalogue/models", new { make = "Zeta Motors", name = "Z1", yearFrom = 2020 }));
        Assert.Contains("Z1", (await OkAsync(await http.GetAsync("/api/v1/garage/vehicle-catalogue"))).GetRawText());

        await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/doc-types", new { ownerKind = "VEHICLE", name = "Road permit", leadDays = 15 }));
        Assert.Contains("Road permit", (await OkAsync(await http.GetAsync("/api/v1/garage/doc-types"))).GetRawText());

        var starter = await OkAsync(await http.GetAsync("/api/v1/garage/starter-catalogue"));
        // A default JsonElement has ValueKind Undefined, so this only requires the starter
        // catalogue to return some JSON value; its content is not checked.
        Assert.NotEqual(System.Text.Json.JsonValueKind.Undefined, starter.ValueKind);
    }

    [Fact]
    public async Task Adding_a_make_that_was_switched_off_hands_that_make_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var make = (await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/vehicle-catalogue/makes", new { name = "Omega Cars" }))).GetProperty("id").GetGuid();
        await OkAsync(await http.PutAsJsonAsync($"/api/v1/garage/masters/vehicle-make/{make}/active", new { isActive = false }));
        // Adding the switched-off name again returns the existing make's id rather than a new one.
        var again = await OkAsync(await http.PostAsJsonAsync("/api/v1/garage/vehicle-catalogue/makes", new { name = "Omega Cars" }));
        Assert.Equal(make, again.GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task A_sale_of_more_than_the_stock_is_refused_when_the_stock_setting_blocks_it()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // MastersAsync creates the MAIN store that the sale draws from.
        await GarageJobSetup.MastersAsync(fixture, http);
        var customer = await GarageJobSetup.CustomerAsync(http, "Short sale customer");
        // The item is new and has no stock, so any positive quantity exceeds what MAIN holds.
        var item = await OkAsync(await http.PostAsJsonAsync("/api/v1/items", new { name = "Oil filter", baseUom = "PCS", vatCode = "SR5" }));
        await OkAsync(await http.PutAsJsonAsync("/api/v1/garage/stock-settings", new { mode = "BLOCK" }));
        // confirmWarnings is true, so a NEGATIVE_STOCK answer here is a refusal under BLOCK, not a
        // warning waiting to be confirmed.
        var sale = await http.PostAsJsonAsync("/api/v1/docs/SI/submit", new
        {
            partyId = customer, warehouseCode = "MAIN", confirmWarnings = true,
            lines = new[] { new { itemCode = item.GetProperty("code").GetString(), qty = 2, rate = 40 } },
        });
        Assert.Contains("NEGATIVE_STOCK", await sale.Content.ReadAsStringAsync());
    }
}
