/*
 * Drives three field and sync flows end to end over HTTP against the shared EdgeFixture, using the
 * success-checking OkAsync imported statically from ServiceContractHttpTests. A van store is
 * created and then a session is opened on it by device key, found again through the
 * current-session route, and closed. A registered device pulls the change log from cursor zero and
 * acknowledges the cursor it got back. A device outbox receipt is saved and then must show up in
 * the diagnostics archive.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Talroria.Edge.Tests.ContractJobs.ServiceContractHttpTests;

namespace Talroria.Edge.Tests.ContractJobs;

/// <summary>
/// The van session (a salesperson's device opens a session on a van store, which then shows as current, and closes it
/// with the counted cash) and the sync pull (a registered device pulls the company's changes and acknowledges them).
/// </summary>
public sealed class FieldAndSyncHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Van_session_is_opened_on_a_device_and_closed()
    {
        // Each test signs in its own client from the class fixture and disposes it when the test
        // ends.
        using var http = await fixture.CreateSignedInClientAsync();
        // The store is created with type VAN first, because the session names it by code as its
        // van store.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "VAN1", name = "Van one", type = "VAN" }));
        var opened = await OkAsync(await http.PostAsJsonAsync("/api/v1/field/sessions/open",
            new { deviceKey = "tablet-0001", vanWarehouseCode = "VAN1", openingCash = 200 }));
        // The open response nests the session object, so the id and status are read from inside
        // it.
        var id = opened.GetProperty("session").GetProperty("id").GetGuid();
        Assert.Equal("OPEN", opened.GetProperty("session").GetProperty("status").GetString());

        var current = await OkAsync(await http.GetAsync("/api/v1/field/sessions/current?deviceKey=tablet-0001"));
        // Matching the id in the raw JSON keeps the check independent of how the current-session
        // response is shaped.
        Assert.Contains(id.ToString(), current.GetRawText());
        // Counting the same 200 that was opened with means the closing cash carries no difference.
        var closed = await OkAsync(await http.PostAsJsonAsync($"/api/v1/field/sessions/{id}/close", new { countedCash = 200 }));
        Assert.Contains("200", closed.GetRawText());
    }

    [Fact]
    public async Task Registered_device_pulls_the_changes_and_acknowledges_them()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The device must be registered before its key is used to pull and acknowledge.
        var device = await OkAsync(await http.PostAsJsonAsync("/api/v1/sync/devices", new { deviceKey = "desk-00042", displayName = "Front desk", platform = "WINDOWS" }));
        Assert.Equal("desk-00042", device.GetProperty("deviceKey").GetString());
        var party = await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { name = "Sync Trading", kind = "CUSTOMER" }));
        // The write itself lands in the change log the devices pull.
        var pulled = await OkAsync(await http.GetAsync("/api/v1/sync/changes?since=0&limit=1000&deviceKey=desk-00042"));
        Assert.Contains(party.GetProperty("id").GetGuid().ToString(), pulled.GetRawText());
        // The returned cursor marks how far the device has read, and it is positive once at least
        // one change exists.
        var cursor = pulled.GetProperty("cursor").GetInt64();
        Assert.True(cursor > 0);
        // The acknowledgement only has to succeed, and it sends back the cursor exactly as it was
        // received.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/sync/ack", new { deviceKey = "desk-00042", cursor }));
    }

    [Fact]
    public async Task Receipt_with_an_offset_time_is_stored_and_counted_in_diagnostics()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The attempt and retry times carry an explicit UTC offset, so the server has to accept
        // offset-bearing timestamps.
        var saved = await OkAsync(await http.PostAsJsonAsync("/api/v1/sync/outbox-receipts", new
        {
            deviceKey = "desk-00043", idempotencyKey = "receipt-0000000001", endpoint = "/api/v1/parties", status = "QUEUED",
            attemptCount = 1, lastAttemptAt = "2026-12-19T04:00:00+04:00", nextRetryAt = "2026-12-19T04:05:00+04:00",
        }));
        Assert.Contains("receipt-0000000001", saved.GetRawText());
        // The diagnostics route returns a zip archive, which is read straight from the response
        // stream.
        using var zip = new ZipArchive(await (await http.GetAsync("/api/v1/admin/diagnostics")).Content.ReadAsStreamAsync());
        // The null-forgiving operator assumes sync.json is present; if it is absent, the
        // dereference throws and the test fails.
        var sync = JsonDocument.Parse(zip.GetEntry("sync.json")!.Open()).RootElement;
        Assert.NotEqual(JsonValueKind.Null, sync.GetProperty("last_receipt_at").ValueKind);
    }
}
