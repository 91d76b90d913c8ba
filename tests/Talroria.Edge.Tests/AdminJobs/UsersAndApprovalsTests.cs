/*
 * Exercises roles, users, lockouts, delegations, approval routing, the recycle bin and search as
 * the owner, mostly over HTTP through OkAsync. Some states are set up or checked with SQL instead:
 * a user in another company, a timed lockout and a soft-deleted warehouse. For these the test
 * opens a connection from the NpgsqlDataSource in the fixture's services and runs the SQL through
 * Dapper. Several tests read the owner's id from auth/me to use as approver, delegator or policy
 * subject.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using static Talroria.Edge.Tests.AdminJobs.SettingsAndSecurityTests;

namespace Talroria.Edge.Tests.AdminJobs;

/// <summary>
/// Roles, users, the approval matrix and inbox, the audit trail, the recycle bin and search,
/// through the Edge's routes as the owner of a fresh install.
/// </summary>
public sealed class UsersAndApprovalsTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task Role_is_created_and_its_matrix_read_and_the_audit_trail_shows_it()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // The role is created with pos.create only, and the permissions catalogue must list
        // pos.refund before the update adds it.
        var role = await OkAsync(await http.PostAsJsonAsync("/api/v1/users/roles", new { name = "Cashiers", permissions = new[] { "pos.create" } }));
        Assert.Equal("Cashiers", role.GetProperty("name").GetString());
        // The role takes another permission from the catalogue.
        Assert.Contains("pos.refund", (await OkAsync(await http.GetAsync("/api/v1/users/permissions"))).GetRawText());
        // The update sends the full permission list, and the reply's permissions must include the
        // added one.
        var changed = await OkAsync(await http.PutAsJsonAsync($"/api/v1/users/roles/{role.GetProperty("id").GetGuid()}",
            new { name = "Cashiers", permissions = new[] { "pos.create", "pos.refund" }, isActive = true }));
        Assert.Contains("pos.refund", changed.GetProperty("permissions").GetRawText());
        // The matrix and audit replies are only checked to be non-empty JSON, because an empty
        // body comes back from OkAsync as Undefined.
        var matrix = await OkAsync(await http.GetAsync($"/api/v1/security/roles/{role.GetProperty("id").GetGuid()}/matrix"));
        Assert.NotEqual(JsonValueKind.Undefined, matrix.ValueKind);
        var audit = await OkAsync(await http.GetAsync("/api/v1/audit?limit=50"));
        Assert.NotEqual(JsonValueKind.Undefined, audit.ValueKind);
        await OkAsync(await http.GetAsync("/api/v1/audit/events"));
    }

    [Fact]
    public async Task User_is_created_locked_with_no_access_and_unlocked()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/users/roles", new { name = "Clerks", permissions = new[] { "pos.create" } }));
        await OkAsync(await http.PostAsJsonAsync("/api/v1/users", new
        {
            username = "clerk1", fullName = "Clerk One", password = "Clerk-pass-1", roleNames = new[] { "Clerks" },
        }));
        var users = await OkAsync(await http.GetAsync("/api/v1/users"));
        // The clerk is picked out of the users array by username, with Single requiring exactly
        // one match, to get the id that the lockout routes take.
        var clerk = users.GetProperty("users").EnumerateArray().Single(u => u.GetProperty("username").GetString() == "clerk1");
        var id = clerk.GetProperty("id").GetGuid();
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/admin/security/lockouts/{id}/lock", new { reason = "left the company" }));
        Assert.Contains("clerk1", (await OkAsync(await http.GetAsync("/api/v1/admin/security/lockouts"))).ToString());
        // A locked login resolves to no access at all.
        Assert.Empty((await OkAsync(await http.GetAsync($"/api/v1/security/users/{id}/effective"))).GetProperty("roles").EnumerateArray());
        await OkAsync(await http.PostAsync($"/api/v1/admin/security/lockouts/{id}/unlock", null));
        // After the unlock, the same effective-access call must list the Clerks role again.
        Assert.Contains("Clerks", (await OkAsync(await http.GetAsync($"/api/v1/security/users/{id}/effective"))).GetProperty("roles").ToString());

        // The owner hands approvals to the clerk for a week.
        var me = await OkAsync(await http.GetAsync("/api/v1/auth/me"));
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // A seven-day delegation of SI approvals from the owner to the clerk, starting on today's
        // UTC date; the list must then mention the clerk's id.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/approval-delegations", new
        {
            fromUserId = me.GetProperty("id").GetGuid(), toUserId = id, docType = "SI", fromDate = today, toDate = today.AddDays(7), isActive = true,
        }));
        Assert.Contains(id.ToString(), (await OkAsync(await http.GetAsync("/api/v1/approval-delegations"))).ToString());
    }

    [Fact]
    public async Task User_without_a_full_name_is_made()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // No fullName is sent, yet creation must still succeed and the username must show in the
        // list.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/users", new { username = "clerk2", password = "Clerk#2026passX", roleNames = new[] { "Admin" }, isActive = true }));
        Assert.Contains("clerk2", (await OkAsync(await http.GetAsync("/api/v1/users"))).ToString());
    }

    [Fact]
    public async Task User_of_another_company_is_not_found_and_left_as_it_was()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        Guid other;
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
        {
            // The other company's code is U plus the first eight hex characters of a new Guid,
            // which keeps the code unique between runs.
            var company = await c.ExecuteScalarAsync<Guid>(
                "INSERT INTO company (code, name) VALUES (@Code, 'Other Co') RETURNING id", new { Code = "U" + Guid.NewGuid().ToString("N")[..8] });
            // The user row is inserted directly and then linked through user_role to the Admin
            // role only in the other company.
            other = await c.ExecuteScalarAsync<Guid>("INSERT INTO app_user (username, full_name, password_hash) VALUES ('elsewhere1', 'Elsewhere', 'x') RETURNING id");
            await c.ExecuteAsync("INSERT INTO user_role (user_id, role_id, company_id) SELECT @other, id, @company FROM role WHERE name = 'Admin' AND NOT is_deleted", new { other, company });
        }
        // The owner tries to rename that user. The route must answer 404, and the direct read
        // after it must still find the original username.
        var put = await http.PutAsJsonAsync($"/api/v1/users/{other}", new { username = "taken1", fullName = "Taken", password = "Clerk#2026passX", roleNames = new[] { "Admin" }, isActive = true });
        Assert.Equal(HttpStatusCode.NotFound, put.StatusCode);
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            Assert.Equal("elsewhere1", await c.ExecuteScalarAsync<string>("SELECT username FROM app_user WHERE id = @other", new { other }));
    }

    [Fact]
    public async Task Timed_locked_login_is_refused_with_the_right_password()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await OkAsync(await http.PostAsJsonAsync("/api/v1/users", new { username = "clerk3", fullName = "Clerk Three", password = "Clerk#2026passX", roleNames = new[] { "Admin" } }));
        // The row a tenth wrong password leaves.
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            await c.ExecuteAsync("UPDATE app_user SET failed_logins = 10, locked_until = now() + interval '15 minutes' WHERE username = 'clerk3'");
        // The right password is sent while locked_until is still in the future, and the login must
        // answer 429 rather than sign in.
        var login = await http.PostAsJsonAsync("/api/v1/auth/login", new { username = "clerk3", password = "Clerk#2026passX", client = "DESKTOP" });
        Assert.Equal(HttpStatusCode.TooManyRequests, login.StatusCode);
    }

    [Fact]
    public async Task Approval_matrix_is_saved_and_the_inbox_answers()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var me = await OkAsync(await http.GetAsync("/api/v1/auth/me"));
        // BIG-SI covers SI documents with a grand total of at least 10000. It has one level, where
        // the owner approves, and self-approval is forbidden.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/approval-matrix", new
        {
            code = "BIG-SI", name = "Large invoices", docType = "SI", branchId = (Guid?)null, priority = 1,
            forbidSelfApproval = true, onNoApprover = "BLOCK", isActive = true,
            criteria = new[] { new { criterionKey = "doc.grand_total", op = "GTE", value = "10000" } },
            levels = new[] { new { levelNo = 1, approverKind = "USER", approverUserId = me.GetProperty("id").GetGuid(), approverRoleId = (Guid?)null, minApprovals = 1, slaHours = 24, escalateToLevel = (int?)null } },
        }));
        Assert.Contains("BIG-SI", (await OkAsync(await http.GetAsync("/api/v1/approval-matrix"))).ToString());
        await OkAsync(await http.GetAsync("/api/v1/approvals"));
        // The inbox count must read 0 after the rule is saved.
        Assert.Equal(0, (await OkAsync(await http.GetAsync("/api/v1/approvals/count"))).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Approval_moves_on_to_the_next_numbered_level_past_a_gap()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var me = (await OkAsync(await http.GetAsync("/api/v1/auth/me"))).GetProperty("id").GetGuid();
        // Builds a level that differs only in its number: the owner approves, with no SLA and no
        // escalation.
        object Level(int no) => new { levelNo = no, approverKind = "USER", approverUserId = me, approverRoleId = (Guid?)null, minApprovals = 1, slaHours = (int?)null, escalateToLevel = (int?)null };
        // The matrix has levels 1 and 3 with no level 2. A total of at least 0 matches every
        // journal, and self-approval is allowed so the owner can decide both levels.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/approval-matrix", new
        {
            code = "JV-GAP", name = "Journals", docType = "JV", branchId = (Guid?)null, priority = 1,
            forbidSelfApproval = false, onNoApprover = "BLOCK", isActive = true,
            criteria = new[] { new { criterionKey = "doc.grand_total", op = "GTE", value = "0" } },
            levels = new[] { Level(1), Level(3) },
        }));
        var draft = await OkAsync(await http.PostAsJsonAsync("/api/v1/docs/JV/draft", new
        {
            lines = new object[] { new { accountCode = "6000", debit = 25 }, new { accountCode = "1000", credit = 25 } },
        }));
        // The submit reply is not passed through OkAsync; its body is parsed only for the approval
        // request id that the gate returns.
        var gate = await http.PostAsync($"/api/v1/docs/{draft.GetProperty("id").GetGuid()}/submit", null);
        var request = JsonDocument.Parse(await gate.Content.ReadAsStringAsync()).RootElement.GetProperty("requestId").GetGuid();
        var first = await OkAsync(await http.PostAsJsonAsync($"/api/v1/approvals/{request}/decide", new { action = "APPROVE" }));
        // Approving level 1 must move the request to level 3, skipping the number no level has.
        // Approving again must finish it as APPROVED.
        Assert.Equal(3, first.GetProperty("level").GetInt32());
        var last = await OkAsync(await http.PostAsJsonAsync($"/api/v1/approvals/{request}/decide", new { action = "APPROVE" }));
        Assert.Equal("APPROVED", last.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Deleted_warehouse_shows_in_the_recycle_bin_and_is_restored()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        var wh = await OkAsync(await http.PostAsJsonAsync("/api/v1/warehouses", new { code = "BINNED", name = "Binned store" }));
        var id = wh.GetProperty("id").GetGuid();
        // The masters' own screens deactivate rather than delete; the soft delete is set here.
        await using (var c = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            await c.ExecuteAsync("UPDATE warehouse SET is_deleted = true WHERE id = @id", new { id });
        // The soft-deleted warehouse must be listed by id in the unfiltered bin. After the
        // restore, the warehouse filter must no longer list it, and an unknown entity name must be
        // refused with 422.
        var bin = await OkAsync(await http.GetAsync("/api/v1/recycle-bin"));
        Assert.Contains(bin.GetProperty("rows").EnumerateArray(), r => r.GetProperty("id").GetGuid() == id);
        await OkAsync(await http.PostAsync($"/api/v1/recycle-bin/warehouse/{id}/restore", null));
        bin = await OkAsync(await http.GetAsync("/api/v1/recycle-bin?entity=warehouse"));
        Assert.DoesNotContain(bin.GetProperty("rows").EnumerateArray(), r => r.GetProperty("id").GetGuid() == id);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.GetAsync("/api/v1/recycle-bin?entity=nothing")).StatusCode);
    }

    [Fact]
    public async Task Search_finds_a_new_customer()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Once any role carries permission rows, search filters by them; the owner still sees all.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/users/roles", new { name = "Sellers", permissions = new[] { "pos.create" } }));
        // A customer party is created after the role, and searching by part of its name must
        // return its code.
        await OkAsync(await http.PostAsJsonAsync("/api/v1/parties", new { code = "C-NORTH", name = "Northwind Traders", kind = "CUSTOMER" }));
        var found = await OkAsync(await http.GetAsync("/api/v1/search?q=Northwind"));
        Assert.Contains("C-NORTH", found.ToString());
    }
}
