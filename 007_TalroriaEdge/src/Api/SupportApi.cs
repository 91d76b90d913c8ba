/*
 * Serves the support-access and diagnostics endpoints as static handlers that take injected
 * services. Granting stores a time-limited grant, audits it and returns a token built from the
 * grant and the company id. Revoking reads the current grant before removing it, so the audit
 * entry can describe it. Status reads the same stored grant. Diagnostics checks a feature gate and
 * sign-in, builds a zip bundle around a licence and build overview, audits the export and returns
 * the file.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Data;
using Talroria.Edge.Security;
using Talroria.Edge.Support;

namespace Talroria.Edge.Api;

internal static class SupportApi
{
    public static async Task<IResult> GetAccessAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var grant = await SupportAccess.ReadAsync(conn, ct);
        // One timestamp feeds both the active flag and the remaining minutes, so they cannot
        // disagree; with no grant or a grant that is not live, the flag is false and minutes are
        // 0.
        var now = DateTimeOffset.UtcNow;
        // Remaining minutes round up, so 90.2 minutes left reports 91 and any live remainder
        // reports at least 1.
        return Results.Ok(new SupportAccessStatusDto(grant is not null && grant.IsLive(now),
            grant?.GrantedAt, grant?.ExpiresAt, grant?.GrantedByUsername, grant?.Reference,
            grant is not null && grant.IsLive(now)
                ? (int)Math.Ceiling((grant.ExpiresAt - now).TotalMinutes) : 0));
    }

    public static async Task<IResult> GrantAccessAsync(SupportAccessRequestDto req, NpgsqlDataSource db,
                                                       RequestScope scope, IUserContextAccessor users,
                                                       JwtKeys keys, IAuditWriter audit, CancellationToken ct)
    {
        var user = await users.GetAsync(ct);
        if (user is null)
        {
            return ApiErrors.Forbidden("Sign in to grant support access.");
        }
        // Support access cannot extend or renew itself: only an employee
        // session can grant it.
        if (user.UserId == SupportAccess.SupportUserId)
        {
            return ApiErrors.Forbidden("Support access cannot be granted from a support session.");
        }

        // A null request or a missing Hours gives 4 hours; 0 becomes 1 and 100 becomes 72.
        var hours = Math.Clamp(req?.Hours ?? 4, 1, 72);
        var now = DateTimeOffset.UtcNow;
        // A blank or whitespace-only reference is stored as null; otherwise it is trimmed.
        var grant = new SupportGrant(Guid.NewGuid(), now, now.AddHours(hours),
            user.Username, string.IsNullOrWhiteSpace(req?.Reference) ? null : req.Reference.Trim());
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The grant is stored and audited before the token is issued, so a returned token always
        // has a stored grant behind it.
        await SupportAccess.WriteAsync(conn, grant, user.UserId, ct);
        await audit.WriteAsync("admin.support.access-granted", "support", null,
            new { grant.GrantId, grant.ExpiresAt, hours, grant.Reference }, ct);
        return Results.Ok(new SupportAccessGrantedDto(
            SupportAccess.IssueToken(grant, companyId, keys), grant.ExpiresAt, grant.Reference));
    }

    public static async Task<IResult> RevokeAccessAsync(NpgsqlDataSource db, IUserContextAccessor users,
                                                        IAuditWriter audit, CancellationToken ct)
    {
        var user = await users.GetAsync(ct);
        if (user is null)
        {
            return ApiErrors.Forbidden("Sign in to end support access.");
        }
        await using var conn = await db.OpenConnectionAsync(ct);
        // The existing grant is read before it is revoked; with none, the audit records a null
        // GrantId and wasLive false.
        var existing = await SupportAccess.ReadAsync(conn, ct);
        await SupportAccess.RevokeAsync(conn, ct);
        await audit.WriteAsync("admin.support.access-revoked", "support", null,
            new { existing?.GrantId, wasLive = existing?.IsLive(DateTimeOffset.UtcNow) ?? false }, ct);
        // Revoking reports success whether or not a grant existed.
        return Results.Ok(new { ok = true });
    }

    // Support bundle export. Export is audited, and exception stack traces
    // are included only for users holding the security.amend permission.
    public static async Task<IResult> DiagnosticsAsync(IEntitlements ent, NpgsqlDataSource db,
                                                       Microsoft.Extensions.Configuration.IConfiguration configuration,
                                                       RequestScope scope, IUserContextAccessor users,
                                                       IAuditWriter audit, CancellationToken ct)
    {
        // The feature gate runs before the sign-in check, so an unlicensed call is refused even
        // when signed out.
        var blocked = ApiErrors.FeatureGate(ent, Feature.Analytics);
        if (blocked is not null)
        {
            return blocked;
        }
        var user = await users.GetAsync(ct);
        if (user is null)
        {
            return ApiErrors.Forbidden("Sign in to export diagnostics.");
        }

        var includeStacks = user.Has("security.amend");
        var companyId = await scope.CompanyIdAsync(ct);
        // Features list only those the entitlements grant, while limits list every Limit value
        // with its usage and cap.
        var overview = new
        {
            supportMode = true,
            licence = ent.State.ToString(),
            licenceValidUntil = ent.ExpiresAt.ToString("yyyy-MM-dd"),
            productVersion = BuildInfo.ProductVersion,
            sourceRevision = BuildInfo.SourceRevision,
            dataMode = DataMode.Current(),
            features = Enum.GetValues<Feature>().Where(ent.Has).Select(f => f.ToString()).ToArray(),
            limits = Enum.GetValues<Limit>().Select(l => new { name = l.ToString(), inUse = ent.InUse(l), cap = ent.Cap(l) }).ToArray()
        };
        var bundle = await DiagnosticsBundle.BuildAsync(db, configuration, companyId, user.Username,
            includeStacks, BuildInfo.ProductVersion, overview, ct);
        // The audit records the bundle's name, zip size in bytes, error count and whether stacks
        // were included.
        await audit.WriteAsync("admin.support.diagnostics-export", "diagnostics", null,
            new { bundle.FileName, bundle.Zip.Length, bundle.ErrorCount, stacksIncluded = bundle.StacksIncluded }, ct);
        return Results.File(bundle.Zip, "application/zip", bundle.FileName);
    }
}
