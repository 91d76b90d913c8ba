/*
 * Drives the Edge through SendingFixture's signed-in HTTP client, then checks what actually
 * arrived. The mail stub stores each message as a file, which MailToAsync polls for. The outbound
 * stub records each request, which ReceivedAsync reads back. Both tests share one fixture
 * instance, so settings saved by one stay in place for the other. The assertion that exactly one
 * file message arrived relies on no other test here posting to that path.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static Talroria.Edge.Tests.Sending.SendingFixture;

namespace Talroria.Edge.Tests.Sending;

/// <summary>
/// The owner's digest by e-mail and a completed service visit's report through the WhatsApp CRM, from the
/// Edge's routes to the stand-ins of stubs/, checked by what arrived there.
/// </summary>
public sealed class DigestAndVisitReportTests(SendingFixture f) : IClassFixture<SendingFixture>
{
    [Fact]
    public async Task Owner_digest_mail_carries_a_text_part_and_an_html_part()
    {
        // Only an e-mail recipient is saved before the manual send, so the mail stub is the only
        // expected target.
        await OkAsync(await f.Http.PutAsJsonAsync("/api/v1/settings/owner-digest", new { enabled = false, sendTime = "21:00", emailTo = "digest-owner@talroria.test" }));

        await OkAsync(await f.Http.PostAsync("/api/v1/reports/owner-digest/send", null));

        // Polls the mail folder, at most a hundred times with 100 ms gaps, until a message
        // addressed to this recipient appears.
        var mail = await f.MailToAsync("digest-owner@talroria.test");
        Assert.False(string.IsNullOrWhiteSpace(mail.TextBody));
        // The plain-text part must hold no HTML markup, while the HTML part must start with a div.
        Assert.DoesNotContain("<div", mail.TextBody);
        Assert.StartsWith("<div", mail.HtmlBody);
    }

    [Fact]
    public async Task Completed_visit_sends_its_service_report_file_through_the_crm()
    {
        // Sharing is saved with SMTP on the fixture's port and the CRM pointed at the outbound
        // stub's HTTP address with a new API key.
        var sharing = await OkAsync(await f.Http.PutAsJsonAsync("/api/v1/settings/sharing", new
        {
            smtp = new { enabled = true, host = "127.0.0.1", port = f.SmtpPort, enableSsl = false, fromEmail = ShopMail },
            whatsAppCrm = new { enabled = true, baseUrl = f.OutboundHttp, newApiKey = "crm-key-visit-0123" },
        }));
        // Both the save response and a fresh read report hasApiKey true, so the key was stored.
        Assert.True(sharing.GetProperty("whatsAppCrm").GetProperty("hasApiKey").GetBoolean());
        Assert.True((await OkAsync(await f.Http.GetAsync("/api/v1/settings/sharing"))).GetProperty("whatsAppCrm").GetProperty("hasApiKey").GetBoolean());

        // The service-contract settings are read and edited as a JsonNode, then written back
        // whole, so fields the test does not touch keep their values.
        var settings = JsonNode.Parse((await OkAsync(await f.Http.GetAsync("/api/v1/service-contracts/settings"))).GetRawText())!;
        settings["completionMessage"] = true;
        settings["attachServiceReport"] = true;
        await OkAsync(await f.Http.PutAsJsonAsync("/api/v1/service-contracts/settings", settings));
        // The party's phone number is where the CRM is later expected to send the report file.
        var party = await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/parties", new { name = "Marina Heights", kind = "CUSTOMER", phone = "+971501234570" }));
        var item = await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/items",
            new { name = "Chiller service visit", baseUom = "NOS", vatCode = "SR5", itemType = "SERVICE", salesRate = 100 }));
        // The contract starts today and has a DAILY service, so today's date range should hold a
        // visit once the contract is active.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var contract = await OkAsync(await f.Http.PostAsJsonAsync("/api/v1/service-contracts/contracts", new
        {
            partyId = party.GetProperty("id").GetGuid(), title = "Chiller care", startDate = today, endDate = DateTime.Today.AddMonths(6).ToString("yyyy-MM-dd"),
            billingFrequency = "MONTHLY", billingTiming = "ADVANCE", billingBasis = "FIXED",
            services = new[] { new { itemCode = item.GetProperty("code").GetString(), description = "Chiller service", freqKind = "DAILY", intervalN = 1, visitTime = "09:00", monthlyFee = 600 } },
        }));
        var id = contract.GetProperty("id").GetGuid();
        // Activation comes before the visit query, and the query takes the first visit returned
        // for today.
        await OkAsync(await f.Http.PostAsync($"/api/v1/service-contracts/contracts/{id}/activate", null));
        var visits = await OkAsync(await f.Http.GetAsync($"/api/v1/service-contracts/visits?contractId={id}&from={today}&to={today}"));
        // The visit list is accepted either as a bare array or as an object with a visits
        // property.
        var visitId = (visits.ValueKind == JsonValueKind.Array ? visits : visits.GetProperty("visits")).EnumerateArray().First().GetProperty("id").GetGuid();

        // Completing the visit, with completion message and report attachment both switched on, is
        // what triggers the file send.
        await OkAsync(await f.Http.PostAsJsonAsync($"/api/v1/service-contracts/visits/{visitId}/complete", new { remarks = "Coils cleaned", signedBy = "Site manager", rating = 5 }));

        // Exactly one request may have reached the CRM file route. Its body holds to, fileName and
        // base64.
        var file = Assert.Single(await f.ReceivedAsync("/ext/v1/messages/file")).GetProperty("body");
        Assert.Equal("+971501234570", file.GetProperty("to").GetString());
        Assert.EndsWith(".pdf", file.GetProperty("fileName").GetString());
        // The base64 content is decoded, and its first four bytes must be the PDF signature %PDF.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(file.GetProperty("base64").GetString()!), 0, 4));
    }
}
