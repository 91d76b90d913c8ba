using Dapper;
using Npgsql;

using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// PUT /garage/jobs/{jobId}/lines/{lineKey}/manual-cost: sets or clears (null) the manual actual cost of one job card
/// line (see doc_line.manual_cost). This is its own endpoint and not a field on the DocSubmitLine grid, so a caller
/// that sends only the grid fields cannot clear it, and setting it cannot clear the grid fields. Access uses the same
/// cost and price visibility as the other costs and prices: a worker who cannot see a cost must not be able to
/// change one.
/// </summary>
public static class GarageLineManualCostApi
{
    /// <summary>
    /// The upper bound of the accepted range; the validation message repeats this number, so change
    /// both together.
    /// </summary>
    public const decimal Max = 9_999_999_999m;

    public static void Map(IEndpointRouteBuilder api)
        => api.MapPut("/garage/jobs/{jobId:guid}/lines/{lineKey:guid}/manual-cost", SaveAsync);

    public static async Task<IResult> SaveAsync(Guid jobId, Guid lineKey, LineManualCostRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } notConfigured) return notConfigured;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser user = await scope.UserAsync(ct);
        // Both price and cost visibility are required; either one alone is refused.
        if (!GarageAccess.CanSeePrices(user) || !GarageAccess.CanSeeCost(user))
            return ApiErrors.Forbidden("Missing permission to see costs: the manual cost is for the people who may already see the job's costs.");
        // Null skips the range check because it clears the cost.
        if (req.ManualCost is { } proposed && (proposed < 0 || proposed > Max))
            return ApiErrors.Validation("manualCost must be between 0 and 9,999,999,999.");

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        (GarageEstimatesApi.JobRow job, var err) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, forUpdate: false, ct);
        if (err is not null) return err;
        // A cancelled job is refused before anything is written.
        if (job.Status == "CANCELLED")
            return ApiErrors.Conflict("JOB_CANCELLED", $"Job card {job.DocNo} is cancelled.");

        // Falls back to 2 decimals when the job's currency has no row, e.g. 12.345 is stored as
        // the MoneyMath rounding of 12.345 to 2 places.
        int decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT cur.decimals FROM currency cur WHERE cur.code = @Code",
            new { Code = job.Currency }, cancellationToken: ct)) ?? 2;
        decimal? value = req.ManualCost is { } raw ? MoneyMath.Round(raw, decimals) : null;

        // No optimistic concurrency: last write wins.
        int rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc_line\r\n" +
            "SET manual_cost = @Value, updated_by = @UserId\r\n" +
            "WHERE doc_id = @JobId AND COALESCE(garage_line_key, id) = @LineKey AND NOT is_deleted",
            new { Value = value, JobId = jobId, LineKey = lineKey, UserId = await scope.UserIdAsync(ct) }, cancellationToken: ct));
        // Zero rows means the key resolves to no live line of this job, including a line of
        // another job or a deleted line.
        if (rows == 0)
            return ApiErrors.NotFound($"Line {lineKey} is not a line of job card {job.DocNo}.");

        return Results.Ok(new LineManualCostDto(lineKey, value));
    }
}
