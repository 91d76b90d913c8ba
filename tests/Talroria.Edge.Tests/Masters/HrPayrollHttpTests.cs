/*
 * Exercises the employee, leave, advance and payroll routes through a signed-in client. Each flow
 * first hires through HireAsync with a basic of 3000. The leave test files a request against the
 * first paid leave type, reads it back by employee code and approves it. The advance test pays
 * 1200 in cash over four instalments, then runs February's payroll, whose payslip must show one
 * instalment deducted. Each test uses its own employee code, because both run against the one
 * fixture the class shares.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Talroria.Edge.Tests.Masters;

/// <summary>
/// The people screens through the Edge's routes: an employee is taken on, asks for leave, and is
/// paid an advance that payroll recovers in instalments (the journal posts to the chart's accounts).
/// </summary>
public sealed class HrPayrollHttpTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    /// <summary>
    /// Fails with status, address and body on a non-success answer. Otherwise it returns a detached
    /// copy of the JSON root.
    /// </summary>
    private static async Task<JsonElement> OkAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage?.RequestUri}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Every hire gets a basic of 3000, which the payroll check below relies on.
    /// </summary>
    private static async Task HireAsync(HttpClient http, string code) =>
        await OkAsync(await http.PostAsJsonAsync("/api/v1/employees", new { code, name = "Staff " + code, basic = 3000, joinedOn = "2025-01-01" }));

    [Fact]
    public async Task Employee_is_taken_on_and_a_day_and_a_half_of_leave_is_approved()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        await HireAsync(http, "E-LV");
        var staff = await OkAsync(await http.GetAsync("/api/v1/employees"));
        Assert.Contains(staff.GetProperty("employees").EnumerateArray(), e => e.GetProperty("code").GetString() == "E-LV");

        var types = await OkAsync(await http.GetAsync("/api/v1/payroll/leave/types"));
        // First throws if no leave type is paid, so the installed types must include at least one
        // paid type.
        var paid = types.EnumerateArray().First(t => t.GetProperty("isPaid").GetBoolean());
        await OkAsync(await http.PostAsJsonAsync("/api/v1/payroll/leave/requests", new
        {
            employeeCode = "E-LV", leaveTypeId = paid.GetProperty("id").GetGuid(), fromDate = "2026-03-02", toDate = "2026-03-03", days = 1.5,
        }));
        // The lower-case code still finds E-LV. Single requires exactly one request for that
        // employee.
        var req = (await OkAsync(await http.GetAsync("/api/v1/payroll/leave/requests?employeeCode=e-lv"))).EnumerateArray().Single();
        Assert.Equal(1.5m, req.GetProperty("days").GetDecimal());
        Assert.Equal("2026-03-02", req.GetProperty("fromDate").GetString());
        // A new request waits as PENDING, so the manager can approve it.
        Assert.Equal("PENDING", req.GetProperty("status").GetString());
        // Approving by the request's id must turn its status to APPROVED on the next read.
        await OkAsync(await http.PostAsJsonAsync($"/api/v1/payroll/leave/requests/{req.GetProperty("id").GetGuid()}/approve", new { note = "Enjoy" }));
        Assert.Equal("APPROVED", (await OkAsync(await http.GetAsync("/api/v1/payroll/leave/requests?employeeCode=e-lv"))).EnumerateArray().Single().GetProperty("status").GetString());
    }

    [Fact]
    public async Task Advance_is_paid_from_cash_and_listed_with_its_recovery_plan()
    {
        using var http = await fixture.CreateSignedInClientAsync();
        // Cash (1000) and employee advances (1460) come with the standard chart.
        var assets = await OkAsync(await http.GetAsync("/api/v1/accounts?root=asset"));
        Assert.Contains(assets.EnumerateArray(), a => a.GetProperty("code").GetString() == "1460");
        await HireAsync(http, "E-ADV");

        await OkAsync(await http.PostAsJsonAsync("/api/v1/payroll/advances", new
        {
            employeeCode = "E-ADV", amount = 1200, paidVia = "CASH", date = "2026-01-10", recoveryStart = "2026-02", installments = 4,
        }));
        var list = await OkAsync(await http.GetAsync("/api/v1/payroll/advances"));
        var row = list.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("employeeCode").GetString() == "E-ADV");
        // An advance of 1200 over 4 instalments gives 300 a month.
        Assert.Equal(300m, row.GetProperty("monthlyRecovery").GetDecimal());
        Assert.Equal("2026-02", row.GetProperty("recoveryStart").GetString());
        Assert.False(string.IsNullOrEmpty(row.GetProperty("docNo").GetString()));
        // Nothing has been recovered when the list is read, so the balance is still the full 1200.
        Assert.Equal(1200m, list.GetProperty("summary").GetProperty("balance").GetDecimal());

        // February's payroll is the first to recover it: one instalment comes off the slip.
        var run = await OkAsync(await http.PostAsJsonAsync("/api/v1/payroll/runs/generate", new { period = "2026-02" }));
        var slip = run.GetProperty("payslips").EnumerateArray().Single(p => p.GetProperty("employeeCode").GetString() == "E-ADV");
        // The deduction of 300 is the single instalment, and net is the 3000 basic less 300, which
        // is 2700.
        Assert.Equal(300m, slip.GetProperty("deductions").GetDecimal());
        Assert.Equal(2700m, slip.GetProperty("net").GetDecimal());
    }
}
