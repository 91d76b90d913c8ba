using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>The end-of-day report the owner reads on the dashboard: the figures of one business day, read from one
/// snapshot and gated by what the user may see.</summary>
public static class GarageDailyDigestApi
{
    public const string ManagerKey = "settings.amend";
    public const string AccountingView = "accounting.view";

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/daily-digest", GetAsync);
    }

    /// <summary>Who may read the report at all: holders of the management key or of the accounting view.</summary>
    internal static bool MayRead(TalroriaUser? user) => user is null || user.Has(ManagerKey) || user.Has(AccountingView);

    public static Task<IResult> GetAsync(string? date, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => GetCoreAsync(date, ent, db, scope, null, ct);

    /// <summary>The endpoint proper with the time zone made substitutable: <paramref name="zone"/> null uses the
    /// company's own zone, non-null overrides it.</summary>
    internal static async Task<IResult> GetCoreAsync(string? date, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, TimeZoneInfo? zone, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        var user = await scope.UserAsync(ct);
        if (!MayRead(user)) return ApiErrors.Forbidden("Missing permission settings.amend (or accounting.view): the daily report is for the owner and the accountant.");

        var companyId = await scope.CompanyIdAsync(ct);
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Every figure of the report is read from one read-only snapshot.
        await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        // Marking the transaction read-only makes any write attempted while building the digest
        // fail instead of committing.
        await using (var ro = new NpgsqlCommand("SET TRANSACTION READ ONLY", conn, tx))
            await ro.ExecuteNonQueryAsync(ct);

        // One clock for the whole report: "today" and the default "yesterday" are the company's business days.
        var clock = await GarageClock.CreateAsync(conn, tx, companyId, zone: zone, ct: ct);
        DateOnly day;
        var text = date?.Trim() ?? "";
        // An empty date means yesterday, the last complete business day; the keywords ignore case.
        if (text.Length == 0 || text.Equals("yesterday", StringComparison.OrdinalIgnoreCase))
            day = clock.Today.AddDays(-1);
        else if (text.Equals("today", StringComparison.OrdinalIgnoreCase))
            day = clock.Today;
        else if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                     System.Globalization.DateTimeStyles.None, out day))
            return GarageErrors.Validation("DATE_INVALID", "date must be written yyyy-MM-dd (or today / yesterday).");

        // Future days are rejected.
        if (day > clock.Today) return GarageErrors.Validation("DATE_INVALID", "The daily report is for today or an earlier day.");

        var access = new DigestAccess(GarageAccess.CanSeePrices(user), GarageAccess.CanSeeCost(user),
            allBranches, allowed);
        var digest = await GarageDailyDigest.BuildAsync(conn, tx, companyId, day, access, ct, zone);
        // The commit only ends the read-only snapshot; nothing was written.
        await tx.CommitAsync(ct);
        return Results.Ok(digest);
    }
}
