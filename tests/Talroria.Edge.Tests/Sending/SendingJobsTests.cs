/*
 * Runs every outbound sending job against one SendingFixture that all the tests share. Settings
 * saved by one test therefore persist into the next, so tests save the settings they depend on
 * before acting. The failure test puts the SMTP port back in a finally block. The outbound stub's
 * record of received requests only grows, so assertions either use Single on a path just one test
 * hits or take the Last entry. SellableItemAsync prepares the sales data and reuses it when it
 * already exists, so both sales tests can call it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Xunit;
using static Talroria.Edge.Tests.Sending.SendingFixture;

namespace Talroria.Edge.Tests.Sending;

/// <summary>
/// Each job that sends something out of the machine, from the Edge's routes to the stand-in that
/// takes it (stubs/mail, stubs/outbound), checked by what arrived there.
/// </summary>
public sealed class SendingJobsTests(SendingFixture f) : IClassFixture<SendingFixture>
{
    [Fact]
    public async Task Owner_digest_is_mailed_and_sent_through_the_whatsapp_crm()
    {
        // SMTP stays on the fixture port, and the CRM is enabled against the outbound stub with
        // its own key.
        await f.SaveSharingAsync(f.SmtpPort, whatsAppCrm: new { enabled = true, baseUrl = f.OutboundHttp, newApiKey = "crm-key-0123456789" });
        await OkAsync(await f.Http.PutAsJsonAsync("/api/v1/settings/owner-digest", new
        {
            enabled = false, sendTime = "21:00", emailTo = "owner@talroria.test", whatsAppTo = "+971501234567",
        }));

        // An e-mail recipient and a WhatsApp number are both set, so the send reports two
        // messages.
        var sent = await OkAsync(await f.Http.PostAsync("/api/v1/reports/owner-digest/send", null));
        Assert.Equal(2, sent.GetProperty("sent").GetInt32());

        var mail = await f.MailToAsync("owner@talroria.test");
        // The sender is the shop address saved in the SMTP settings.
        Assert.Equal(ShopMail, mail.From.Mailboxes.Single().Address);
        Assert.Contains("daily report", mail.Subject);
        // The CRM request records the API key it was sent with and the recipient inside its body.
        var crm = Assert.Single(await f.ReceivedAsync("/ext/v1/messages/text"));
        Assert.Equal("crm-key-0123456789", crm.GetProperty("apiKey").GetString());
        Assert.Equal("+971501234567", crm.GetProperty("body").GetProperty("to").GetString());
    }

    [Fact]
    public async Task Garage_crm_address_is_refused_unless_a_web_address_and_its_test_reaches_the_crm()
    {
        // A non-web scheme in the base URL is refused with 422 before anything is saved.
        var refused = await f.Http.PutAsJsonAsync("/api/v1/sharing/crm", new { enabled = true, baseUrl = "ftp://127.0.0.1/crm", apiKey = "garage-key-0123" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);

        // The base URL already ends in /ext/v1, so the connection test lands on /ext/v1/status at
        // the outbound stub.
        await OkAsync(await f.Http.PutAsJsonAsync("/api/v1/sharing/crm", new { enabled = true, baseUrl = f.OutboundHttp + "/ext/v1", apiKey = "garage-key-0123" }));
        var test = await OkAsync(await f.Http.PostAsync("/api/v1/sharing/crm/test", null));
        Assert.True(test.GetProperty("connected").GetBoolean(), test.GetRawText());
        // Last is used because the status path can collect several entries over the fixture's
        // life, and the newest carries this key.
        Assert.Equal("garage-key-0123", (await f.ReceivedAsync("/ext/v1/status")).Last().GetProperty("apiKey").GetString());
    }

    [Fact]
    public async Task Garage_daily_report_goes_out_by_email_and_by_webhook()
    {
        // The current sections are read and sent back unchanged, so only the schedule, recipients
        // and provider change.
        var state = await OkAsync(await f.Http.GetAsync("/api/v1/garage/daily-report"));
        var sections = state.GetProperty("settings").GetProperty("sections");
        await OkAsync(await f.Http.PutAsJsonAsync("/api/v1/garage/daily-report", new
        {
            settings = new
            {
                enabled = true, sendTime = "21:00", days = new[] { 1, 2, 3, 4, 5, 6, 7 }, sections,
                recipients = new[]
                {
                    new { id = Guid.NewGuid().ToString(), name = "Workshop owner", email = "garage-owner@talroria.test", whatsapp = "+971501234568",
                          lang = "en", channels = new[] { "EMAIL", "WHATSAPP_AUTO" }, showAmounts = true },
                },
                whatsappProvider = "WEBHOOK", webhookUrl = f.OutboundHttp + "/webhook",
            },
        }));

        // The manual send takes an empty body and uses the saved settings.
        await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/garage/daily-report/send", new { }));

        var mail = await f.MailToAsync("garage-owner@talroria.test");
        Assert.False(string.IsNullOrWhiteSpace(mail.HtmlBody ?? mail.TextBody));
        var hook = Assert.Single(await f.ReceivedAsync("/webhook"));
        // The webhook body carries the WhatsApp number without its leading plus sign.
        Assert.Equal("971501234568", hook.GetProperty("body").GetProperty("to").GetString());
        Assert.False(string.IsNullOrWhiteSpace(hook.GetProperty("body").GetProperty("text").GetString()));
    }

    [Fact]
    public async Task Sign_in_code_is_mailed_and_sets_a_new_password()
    {
        // The policy is edited as a JsonNode so that only emailResetEnabled changes and every
        // other field keeps its value.
        var policy = (await OkAsync(await f.Http.GetAsync("/api/v1/settings/auth-policy"))).GetRawText();
        var on = System.Text.Json.Nodes.JsonNode.Parse(policy)!;
        on["emailResetEnabled"] = true;
        await OkAsync(await f.Http.PutAsJsonAsync("/api/v1/settings/auth-policy", on));
        // The role is created first, because the new user names it in roleNames.
        await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/users/roles", new { name = "Mail clerks", permissions = new[] { "pos.create" } }));
        await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/users", new
        {
            username = "mailclerk", fullName = "Mail Clerk", password = "Clerk-pass-1", roleNames = new[] { "Mail clerks" }, email = "clerk@talroria.test",
        }));

        await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/auth/email-reset/request", new { username = "mailclerk" }));

        var mail = await f.MailToAsync("clerk@talroria.test");
        // The code is the first standalone eight-digit number in the mail's text part.
        var code = Regex.Match(mail.TextBody, @"\b\d{8}\b").Value;
        await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/auth/email-reset/confirm", new { username = "mailclerk", code, newPassword = "Clerk-pass-2" }));
        // The old password is refused; the new one passes the password check (the trial's one desktop seat may then be taken).
        using var anon = f.Factory.CreateClient();
        // A fresh client carries no bearer header, so this login depends only on the credentials
        // given.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/v1/auth/login", new AuthLoginRequest("mailclerk", "Clerk-pass-1", "DESKTOP"))).StatusCode);
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/v1/auth/login", new AuthLoginRequest("mailclerk", "Clerk-pass-2", "DESKTOP"))).StatusCode);
    }

    [Fact]
    public async Task Update_check_offers_the_published_build_stages_it_checked_and_the_client_check_offers_its_own()
    {
        // The files are random bytes, so the byte-for-byte check below proves the staged copy came
        // from this package. The outbound stub was started with this folder as its packages
        // directory.
        var server = Path.Combine(f.PackagesDir, "garage-windows-server-99.0.0.exe");
        await File.WriteAllBytesAsync(server, RandomNumberGenerator.GetBytes(40_000));
        await File.WriteAllBytesAsync(Path.Combine(f.PackagesDir, "garage-windows-client-99.0.1.exe"), RandomNumberGenerator.GetBytes(30_000));

        // refresh=true asks for a fresh catalog read rather than any earlier answer.
        var status = await OkAsync(await f.Http.GetAsync("/api/v1/update/status?refresh=true"));
        Assert.Equal("99.0.0", status.GetProperty("latestVersion").GetString());
        Assert.True(status.GetProperty("updateAvailable").GetBoolean(), status.GetRawText());

        var staged = await OkAsync(await f.Http.PostAsync("/api/v1/update/download", null));
        Assert.True(staged.GetProperty("staged").GetBoolean(), staged.GetRawText());
        var file = Path.Combine(f.StagingDir, staged.GetProperty("fileName").GetString()!);
        // The staged file must match the published server package exactly.
        Assert.Equal(await File.ReadAllBytesAsync(server), await File.ReadAllBytesAsync(file));

        // An unauthenticated client reports an older current version. The answer must offer the
        // client package, linked under the outbound stub's HTTPS address.
        var client = await OkAsync(await f.Factory.CreateClient().GetAsync("/updatez/client?currentVersion=2.4.1&refresh=true"));
        Assert.Equal("99.0.1", client.GetProperty("latestVersion").GetString());
        Assert.StartsWith(f.OutboundHttps + "/packages/garage-windows-client-99.0.1.exe", client.GetProperty("url").GetString());
    }

    [Fact]
    public async Task Mail_to_a_port_where_no_server_listens_is_marked_failed()
    {
        try
        {
            // SMTP is pointed at port 1, where the test expects no server to listen. The finally
            // block restores the fixture port for later tests.
            await f.SaveSharingAsync(1);
            await OkAsync(await f.Http.PutAsJsonAsync("/api/v1/settings/owner-digest", new { enabled = false, sendTime = "21:00", emailTo = "nobody@talroria.test" }));
            var sent = await OkAsync(await f.Http.PostAsync("/api/v1/reports/owner-digest/send", null));
            // One recipient fails, and its note starts with that address followed by a colon.
            Assert.Equal(1, sent.GetProperty("failed").GetInt32());
            Assert.StartsWith("nobody@talroria.test: ", sent.GetProperty("notes")[0].GetString());
        }
        finally { await f.SaveSharingAsync(f.SmtpPort); }
    }

    /// <summary>What a company enters before it sells: the chart slots, a tax code, a store, an item and a customer.</summary>
    private async Task<string> SellableItemAsync()
    {
        // The direct database work goes through the Edge's own data source, taken from the
        // factory's services.
        await using (var c = await f.Factory.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
        {
            // Works on the first company by id.
            var company = await c.ExecuteScalarAsync<Guid>("SELECT id FROM company ORDER BY id LIMIT 1");
            await c.ExecuteAsync("UPDATE company SET trn = '100234567800003', emirate_code = 'DU' WHERE id = @company", new { company });
            // Each account type is inserted only if the company has no non-deleted account of that
            // type, so repeat calls add nothing.
            foreach (var (code, type, root) in new[] { ("1110", "Cash", "ASSET"), ("1130", "Receivable", "ASSET"), ("1200", "Inventory", "ASSET"),
                ("2310", "VatOutput", "LIABILITY"), ("4100", "Sales", "INCOME"), ("4110", "SalesReturns", "INCOME"), ("4990", "RoundingDiff", "INCOME"), ("5100", "CostOfSales", "EXPENSE") })
                await c.ExecuteAsync("""
                    INSERT INTO account (company_id, code, name, root, is_group, account_type, is_active)
                    SELECT @company, @code, @type, @root, false, @type, true
                    WHERE NOT EXISTS (SELECT 1 FROM account WHERE company_id = @company AND account_type = @type AND NOT is_deleted)
                    """, new { company, code, type, root });
            // Sets a POS PIN hash for the admin user.
            await c.ExecuteAsync("UPDATE app_user SET pos_pin_hash = @h WHERE username = @u", new { h = PasswordHasher.Hash("2468", 1024, 1, 1), u = EdgeFixture.AdminUser });
        }
        // Once the item exists, its code is returned and the setup below is skipped, so a second
        // caller reuses the first one's data.
        var existing = await f.Http.GetAsync("/api/v1/items?q=Courier%20bag");
        if (existing.IsSuccessStatusCode && (await OkAsync(existing)).EnumerateArray().FirstOrDefault() is { ValueKind: JsonValueKind.Object } found)
            return found.GetProperty("code").GetString()!;
        await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/tax-codes", new { code = "SND5", name = "Standard 5% (sending)", kind = "SR", rate = 5, vatBoxSale = 1, vatBoxPurchase = 9 }));
        await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/warehouses", new { code = "SNDW", name = "Sending store" }));
        // Numbering responses are not checked, so a failing post here does not stop the setup.
        foreach (var docType in new[] { "SI", "POS" })
            await f.Http.PostAsJsonAsync("/api/v1/settings/numbering", new { docType, prefix = docType + "-" });
        await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/parties", new { code = "SND01", name = "Noor Couriers", kind = "CUSTOMER", creditDays = 30 }));
        // The item uses the tax code created above, so its sales are taxed at 5%.
        var item = await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/items", new { name = "Courier bag", baseUom = "PCS", vatCode = "SND5", minPrice = 10 }));
        return item.GetProperty("code").GetString()!;
    }

    [Fact]
    public async Task Posted_invoice_is_shared_by_email_with_its_pdf()
    {
        var itemCode = await SellableItemAsync();
        await f.SaveSharingAsync(f.SmtpPort, events: [new { eventType = "INVOICE_SUBMIT", enabled = true, emailTo = "accounts@noor.test" }]);
        var sale = await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/docs/si/submit", new
        {
            partyCode = "SND01", warehouseCode = "SNDW", date = DateTime.Today.ToString("yyyy-MM-dd"),
            lines = new[] { new { itemCode, qty = 2, rate = 10 } },
        }));
        var docNo = sale.GetProperty("docNo").GetString();

        // Submitting the invoice queues a share for the configured recipient. The test finds that
        // queued row by its recipient and dispatches it explicitly.
        var logs = await OkAsync(await f.Http.GetAsync("/api/v1/sharing/logs?status=QUEUED"));
        var row = logs.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("to").GetString() == "accounts@noor.test");
        var sent = await OkAsync(await f.Http.PostAsJsonAsync($"/api/v1/sharing/logs/{row.GetProperty("id").GetGuid()}/dispatch", new { }));
        Assert.Equal("SENT", sent.GetProperty("status").GetString());

        var mail = await f.MailToAsync("accounts@noor.test");
        Assert.Equal("Invoice " + docNo, mail.Subject);
        // Exactly one MIME part is attached. It is decoded into memory and must begin with %PDF.
        var pdf = Assert.Single(mail.Attachments.OfType<MimeKit.MimePart>());
        using var bytes = new MemoryStream();
        await pdf.Content.DecodeToAsync(bytes);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(bytes.ToArray(), 0, 4));
    }

    [Fact]
    public async Task Pos_receipt_is_emailed()
    {
        var itemCode = await SellableItemAsync();
        var shift = await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/pos/shifts/open", new { terminal = "TILL-MAIL", openingFloat = 100 }));
        // The payment covers one unit at rate 10 plus 5% tax: 10 + 0.5 = 10.5.
        var sale = await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/pos/sales", new
        {
            shiftId = shift.GetProperty("shiftId").GetGuid(), clientRef = "MAIL-SALE-1",
            lines = new[] { new { itemCode, qty = 1, rate = 10 } },
            payments = new[] { new { mode = "CASH", amount = 10.5 } },
        }));
        var docNo = sale.GetProperty("docNo").GetString();
        // The receipt lookup turns the sale's document number into the docId the e-mail route
        // needs.
        var receipt = await OkAsync(await f.Http.GetAsync($"/api/v1/pos/receipts/lookup?docNo={docNo}"));

        var sent = await OkAsync(await f.Http.PostAsJsonAsync($"/api/v1/pos/receipts/{receipt.GetProperty("docId").GetGuid()}/email", new { to = "walkin@talroria.test" }));
        Assert.Equal("SENT", sent.GetProperty("status").GetString());

        var mail = await f.MailToAsync("walkin@talroria.test");
        // The subject only has to start with "Receipt" and the document number, and the number
        // must also appear in the text body.
        Assert.StartsWith("Receipt " + docNo, mail.Subject);
        Assert.Contains(docNo!, mail.TextBody);
    }
}
