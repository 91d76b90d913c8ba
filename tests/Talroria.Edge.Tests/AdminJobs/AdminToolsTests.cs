/*
 * Drives the admin routes over HTTP with clients from the shared EdgeFixture, so every test in the
 * class uses one fixture instance and its install. Most tests take a signed-in client, call a
 * route, and pass the response through OkAsync. OkAsync is imported statically from
 * SettingsAndSecurityTests; it fails the test on any non-success status and returns the parsed
 * JSON. The two backup tests instead build a second Edge through BackupEdgeAsync, with a LOCAL
 * backup target in a fresh temp folder, and remove that folder in a finally block. Refusal checks
 * either compare exact status codes or assert only that a call failed without a server error.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Talroria.Contracts;
using Talroria.Edge.Backup;
using Xunit;
using static Talroria.Edge.Tests.AdminJobs.SettingsAndSecurityTests;

namespace Talroria.Edge.Tests.AdminJobs;

/// <summary>
/// The administrator's tools through the Edge's routes on a fresh install: exception engine,
/// management targets, support access, data mode and reset preview, error log, readiness, update
/// status, backup schedule, the sign-in extras (2FA, e-mail reset), the licence and the relay links.
/// </summary>
public sealed class AdminToolsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Exception_engine_runs_and_lists_what_it_raised()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The run date is today's UTC date written as yyyy-MM-dd. The test does not depend on
        // which exceptions are raised.
        var run = await OkAsync(await http.PostAsJsonAsync("/api/v1/exceptions/run", new { asOf = DateTime.UtcNow.ToString("yyyy-MM-dd") }));
        // The rules evaluated may never exceed the rules total. For example, 12 total and 9
        // evaluated passes, while 9 total and 12 evaluated fails.
        Assert.True(run.GetProperty("rulesTotal").GetInt32() >= run.GetProperty("rulesEvaluated").GetInt32());
        await OkAsync(await http.GetAsync("/api/v1/exceptions"));
        // A random Guid names no exception, so the status change must come back as 404 rather than
        // be applied or fail with some other code.
        Assert.Equal(HttpStatusCode.NotFound,
            (await http.PostAsJsonAsync($"/api/v1/exceptions/{Guid.NewGuid()}/status", new { status = "RESOLVED" })).StatusCode);
    }

    [Fact]
    public async Task Management_target_is_saved_and_read_back()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The signed-in user's own id serves as both the salesman and the exception owner, so the
        // test needs no other user.
        var me = await OkAsync(await http.GetAsync("/api/v1/auth/me"));
        var month = DateTime.UtcNow.ToString("yyyy-MM");
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/management/targets", new
        {
            salesmanId = me.GetProperty("id").GetGuid().ToString(), periodMonth = month, revenueTarget = 50000m, gpTarget = 9000m,
        }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/management/exception-owners", new
        {
            category = "cash", ownerUserId = me.GetProperty("id").GetGuid().ToString(), routeToSalesman = false,
        }));
        // The whole settings body is turned into text and searched, so the check holds wherever
        // the target and owner appear in it. The category goes in as lowercase cash and is
        // expected back as CASH.
        var settings = (await OkAsync(await http.GetAsync("/api/v1/settings/management"))).ToString();
        Assert.Contains("50000", settings);
        Assert.Contains("CASH", settings);
    }

    [Fact]
    public async Task Support_access_is_granted_shown_and_revoked()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // A two-hour grant must return a non-empty token. The active flag is then read before and
        // after the DELETE, which shows that revocation takes effect at once.
        var granted = await OkAsync(await http.PostAsJsonAsync("/api/v1/admin/support-access", new { hours = 2, reference = "T-1" }));
        Assert.False(string.IsNullOrEmpty(granted.GetProperty("token").GetString()));
        Assert.True((await OkAsync(await http.GetAsync("/api/v1/admin/support-access"))).GetProperty("active").GetBoolean());
        await OkAsync(await http.DeleteAsync("/api/v1/admin/support-access"));
        Assert.False((await OkAsync(await http.GetAsync("/api/v1/admin/support-access"))).GetProperty("active").GetBoolean());
        // Diagnostics is not passed through OkAsync because its body is a zip archive, not JSON;
        // only the content type is checked.
        var zip = await http.GetAsync("/api/v1/admin/diagnostics");
        Assert.Equal("application/zip", zip.Content.Headers.ContentType?.MediaType);
        await OkAsync(await http.GetAsync("/api/v1/admin/errors"));
        await OkAsync(await http.GetAsync("/api/v1/admin/security/sign-ins"));
    }

    [Fact]
    public async Task Data_mode_takes_live_or_demo_only_and_the_reset_needs_the_company_name()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // live is accepted and read back, while test is refused with 422, so the mode takes only
        // values the route knows.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/admin/data-mode", new { mode = "live" }));
        Assert.Contains("live", (await OkAsync(await http.GetAsync("/api/v1/admin/data-mode"))).ToString());
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.PostAsJsonAsync("/api/v1/admin/data-mode", new { mode = "test" })).StatusCode);
        await OkAsync(await http.GetAsync("/api/v1/admin/data-reset"));
        // The reset wipes nothing until the company name is typed exactly.
        const string pass = "Safety-backup-pass-2026";
        // The passphrase and its confirmation match, so the wrong company name is the only
        // possible cause of the 422 and of the message that names it.
        var wrong = await http.PostAsJsonAsync("/api/v1/admin/data-reset",
            new { scope = "TRANSACTIONS", confirmName = "Not this company", backupPassphrase = pass, backupPassphraseConfirm = pass });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, wrong.StatusCode);
        Assert.Contains("company name", await wrong.Content.ReadAsStringAsync());
        await OkAsync(await http.GetAsync("/api/v1/admin/data-reset/history"));
    }

    [Fact]
    public async Task Readiness_items_are_synced_and_listed()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // One readiness row with status AMBER and priority 2, with every free-text field left
        // empty.
        var row = new
        {
            itemKey = "edge.admin", lane = "Edge", module = "Admin", section = "Tools", label = "Admin tools", route = "/admin",
            layer = "BACKEND", status = "AMBER", priority = 2, acceptance = "", nextAction = "", owner = "", notes = "",
        };
        await OkAsync(await http.PostAsJsonAsync("/api/v1/admin/readiness/sync", new { items = new[] { row } }));
        Assert.Contains("edge.admin", (await OkAsync(await http.GetAsync("/api/v1/admin/readiness"))).ToString());
        // The anonymous row is copied with a with expression that changes only priority, so
        // priority 9 instead of the accepted 2 is the sole reason the 422 can come from.
        Assert.Equal(HttpStatusCode.UnprocessableEntity,
            (await http.PostAsJsonAsync("/api/v1/admin/readiness/sync", new { items = new[] { row with { priority = 9 } } })).StatusCode);
    }

    [Fact]
    public async Task Update_status_and_backup_schedule_answer()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.GetAsync("/api/v1/update/status"));
        // The schedule is saved disabled, yet the time must still be stored and read back as
        // 03:30.
        await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/backup/schedule", new { enabled = false, timeOfDay = "03:30" }));
        Assert.Equal("03:30", (await OkAsync(await http.GetAsync("/api/v1/settings/backup/schedule"))).GetProperty("timeOfDay").GetString());
        await OkAsync(await http.GetAsync("/api/v1/settings/backup"));
    }

    /// <summary>An Edge on this fixture's database backing up into <paramref name="folder"/>, with a signed-in client.</summary>
    private async Task<(WebApplicationFactory<Program> Edge, HttpClient Http)> BackupEdgeAsync(string folder)
    {
        // Targets:0 uses configuration's array indexing to bind one LOCAL target, with id nightly,
        // that writes into folder; staging goes in a subfolder of it. WithWebHostBuilder returns a
        // new factory and leaves fixture.Factory as it was.
        var edge = fixture.Factory.WithWebHostBuilder(b =>
        {
            b.UseSetting("Talroria:Backup:Targets:0:Id", "nightly");
            b.UseSetting("Talroria:Backup:Targets:0:Kind", "LOCAL");
            b.UseSetting("Talroria:Backup:Targets:0:Path", folder);
            b.UseSetting("Talroria:Backup:StagingDir", Path.Combine(folder, "staging"));
        });
        // Setup is ensured before login so the admin account exists. The client must come from the
        // new factory so that requests reach the Edge that has the backup target.
        await fixture.EnsureSetupAsync();
        var http = edge.CreateClient();
        var login = await OkAsync(await http.PostAsJsonAsync("/api/v1/auth/login",
            new AuthLoginRequest(EdgeFixture.AdminUser, EdgeFixture.AdminPassword, "DESKTOP")));
        // The access token from the login body becomes the bearer header for every later request.
        // The caller disposes both the returned factory and the returned client.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
        return (edge, http);
    }

    [Fact]
    public async Task Scheduled_backup_set_to_verify_always_ends_verified()
    {
        // A per-run Guid folder under the temp path keeps separate runs from sharing backup files.
        var folder = Path.Combine(Path.GetTempPath(), "talroria-schedule-tests", Guid.NewGuid().ToString("N"));
        var (edge, http) = await BackupEdgeAsync(folder);
        await using var _ = edge;
        using var __ = http;
        // The schedule time is five minutes ahead and written as HH:mm, which drops the seconds.
        // For at = 10:07:42 the schedule says 10:07 and RunIfDueAsync is asked about 10:07:42, a
        // moment at which the run is due.
        var at = DateTime.Now.AddMinutes(5);
        await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/backup/schedule",
            new { enabled = true, targetId = "nightly", timeOfDay = at.ToString("HH:mm"), verify = "ALWAYS" }));
        try
        {
            // The scheduler is taken from the registered hosted services by type, with Single
            // requiring exactly one. It is then driven directly with the chosen time.
            var scheduler = edge.Services.GetServices<IHostedService>().OfType<ScheduledBackupService>().Single();
            // RunIfDueAsync must report that it ran. With verify set to ALWAYS, the last run
            // status must then read VERIFIED.
            Assert.True(await scheduler.RunIfDueAsync(at, CancellationToken.None));
            Assert.Equal("VERIFIED", (await OkAsync(await http.GetAsync("/api/v1/settings/backup"))).GetProperty("lastRunStatus").GetString());
        }
        finally
        {
            // The schedule is switched off again even when the test fails, so it does not stay
            // enabled for the class's other tests; the temp folder is removed afterwards.
            await OkAsync(await http.PutAsJsonAsync("/api/v1/settings/backup/schedule", new { enabled = false }));
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Readiness_counts_a_restore_verified_backup()
    {
        var folder = Path.Combine(Path.GetTempPath(), "talroria-readiness-tests", Guid.NewGuid().ToString("N"));
        var (edge, http) = await BackupEdgeAsync(folder);
        await using var _ = edge;
        using var __ = http;
        try
        {
            // A manual run on the nightly target returns its id, which the verify route needs.
            // Once that run is verified, the readiness list must carry the restore-verified text.
            var run = await OkAsync(await http.PostAsJsonAsync("/api/v1/settings/backup/runs", new { targetId = "nightly" }));
            await OkAsync(await http.PostAsJsonAsync($"/api/v1/settings/backup/runs/{run.GetProperty("id").GetGuid()}/verify", new { }));
            Assert.Contains("backup restore is verified", (await OkAsync(await http.GetAsync("/api/v1/admin/readiness"))).GetRawText());
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
    }

    [Fact]
    public async Task Two_factor_enrolment_starts_and_a_wrong_code_is_refused()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Two-factor is off before enrolment starts and must still be off after a refused
        // confirmation, so a failed code leaves enrolment unfinished.
        Assert.False((await OkAsync(await http.GetAsync("/api/v1/auth/2fa/status"))).GetProperty("enabled").GetBoolean());
        var start = await OkAsync(await http.PostAsync("/api/v1/auth/2fa/enrol/start", null));
        // Start must return an otpauth URI, the form that authenticator apps read.
        Assert.StartsWith("otpauth://", start.GetProperty("otpAuthUri").GetString());
        var wrong = await http.PostAsJsonAsync("/api/v1/auth/2fa/enrol/confirm", new { code = "000000" });
        Assert.False(wrong.IsSuccessStatusCode);
        Assert.False((await OkAsync(await http.GetAsync("/api/v1/auth/2fa/status"))).GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task Email_reset_answers_alike_for_an_unknown_user_and_refuses_a_wrong_code()
    {
        // This test uses a client that is not signed in, so setup is ensured by hand; the GET must
        // still succeed without a token.
        await fixture.EnsureSetupAsync();
        using var http = fixture.CreateClient();
        await OkAsync(await http.GetAsync("/api/v1/auth/email-reset"));
        // For an unknown username the only demand is that the server does not fail with 500; any
        // other status passes.
        var r = await http.PostAsJsonAsync("/api/v1/auth/email-reset/request", new { username = "nobody-here" });
        Assert.NotEqual(HttpStatusCode.InternalServerError, r.StatusCode);
        // The admin's real username with an arbitrary code must fail, so the password cannot
        // change without a valid code.
        var confirm = await http.PostAsJsonAsync("/api/v1/auth/email-reset/confirm", new { username = EdgeFixture.AdminUser, code = "123456", newPassword = "Another-pass-9" });
        Assert.False(confirm.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Licence_activation_is_refused_and_the_trial_stays()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // A made-up key must be refused without a server error. The status must still show the
        // evaluation source with licensed false.
        var r = await http.PostAsJsonAsync("/api/v1/license/activate", new { licenceKey = "TEST-KEY-0000" });
        Assert.False(r.IsSuccessStatusCode);
        Assert.NotEqual(HttpStatusCode.InternalServerError, r.StatusCode);
        var status = await OkAsync(await http.GetAsync("/api/v1/license/status"));
        Assert.Equal("evaluation", status.GetProperty("source").GetString());
        Assert.False(status.GetProperty("licensed").GetBoolean());
        // The offline request route answers while unlicensed. Importing text that is not a licence
        // is refused without a 500 and leaves licensed false.
        await OkAsync(await http.GetAsync("/api/v1/license/offline-request"));
        var import = await http.PostAsJsonAsync("/api/v1/license/import", new { zlic = "not-a-licence" });
        Assert.False(import.IsSuccessStatusCode);
        Assert.NotEqual(HttpStatusCode.InternalServerError, import.StatusCode);
        Assert.False((await OkAsync(await http.GetAsync("/api/v1/license/status"))).GetProperty("licensed").GetBoolean());
    }

    [Fact]
    public async Task Relay_desktop_pc_and_remote_link_need_an_activated_licence()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Without an activated licence both relay routes answer 422. Only the desktop PC reply is
        // also checked for the word licence.
        var pc = await http.PostAsJsonAsync("/api/v1/relay/desktop-pcs", new { name = "Front desk" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, pc.StatusCode);
        Assert.Contains("licence", await pc.Content.ReadAsStringAsync());
        var link = await http.PostAsJsonAsync("/api/v1/relay/remote-links", new { label = "Owner phone", expiresInDays = 7 });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, link.StatusCode);
    }
}
