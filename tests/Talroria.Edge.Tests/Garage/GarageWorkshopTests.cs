/*
 * Runs three workshop rules: manual time through GarageWorkStore against a job card and technician
 * inserted straight into the database, the in-memory WorkTime fold over events, and an import
 * batch taken through staging, planning and writing of the plan. The import steps share one
 * transaction, and the stored rows are read back after commit.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Domain.Garage.Import;
using Xunit;

namespace Talroria.Edge.Tests.Garage;

/// <summary>
/// Workshop rules through the garage stores against the fixture's database: manual time may not overlap
/// a technician's own clock time; an import batch with a bad row rejects that row and plans the rest.
/// </summary>
public sealed class GarageWorkshopTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    private NpgsqlDataSource Db => fixture.Services.GetRequiredService<NpgsqlDataSource>();

    /// <summary>
    /// The first non-deleted company by code and the earliest user, read one after the other on the
    /// same connection.
    /// </summary>
    private static async Task<(Guid Company, Guid User)> CompanyAsync(NpgsqlConnection conn) => (
        await conn.ExecuteScalarAsync<Guid>("SELECT id FROM company WHERE NOT is_deleted ORDER BY code LIMIT 1"),
        await conn.ExecuteScalarAsync<Guid>("SELECT id FROM app_user ORDER BY created_at LIMIT 1"));

    [Fact]
    public async Task Manual_time_overlapping_the_technicians_own_time_is_refused()
    {
        await using var conn = await Db.OpenConnectionAsync();
        var (company, user) = await CompanyAsync(conn);
        var employee = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO employee (company_id, code, name, is_active) VALUES (@company, 'T-OVL', 'Sam Tech', true) RETURNING id", new { company });
        var tech = await conn.ExecuteScalarAsync<Guid>(
            "INSERT INTO garage_technician (company_id, employee_id, is_active) VALUES (@company, @employee, true) RETURNING id", new { company, employee });
        // A job card doc, submitted with workflow state IN_PROGRESS, for the time entries to book
        // against.
        var job = await conn.ExecuteScalarAsync<Guid>(
            """
            INSERT INTO doc (company_id, doc_type, doc_no, doc_date, status, currency, workflow_state)
            VALUES (@company, 'JC', 'JC-OVL-1', current_date, 'SUBMITTED', 'AED', 'IN_PROGRESS') RETURNING id
            """, new { company });
        var who = new WorkCaller(company, user, null);
        // Yesterday's UTC date; At turns an hour of it into an ISO 8601 round-trip string at
        // offset zero.
        var day = DateTimeOffset.UtcNow.Date.AddDays(-1);
        string At(int hour) => new DateTimeOffset(day.AddHours(hour), TimeSpan.Zero).ToString("o");

        var written = await GarageWorkStore.ManualTimeAsync(conn, who, job,
            new WorkManualTimeRequest(tech, null, At(8), At(12), "Forgot to clock"), CancellationToken.None);
        // 11–14 overlaps the earlier 08–12 entry for 11–12 and is refused without adding rows.
        var refused = await Assert.ThrowsAsync<WorkshopException>(() => GarageWorkStore.ManualTimeAsync(conn, who, job,
            new WorkManualTimeRequest(tech, null, At(11), At(14), "Second entry"), CancellationToken.None));

        // The single manual entry of 08–12 wrote two work events, matching the count below.
        Assert.Equal(2, written);
        Assert.Equal("TIME_OVERLAP", refused.Code);
        Assert.Equal(2, await conn.ExecuteScalarAsync<int>(
            "SELECT count(*) FROM garage_work_event WHERE garage_job_id = @job AND NOT is_deleted", new { job }));
    }

    [Fact]
    public void Clocking_in_on_an_assigned_line_keeps_the_assignment()
    {
        var (job, tech, line) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var at = new DateTimeOffset(2025, 3, 10, 8, 0, 0, TimeSpan.Zero);
        var events = new[]
        {
            new WorkEvent(Guid.NewGuid(), WorkKinds.Assign, job, tech, line, at, at, EstHours: 1.5m),
            new WorkEvent(Guid.NewGuid(), WorkKinds.ClockIn, job, tech, line, at.AddMinutes(30), at.AddMinutes(30)),
        };

        // Live and then CurrentAssignments fold the events; the later clock-in on the same line
        // leaves the assignment and its 1.5 estimated hours in place.
        var current = WorkTime.CurrentAssignments(WorkTime.Live(events));

        Assert.Equal(1.5m, Assert.Single(current).Value.EstHours);
    }

    [Fact]
    public async Task Import_batch_with_a_bad_row_rejects_that_row_and_plans_the_rest()
    {
        await using var conn = await Db.OpenConnectionAsync();
        var (company, user) = await CompanyAsync(conn);
        // The batch is created on its own, before the transaction that stages and plans its rows.
        var (batch, _) = await GarageImportStore.CreateBatchAsync(conn, company, user, "parties", null, CancellationToken.None);
        await using (var tx = await conn.BeginTransactionAsync())
        {
            // Row 2's name is only spaces; rows 1 and 3 are a customer and a supplier.
            await GarageImportStore.StageRowsAsync(conn, tx, company, batch, "PARTY",
            [
                new(1, "101", """{"kind":"customer","name":"Ali Motors"}""", "h1"),
                new(2, "102", """{"kind":"customer","name":"  "}""", "h2"),
                new(3, "103", """{"kind":"supplier","name":"Parts Trading"}""", "h3"),
            ], user, CancellationToken.None);
            var rows = await GarageImportStore.LoadRowsAsync(conn, tx, batch);
            // The planner gets the staged rows grouped by entity under an ordinal key comparer,
            // plus the company's parties, items, vehicles and map loaded in the same transaction.
            var plan = ImportPlanner.PlanAll(new ImportPlanInput
            {
                Settings = new ImportSettings("971", "DXB", null, "AED", true, true, DateTime.UtcNow.Year + 1),
                Rows = rows.GroupBy(r => r.Entity).ToDictionary(g => g.Key,
                    g => (IReadOnlyList<StagedRow>)g.Select(r => r.ToStaged()).ToList(), StringComparer.Ordinal),
                Parties = await GarageImportStore.LoadPartiesAsync(conn, tx, company, CancellationToken.None),
                Items = await GarageImportStore.LoadItemsAsync(conn, tx, company, CancellationToken.None),
                Vehicles = await GarageImportStore.LoadVehiclesAsync(conn, tx, company, CancellationToken.None),
                Map = await GarageImportStore.LoadMapAsync(conn, tx, company, null, CancellationToken.None),
            });
            // Writing the plan and committing together stores each row's action and reason.
            await GarageImportStore.WritePlanAsync(conn, tx, batch, plan.Rows, user, CancellationToken.None);
            await tx.CommitAsync();
        }

        // Read back after commit with no transaction, keyed by row number.
        var stored = (await GarageImportStore.LoadRowsAsync(conn, null, batch)).ToDictionary(r => r.RowNo);
        // The blank name is rejected with NAME_REQUIRED while the other two rows plan a CREATE.
        Assert.Equal(("REJECT", "NAME_REQUIRED"), (stored[2].Action, stored[2].ReasonCode));
        Assert.All(new[] { stored[1], stored[3] }, r => Assert.Equal("CREATE", r.Action));
    }
}
