/*
 * Checks through the HTTP API that a receipt's payment mode, reference and bank account reach its
 * row in the voucher register. The test creates the mode, the bank account and the customer,
 * submits the receipt, then finds its register row by document number.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.Docs;

/// <summary>
/// The voucher register (docs/register) through the Edge's routes: a receipt's payment mode, reference
/// and bank account, entered on the voucher, show on its register row.
/// </summary>
public sealed class VoucherRegisterTenderTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Unlike the Docs fixture's helper, this one always parses the body, so each call it wraps
    /// must return JSON.
    /// </summary>
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    [Fact]
    public async Task Receipt_register_row_shows_its_payment_mode_reference_and_bank_account()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/payment-modes", new { code = "CASH", name = "Cash", kind = "CASH", accountCode = "1000" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/bank-accounts", new { code = "ENBD", name = "Emirates NBD current", iban = "AE070331234567890123456" }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { code = "CUST1", name = "First customer", kind = "CUSTOMER" }));
        // @ref is serialised as ref, and the receipt gives no date.
        var rv = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/RV/submit", new
        {
            partyCode = "CUST1", amount = 40, modeCode = "CASH", @ref = "DEP-5521", bankAccountCode = "ENBD",
        }));

        var register = await OkAsync(await http.GetAsync("/api/v1/docs/register?type=RV"));
        // Single fails unless the register lists that document number exactly once.
        var row = register.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("docNo").GetString() == rv.GetProperty("docNo").GetString());
        Assert.Equal(("CASH", "DEP-5521", "ENBD"),
            (row.GetProperty("mode").GetString(), row.GetProperty("reference").GetString(), row.GetProperty("bankAccountCode").GetString()));
    }
}
