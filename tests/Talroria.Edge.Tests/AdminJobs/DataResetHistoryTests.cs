/*
 * Runs one end-to-end data reset against a second Edge, built from the shared fixture's factory
 * with a LOCAL backup target in a fresh temp folder. It posts a balanced journal so there is a
 * transaction to remove, and reads the reset preview for the exact company name. It then resets
 * transactions with a matching passphrase pair and checks that the single history row agrees with
 * the reset's own reply on count and backup file name.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Talroria.Contracts;
using Xunit;
using static Talroria.Edge.Tests.AdminJobs.SettingsAndSecurityTests;

namespace Talroria.Edge.Tests.AdminJobs;

/// <summary>
/// A data reset through the Edge's routes, with a backup folder set in Talroria:Backup: the safety
/// backup is taken and restore-tested, the company's transactions go, and the reset history tells
/// how many rows went and which backup file holds them.
/// </summary>
public sealed class DataResetHistoryTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Reset_history_shows_the_rows_removed_and_the_safety_backup_file()
    {
        var folder = Path.Combine(Path.GetTempPath(), "talroria-reset-tests", Guid.NewGuid().ToString("N"));
        // The folder is created up front so the LOCAL target points at a directory that exists.
        Directory.CreateDirectory(folder);
        try
        {
            await using var factory = fixture.Factory.WithWebHostBuilder(b =>
            {
                b.UseSetting("Talroria:Backup:Targets:0:Id", "reset-folder");
                b.UseSetting("Talroria:Backup:Targets:0:Kind", "LOCAL");
                b.UseSetting("Talroria:Backup:Targets:0:Path", folder);
                b.UseSetting("Talroria:Backup:StagingDir", Path.Combine(folder, "staging"));
            });
            await fixture.EnsureSetupAsync();
            using var http = factory.CreateClient();
            var login = await OkAsync(await http.PostAsJsonAsync("/api/v1/auth/login",
                new AuthLoginRequest(EdgeFixture.AdminUser, EdgeFixture.AdminPassword, "DESKTOP")));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
            // A debit of 25 to 6000 and a credit of 25 to 1000 balance each other, so the journal
            // posts and gives the reset at least one row to remove.
            await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JV/submit", new
            {
                lines = new object[] { new { accountCode = "6000", debit = 25 }, new { accountCode = "1000", credit = 25 } },
            }));
            var preview = await OkAsync(await http.GetAsync("/api/v1/admin/data-reset"));

            const string pass = "Safety-backup-pass-2026";
            // The confirmation name is taken from the preview itself, so it matches exactly
            // whatever the install is called.
            var reset = await OkAsync(await http.PostAsJsonAsync("/api/v1/admin/data-reset", new
            {
                scope = "TRANSACTIONS", confirmName = preview.GetProperty("companyName").GetString(),
                backupPassphrase = pass, backupPassphraseConfirm = pass,
            }));

            // Single expects exactly one reset in the history. Its count must be positive and
            // equal to the reply's, and its file name must match the reply's backup file.
            var row = (await OkAsync(await http.GetAsync("/api/v1/admin/data-reset/history"))).EnumerateArray().Single();
            Assert.True(row.GetProperty("totalRemoved").GetInt64() > 0, row.GetRawText());
            Assert.Equal(reset.GetProperty("totalRemoved").GetInt64(), row.GetProperty("totalRemoved").GetInt64());
            Assert.Equal(reset.GetProperty("backupFileName").GetString(), row.GetProperty("backupFileName").GetString());
        }
        finally { try { Directory.Delete(folder, recursive: true); } catch (IOException) { } }
    }
}
