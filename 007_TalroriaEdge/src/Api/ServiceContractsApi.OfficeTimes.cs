/*
 * Checks and converts the office's own start and finish times for a visit before they are stored.
 * The user's permission is checked first. A phone-started visit then takes its start from
 * sc_visit, and any other visit needs both times parsed from the request. Each time check runs in
 * order and the first failure ends the method. Accepted times go back in company time via
 * FromCompanyTime.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    // The office's own check-in / check-out of a visit, in company time. Neither value given means
    // nothing to record. A visit the phone has already started keeps its start time (and position),
    // so only the finish is taken then. The result holds the start (null when it stays as it is), the
    // finish, or the error to answer with.
    static async Task<(DateTimeOffset? CheckIn, DateTimeOffset? CheckOut, IResult? Error)> ResolveOfficeTimesAsync(
        ScCompleteRequest req, RequestScope scope, CancellationToken ct, VisitHead v, NpgsqlConnection conn)
    {
        if (Blank(req.CheckInAt) is null && Blank(req.CheckOutAt) is null)
            return (null, null, null);

        var user = await scope.UserAsync(ct);
        // A resolved user without RecordTimesPermission gets a 403 with a PERMISSION_DENIED
        // ApiError. When no user is resolved, this check does not apply.
        if (user is not null && !user.Has(RecordTimesPermission))
            return (null, null, Results.Json(
                new ApiError("PERMISSION_DENIED", "Only the office can record a visit's own start and finish times (the right to change visits). On My Jobs the times come from the clock.", null, null),
                statusCode: 403));

        DateTime checkIn, checkOut;
        var phoneStarted = false;
        if (v.Status == "IN_PROGRESS")
        {
            if (Blank(req.CheckInAt) is not null)
                return (null, null, ApiErrors.Validation("This visit was already started on the phone, so its start time (and position) is kept: record only the finish."));
            // The stored start is read by visit id and shifted into company time, so it can be
            // compared with the parsed finish.
            var started = await conn.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
                "SELECT check_in_at FROM sc_visit WHERE id = @Id", new { v.Id }, cancellationToken: ct));
            // An in-progress visit with no stored start falls back to the same error as missing
            // times.
            if (started is not DateTime startedAt)
                return (null, null, ApiErrors.Validation("Give both the start and the finish of the visit as date and time."));
            checkIn = ToCompanyTime(startedAt);
            phoneStarted = true;
            if (!TryLocalDateTime(req.CheckOutAt, out checkOut))
                return (null, null, ApiErrors.Validation("Give the finish of the visit as date and time."));
        }
        else if (!TryLocalDateTime(req.CheckInAt, out checkIn) || !TryLocalDateTime(req.CheckOutAt, out checkOut))
        {
            return (null, null, ApiErrors.Validation("Give both the start and the finish of the visit as date and time."));
        }

        var now = CompanyNow();
        // The finish gets one minute of slack and the start gets none. With now at 10:00, a finish
        // of 10:01 passes, but 10:02 fails.
        if (checkOut > now.AddMinutes(1) || checkIn > now)
            return (null, null, ApiErrors.Validation("The visit times cannot be in the future."));
        // For a visit planned on day D, the start may fall on day D−1 at the earliest. Starts
        // recorded on the phone skip this rule.
        if (!phoneStarted && DateOnly.FromDateTime(checkIn) < v.Date.AddDays(-1))
            return (null, null, ApiErrors.Validation($"The start cannot be before {Dmy(v.Date.AddDays(-1))} (the visit is planned for {Dmy(v.Date)})."));
        if (checkOut <= checkIn)
            return (null, null, ApiErrors.Validation("The finish must be after the start."));
        // A span of exactly 24 hours is still accepted.
        if (checkOut - checkIn > TimeSpan.FromHours(24))
            return (null, null, ApiErrors.Validation("A visit lasts at most 24 hours; check the start and finish."));

        // A null start tells the caller to keep the stored start.
        return (phoneStarted ? default(DateTimeOffset?) : FromCompanyTime(checkIn), FromCompanyTime(checkOut), null);
    }
}
