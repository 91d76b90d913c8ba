/*
 * Refuses a mutating request whose submitted voucher date lies too many days before or after
 * today, as set in a per-company JSON setting. InvokeAsync first lets through non-mutations,
 * requests without a readable yyyy-MM-dd date, and exempt users, and only then opens a connection
 * to read the setting. Parse turns that setting into a policy, and a refusal carries the exempt
 * permission name with the code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Security.Model;

/// <summary>The backdating door: a mutation whose carried voucher date
/// falls outside the tenant's setting — backwards past MaxDaysBack or, when set, forwards past
/// MaxDaysAhead — is refused in plain terms unless the principal is the administrator or may
/// backdate on the route's accounting object. A tenant without the setting keeps the free
/// behaviour. Only object routes carry a date; every other mutation passes untouched.</summary>
public sealed class BackdatingFilter : IEndpointFilter
{
    public const string Code = "BACKDATING_NOT_ALLOWED";
    public const string SettingKey = "security.backdating";
    public const string ExemptPerm = "accounting.backdate";

    private readonly IUserContextAccessor _users;
    private readonly NpgsqlDataSource _db;
    private readonly RequestScope _scope;
    public BackdatingFilter(IUserContextAccessor users, NpgsqlDataSource db, RequestScope scope)
    {
        _users = users;
        _db = db;
        _scope = scope;
    }

    /// <summary>
    /// An absent setting, or text that fails to parse as JSON, yields a disabled policy, so the
    /// tenant keeps dating freely.
    /// </summary>
    public static BackdatingPolicyDto Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new BackdatingPolicyDto(false, 0, null);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var enabled = root.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
            // Clamped to 0..3650, so 5000 becomes 3650 and -2 becomes 0; when absent it is 0,
            // which refuses every past date once enabled.
            var back = root.TryGetProperty("maxDaysBack", out var b) && b.TryGetInt32(out var bv) ? Math.Clamp(bv, 0, 3650) : 0;
            // Null means there is no forward limit at all, while 0 forbids any future date.
            int? ahead = root.TryGetProperty("maxDaysAhead", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var av)
                ? Math.Clamp(av, 0, 3650) : null;
            return new BackdatingPolicyDto(enabled, back, ahead);
        }
        catch (JsonException) { return new BackdatingPolicyDto(false, 0, null); }
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        if (!FilterSupport.IsMutating(http.Request.Method)) return await next(ctx);

        var submit = ctx.Arguments.OfType<DocSubmitRequest>().FirstOrDefault();
        if (submit is null || string.IsNullOrWhiteSpace(submit.Date)) return await next(ctx);
        // A date not in exact yyyy-MM-dd form is not judged here and passes.
        if (!DateTime.TryParseExact(submit.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date)) return await next(ctx);

        var ct = http.RequestAborted;
        var user = await _users.GetAsync(ct);
        // The exemption check comes before the database read, so exempt users cost no query; a
        // request with no resolved user also passes.
        if (user is null || user.IsAdmin
            || user.Can(ObjectRoutes.AccountingObjectOf(http.Request.Path.Value ?? ""), "backdate"))
            return await next(ctx);

        var companyId = await _scope.CompanyIdAsync(ct);
        await using var conn = await _db.OpenConnectionAsync(ct);
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = SettingKey }, cancellationToken: ct));

        var policy = Parse(json);
        if (!policy.Enabled) return await next(ctx);

        // Whole days from today by the server's local clock: with MaxDaysBack 2, a voucher dated 3
        // days ago gives -3 < -2 and is refused, while one dated 2 days ago passes.
        var offset = (date.Date - DateTime.Today).Days;
        if (offset < -policy.MaxDaysBack)
            return FilterSupport.Deny(http, Code,
                $"Vouchers may be dated at most {policy.MaxDaysBack} day(s) back. Use today's date, "
                + "or ask an administrator who may backdate.", ExemptPerm);

        if (policy.MaxDaysAhead is { } ahead && offset > ahead)
            return FilterSupport.Deny(http, Code,
                $"Vouchers may be dated at most {ahead} day(s) ahead. Use a nearer date, "
                + "or ask an administrator.", ExemptPerm);

        return await next(ctx);
    }
}
