/*
 * Each test replays a body the tool recorded: Sent picks the first recorded body for a route that
 * contains a marker, and Post sends it through a desktop HttpClient from MigrateEdge carrying the
 * recorded import header. The result is read back with a GET, located with Find and compared field
 * by field with Same. Prerequisites go through Ensure, which tolerates an existing record, while
 * the route under test goes through Created, which demands a 2xx. Nothing is deleted afterwards,
 * so records from one test or an earlier run stay on the shared Edge.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Talroria.Migrate.Tests;

/// <summary>
/// One test per Edge route the tool writes to: the body the tool's own code built and serialised (recorded by
/// <see cref="ToolRequests"/>) goes to the started Edge, signed in with a seat the trial has, and the Edge must
/// store what was sent. Each test creates only the masters it needs and accepts one that already exists.
/// </summary>
public sealed class EdgeRouteTests : IClassFixture<ToolRequests>, IClassFixture<MigrateEdge>
{
    private readonly ToolRequests _tool;
    private readonly MigrateEdge _edge;

    public EdgeRouteTests(ToolRequests tool, MigrateEdge edge) { _tool = tool; _edge = edge; }

    /// <summary>A DESKTOP session carrying the headers the tool sends.</summary>
    private async Task<HttpClient> Desktop()
    {
        var http = await _edge.DesktopClientAsync();
        // Every request on this client carries the import header the tool recorded.
        http.DefaultRequestHeaders.Add("X-Talroria-Import", _tool.Recorded.ImportHeader);
        return http;
    }

    /// <summary>
    /// First throws if no recorded body for the path holds the marker; the match is ordinal and
    /// case-sensitive, and a marker quoted like "\"KG\"" matches a whole JSON string rather than
    /// part of a longer code.
    /// </summary>
    private string Sent(string path, string contains) => _tool.Recorded.Bodies(path).First(b => b.Contains(contains, StringComparison.Ordinal));

    private static async Task<(int Status, JsonNode? Body, string Raw)> Post(HttpClient http, string path, string body)
    {
        using var r = await http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));
        string raw = await r.Content.ReadAsStringAsync();
        // An empty body yields a null node, so a 204 answer still parses; any non-empty answer
        // must be JSON or Parse throws.
        return ((int)r.StatusCode, raw.Length > 0 ? JsonNode.Parse(raw) : null, raw);
    }

    /// <summary>Posts a prerequisite; one that already exists is fine.</summary>
    private static async Task Ensure(HttpClient http, string path, string body)
    {
        var (status, _, raw) = await Post(http, path, body);
        // Passes on 2xx, on 409, or on any status whose body mentions "exist" or "already" in any
        // case; a 400 reading "Code already used", for example, passes.
        Assert.True(status is >= 200 and < 300 or 409 || raw.Contains("exist", StringComparison.OrdinalIgnoreCase) || raw.Contains("already", StringComparison.OrdinalIgnoreCase), $"{path} {body} -> {status} {raw}");
    }

    private static async Task Created(HttpClient http, string path, string body)
    {
        var (status, _, raw) = await Post(http, path, body);
        Assert.True(status is >= 200 and < 300, $"{path} {body} -> {status} {raw}");
    }

    private async Task TaxCode(HttpClient http, string code, string kind, decimal rate)
    {
        // The tax code is posted only when the list lacks it, and even then through Ensure.
        var list = JsonNode.Parse(await http.GetStringAsync("tax-codes"));
        if (Find(list, code) is null)
            await Ensure(http, "tax-codes", new JsonObject { ["code"] = code, ["name"] = code, ["kind"] = kind, ["rate"] = rate }.ToJsonString());
    }

    private async Task Accounts(HttpClient http, params string[] codes)
    {
        // Each account body comes from the recording, found by its compact "code":"…" pair, so the
        // recording must be serialised without spaces there.
        foreach (var code in codes) await Ensure(http, "accounts", Sent("accounts", "\"code\":\"" + code + "\""));
    }

    /// <summary>The element with this code in the answer's first list that holds one.</summary>
    private static JsonNode? Find(JsonNode? body, string code)
    {
        // A top-level array is searched itself; an object contributes each property value that is
        // an array, in property order; anything else gives nothing. For {"units":[…],"items":[…]}
        // both lists are searched, units first.
        IEnumerable<JsonArray> lists = body is JsonArray a ? [a] : (body as JsonObject)?.Select(p => p.Value).OfType<JsonArray>() ?? [];
        // Codes match case-insensitively, and elements without a code are passed over.
        return lists.SelectMany(l => l).FirstOrDefault(n => string.Equals(n?["code"]?.ToString(), code, StringComparison.OrdinalIgnoreCase));
    }

    private static void Same(JsonNode? stored, string field, object expected)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string want = Convert.ToString(expected, inv)!, got = stored?[field]?.ToString() ?? "";
        // Both sides are compared as decimals when both parse, so expected 3 matches stored
        // "3.000"; otherwise as text ignoring case, so expected true, which the invariant culture
        // writes as "True", matches stored "true". A missing field becomes "" and fails any
        // non-empty expectation.
        bool same = decimal.TryParse(got, inv, out var g) && decimal.TryParse(want, inv, out var w) ? g == w : string.Equals(got, want, StringComparison.OrdinalIgnoreCase);
        Assert.True(same, $"{field}: expected {want}, stored {stored?.ToJsonString()}");
    }

    [Fact]
    public async Task Fiscal_year()
    {
        using var http = await Desktop();
        await Created(http, "settings/fiscal-years", Sent("settings/fiscal-years", "FY2019"));
        // The year is found by name in settings/masters; StartsWith lets the stored dates carry a
        // time part.
        var year = (JsonNode.Parse(await http.GetStringAsync("settings/masters"))!["fiscalYears"] as JsonArray)!.FirstOrDefault(y => y?["name"]?.ToString() == "FY2019");
        Assert.True(year?["starts"]?.ToString().StartsWith("2019-01-01") == true && year["ends"]!.ToString().StartsWith("2019-12-31"), year?.ToJsonString());
    }

    [Fact]
    public async Task Unit_of_measure()
    {
        using var http = await Desktop();
        // The unit goes through Ensure, so an existing KG passes; decimals is then read from the
        // stored unit.
        await Ensure(http, "items/masters/uom", Sent("items/masters/uom", "\"KG\""));
        var uom = Find(JsonNode.Parse(await http.GetStringAsync("items/masters")), "KG");
        Same(uom, "decimals", 3);
    }

    [Fact]
    public async Task Account()
    {
        using var http = await Desktop();
        // Accounts EG10 and EG27 are ensured from the same recording before EL1 is created.
        await Accounts(http, "EG10", "EG27");
        await Created(http, "accounts", Sent("accounts", "\"code\":\"EL1\""));
        var account = Find(JsonNode.Parse(await http.GetStringAsync("accounts")), "EL1");
        Same(account, "name", "Cash");
        Same(account, "root", "ASSET");
    }

    [Fact]
    public async Task Payment_mode()
    {
        using var http = await Desktop();
        // EL1 must exist because the stored mode is expected to point at it through accountCode.
        await Accounts(http, "EG10", "EG27", "EL1");
        await Created(http, "payment-modes", Sent("payment-modes", "\"EM1\""));
        var mode = Find(JsonNode.Parse(await http.GetStringAsync("payment-modes")), "EM1");
        Same(mode, "kind", "CASH");
        Same(mode, "accountCode", "EL1");
    }

    [Fact]
    public async Task Bank_account()
    {
        using var http = await Desktop();
        // EL2 is ensured first; the bank record read back must name it as glAccountCode.
        await Accounts(http, "EG10", "EG28", "EL2");
        await Created(http, "settings/bank-accounts", Sent("settings/bank-accounts", "EMB2"));
        var bank = Find(JsonNode.Parse(await http.GetStringAsync("settings/masters")), "EMB2");
        Same(bank, "name", "Emirates Bank Current");
        Same(bank, "glAccountCode", "EL2");
    }

    [Fact]
    public async Task Reverse_charge_category()
    {
        using var http = await Desktop();
        // The category's tax code, RCM, is made first when missing.
        await TaxCode(http, "RCM", "RCM", 5m);
        await Created(http, "settings/rcm-categories", Sent("settings/rcm-categories", "SELMETIX_RC"));
        var category = Find(JsonNode.Parse(await http.GetStringAsync("settings/rcm-categories")), "SELMETIX_RC");
        Same(category, "legalRef", "Selmetix Rev Charge purchase lines");
        Same(category, "appliesSales", true);
        Same(category, "appliesPurchase", false);
        Same(category, "taxCode", "RCM");
    }

    [Fact]
    public async Task Party()
    {
        using var http = await Desktop();
        await Created(http, "parties", Sent("parties", "ALNOOR"));
        var party = Find(JsonNode.Parse(await http.GetStringAsync("parties?kind=CUSTOMER")), "ALNOOR");
        Same(party, "trn", "100345678900003");
        Same(party, "creditDays", 30);
    }

    [Fact]
    public async Task Item()
    {
        using var http = await Desktop();
        await TaxCode(http, "SR5", "SR", 5m);
        // The item needs tax code SR5 and both units it uses, PCS as base and BOX.
        foreach (var uom in new[] { "\"PCS\"", "\"BOX\"" }) await Ensure(http, "items/masters/uom", Sent("items/masters/uom", uom));
        await Created(http, "items", Sent("items", "BOLT-M10"));
        var item = Find(JsonNode.Parse(await http.GetStringAsync("items")), "BOLT-M10");
        Same(item, "baseUom", "PCS");
        Same(item, "vatCode", "SR5");
        Same(item, "minimumStock", 50);
        // BOX must be stored with factor 12; the decimal cast throws if factor is not a number.
        Assert.Contains(item!["uoms"]!.AsArray(), u => u?["code"]?.ToString() == "BOX" && (decimal)u["factor"]! == 12m);
    }

    [Fact]
    public async Task Document_submit()
    {
        // Everything a sale needs is set up first: tax code, units, item, customer, accounts,
        // fiscal year, company profile, warehouse, posting roles and numbering.
        using var http = await Desktop();
        await TaxCode(http, "SR5", "SR", 5m);
        foreach (var uom in new[] { "\"PCS\"", "\"BOX\"" }) await Ensure(http, "items/masters/uom", Sent("items/masters/uom", uom));
        await Ensure(http, "items", Sent("items", "BOLT-M10"));
        await Ensure(http, "parties", Sent("parties", "ALNOOR"));
        await Accounts(http, "EG12", "EL3");
        await Ensure(http, "settings/fiscal-years", Sent("settings/fiscal-years", "FY2024"));
        // The user's own company details and warehouse, which the tool does not send.
        using (var profile = await http.PutAsync("company/profile", new StringContent(new JsonObject { ["name"] = "Sahara Building Materials LLC", ["trn"] = "100234567800003" }.ToJsonString(), Encoding.UTF8, "application/json")))
            Assert.True(profile.IsSuccessStatusCode, await profile.Content.ReadAsStringAsync());
        // The MAIN warehouse goes through Ensure, so one left by an earlier run passes.
        await Ensure(http, "warehouses", new JsonObject { ["code"] = "MAIN", ["name"] = "Main store", ["type"] = "MAIN", ["allowNegative"] = true }.ToJsonString());
        // The posting roles of a sale, from the standard chart, where this install has none yet.
        string chart = await http.GetStringAsync("accounts");
        // The chart is fetched once; a role is added only when no account text carries
        // "accountType":"<type>" in that compact form, and the closing quote keeps a type such as
        // "SalesReturn" from counting as "Sales".
        foreach (var (code, root, type) in new[] { ("1200", "ASSET", "Receivable"), ("4000", "INCOME", "Sales"), ("2200", "LIABILITY", "VatOutput"), ("1300", "ASSET", "Inventory"), ("5000", "EXPENSE", "COGS") })
            if (!chart.Contains("\"accountType\":\"" + type + "\"", StringComparison.OrdinalIgnoreCase))
                await Ensure(http, "accounts", new JsonObject { ["code"] = code, ["name"] = type, ["root"] = root, ["accountType"] = type }.ToJsonString());
        // Numbering for SI is added only when the masters text has no "docType":"SI" pair.
        if (!(await http.GetStringAsync("settings/masters")).Contains("\"docType\":\"SI\""))
            await Ensure(http, "settings/numbering", new JsonObject { ["docType"] = "SI", ["prefix"] = "SI" }.ToJsonString());
        var (status, answer, raw) = await Post(http, "docs/SI/submit", Sent("docs/SI/submit", "\"SI-1\""));
        Assert.True(status is >= 200 and < 300, raw);
        var doc = JsonNode.Parse(await http.GetStringAsync("docs/" + answer!["docId"]));
        // The party, the item and the LPO-77 reference must all appear somewhere in the stored
        // document's JSON.
        Assert.True(doc!.ToJsonString().Contains("ALNOOR") && doc.ToJsonString().Contains("BOLT-M10") && doc.ToJsonString().Contains("LPO-77"), doc.ToJsonString());
        // grandTotal is compared as a decimal, so a stored 105.00 also passes.
        Same(doc, "grandTotal", 105);
    }

    [Fact]
    public async Task Legacy_map_upsert_and_lookup()
    {
        using var http = await Desktop();
        string upsert = Sent("migration/map/upsert", "\"tbl_Unit\"");
        await Created(http, "migration/map/upsert", upsert);
        var (status, found, raw) = await Post(http, "migration/map/lookup", Sent("migration/map/lookup", "\"tbl_Unit\""));
        Assert.True(status == 200, raw);
        var sent = JsonNode.Parse(upsert)!["items"]!.AsArray();
        // The lookup must return exactly as many entries as were upserted, and each sent item must
        // come back CREATED with the same sourceId, contentHash and entityId.
        Assert.Equal(sent.Count, found!.AsArray().Count);
        foreach (var item in sent)
            Assert.Contains(found.AsArray(), f => f!["sourceId"]!.ToString() == item!["sourceId"]!.ToString() && f["status"]!.ToString() == "CREATED"
                && f["contentHash"]!.ToString() == item["contentHash"]!.ToString() && f["entityId"]!.ToString() == item["entityId"]!.ToString());
    }

    [Fact]
    public async Task Exception_intake()
    {
        using var http = await Desktop();
        string body = Sent("migration/exceptions/intake", "\"SI-2\"");
        await Created(http, "migration/exceptions/intake", body);
        var list = JsonNode.Parse(await http.GetStringAsync("migration/exceptions?q=SI-2"))!["items"]!.AsArray();
        var stored = list.First(n => n?["sourceNumber"]?.ToString() == "SI-2");
        Same(stored, "docType", "SI");
        // The expected reason code is the one in the first item of the sent body.
        Same(stored, "reasonCode", JsonNode.Parse(body)!["items"]![0]!["reasonCode"]!.ToString());
        var one = JsonNode.Parse(await http.GetStringAsync("migration/exceptions/" + stored!["id"]));
        // The detail fetched by id must contain the sent batchRef somewhere in its JSON.
        Assert.True(one!.ToJsonString().Contains(JsonNode.Parse(body)!["items"]![0]!["batchRef"]!.ToString()), one.ToJsonString());
    }

    [Fact]
    public async Task Legacy_archive_ingest()
    {
        using var http = await Desktop();
        var (status, answer, raw) = await Post(http, "migration/archive/ingest", Sent("migration/archive/ingest", "\"tbl_Company\""));
        Assert.True(status == 200, raw);
        // The ingested company row must be findable by table and text search, with its address in
        // the result.
        var found = await http.GetStringAsync("migration/archive/search?table=tbl_Company&q=Sahara");
        Assert.Contains("Industrial Area 4, Sharjah", found);
    }
}
