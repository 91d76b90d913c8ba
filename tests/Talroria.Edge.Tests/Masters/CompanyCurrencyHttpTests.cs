/*
 * Drives the company profile, tax identity, currency and exchange-rate routes over HTTP with a
 * signed-in client from the shared EdgeFixture, and checks what each write reads back. OkAsync
 * fails the test on any non-success answer and otherwise returns the parsed JSON. The profile is
 * saved before the tax identity is read, because that read-back expects the trn the profile
 * carried.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.Masters;

/// <summary>
/// The company screens through the Edge's routes: its profile and tax identity are saved and read
/// back, and a foreign currency is added with a dated rate the latest-rate lookup then answers.
/// </summary>
public sealed class CompanyCurrencyHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Reads the body as text before asserting, so a failed call reports its status, request
    /// address and body. Clone detaches the root element from the parsed document so callers can
    /// keep it.
    /// </summary>
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    [Fact]
    public async Task Company_profile_and_tax_identity_are_saved_and_read_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PutAsJsonAsync("/api/v1/company/profile", new
        {
            name = "Falcon Trading", legalName = "Falcon Trading LLC", trn = "100000000000003", country = "ae",
            baseCurrency = "AED", fiscalStart = 4, city = "Dubai", emirateCode = "Dubai",
        }));
        var p = await OkAsync(await http.GetAsync("/api/v1/company/profile"));
        Assert.Equal("Falcon Trading LLC", p.GetProperty("legalName").GetString());
        Assert.Equal(4, p.GetProperty("fiscalStart").GetInt32());
        Assert.Equal("Dubai", p.GetProperty("city").GetString());

        // The agent name is sent with spaces at both ends, and the read below expects them
        // trimmed.
        var saved = await OkAsync(await http.PutAsJsonAsync("/api/v1/company/tax-identity", new { tan = "TAN-42", taxAgentName = " Ledger Agents " }));
        Assert.Equal("TAN-42", saved.GetProperty("stored").GetProperty("tan").GetString());
        var read = await OkAsync(await http.GetAsync("/api/v1/company/tax-identity"));
        Assert.Equal("Ledger Agents", read.GetProperty("stored").GetProperty("taxAgentName").GetString());
        Assert.Equal("100000000000003", read.GetProperty("trn").GetString());

        // A fiscal start of 13 must be refused, where 4 was accepted above.
        var refused = await http.PutAsJsonAsync("/api/v1/company/profile", new { name = "X", fiscalStart = 13 });
        Assert.False(refused.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Foreign_currency_gets_a_rate_the_latest_lookup_answers()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The code is sent in lower case, and the list below expects it back as USD.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/currencies", new { code = "usd", name = "US Dollar", symbol = "$", decimals = 2 }));
        var list = await OkAsync(await http.GetAsync("/api/v1/currencies?status=active"));
        Assert.Contains(list.EnumerateArray(), c => c.GetProperty("code").GetString() == "USD");

        await OkAsync(await http.PostAsJsonAsync("/api/v1/fx-rates", new { currency = "USD", rate = 3.6725, rateDate = "2026-01-05" }));
        // The only USD rate is dated before asOf, so the lookup answers with that rate and its
        // date.
        var latest = await OkAsync(await http.GetAsync("/api/v1/fx-rates/latest?currency=USD&asOf=2026-02-01"));
        Assert.Equal(3.6725m, latest.GetProperty("rate").GetDecimal());
        Assert.Equal("2026-01-05", latest.GetProperty("rateDate").GetString());
        // An asOf one day before the rate's date has no rate on or before it, so the lookup must
        // fail.
        var before = await http.GetAsync("/api/v1/fx-rates/latest?currency=USD&asOf=2026-01-04");
        Assert.False(before.IsSuccessStatusCode);
    }
}
