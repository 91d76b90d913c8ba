/*
 * Drives GarageAttendanceStore.ClockAsync directly on one connection, as a caller whose user is
 * linked to a new employee, and checks replay by idempotency key and the clock-in state rule.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;
using Xunit;

namespace Talroria.Edge.Tests.Garage;

/// <summary>The caller's own punch through the attendance store: the same key answers the first punch again, and a
/// second clock-in while clocked in is refused by the state check.</summary>
public sealed class GarageAttendanceClockTests(EdgeFixture fixture) : IClassFixture<EdgeFixture>
{
    [Fact]
    public async Task A_repeated_key_replays_and_a_second_clock_in_is_refused()
    {
        await using var conn = await fixture.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        var company = await conn.ExecuteScalarAsync<Guid>("SELECT id FROM company WHERE NOT is_deleted ORDER BY code LIMIT 1");
        var user = await conn.ExecuteScalarAsync<Guid>("SELECT id FROM app_user ORDER BY created_at LIMIT 1");
        // The employee carries the user's id, the link between the caller and the punches counted
        // at the end.
        await conn.ExecuteAsync(
            "INSERT INTO employee (company_id, code, name, is_active, app_user_id) VALUES (@company, '0-CLK', 'Ali Clock', true, @user)",
            new { company, user });
        var who = new AttendanceCaller(company, user, null, true, []);
        var clock = await GarageClock.CreateAsync(conn, null, company);

        var first = await GarageAttendanceStore.ClockAsync(conn, who, new AttendanceClockRequest("clock_in", "punch-key-0001"), clock, default);
        // Same key with the kind in another letter case: the first event comes back rather than a
        // new one.
        var again = await GarageAttendanceStore.ClockAsync(conn, who, new AttendanceClockRequest("CLOCK_IN", "punch-key-0001"), clock, default);
        // A new key while already clocked in reaches the state check and fails with
        // ATTENDANCE_STATE.
        var refused = await Assert.ThrowsAsync<WorkshopException>(() =>
            GarageAttendanceStore.ClockAsync(conn, who, new AttendanceClockRequest("CLOCK_IN", "punch-key-0002"), clock, default));

        Assert.Equal("CLOCK_IN", first.Event.Kind);
        Assert.Equal(first.Event.Id, again.Event.Id);
        Assert.Equal("ATTENDANCE_STATE", refused.Code);
        // One row: neither the replay nor the refused punch wrote an event.
        Assert.Equal(1, await conn.ExecuteScalarAsync<int>(
            "SELECT count(*) FROM garage_attendance_event WHERE employee_id = @id", new { id = first.Event.EmployeeId }));
    }
}
