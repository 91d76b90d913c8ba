/*
 * Checks an approval decision before the endpoint runs, and either denies it or passes it on
 * through next. It reads the request's raised-by user, document type and total, then the company's
 * policy setting, then the caller's role limits. All reads use one connection and stay within the
 * current company. Any missing input (no user, an unparseable id, or an unknown request) lets the
 * call through unchanged, so the endpoint decides those cases itself.
 */
using System.Linq;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Api;
using Talroria.Contracts;

namespace Talroria.Edge.Security.Model;

/// <summary>
/// The Segregation-of-Duties backstop for decisions. It acts on POSTs to the approvals-decide route only and only when the action
/// is an approval. Two prohibitions:
///  - ApprovalSelfDenied — you cannot approve a request you raised, when the company turns it on (<c>security.sod-policy</c>);
///  - ApprovalLimitExceeded — you cannot approve above the highest approval limit of your roles (administrators are exempt).
/// Rejecting is never blocked.
/// </summary>
public sealed class SodFilter : IEndpointFilter
{
    public const string SelfCode = "SOD_SELF_APPROVAL";
    public const string LimitCode = "SOD_APPROVAL_LIMIT";
    public const string PolicyKey = "security.sod-policy";

    private readonly IUserContextAccessor _users;
    private readonly NpgsqlDataSource _db;
    private readonly RequestScope _scope;

    public SodFilter(IUserContextAccessor users, NpgsqlDataSource db, RequestScope scope) { _users = users; _db = db; _scope = scope; }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        // Only the exact three-segment shape approvals/{id}/decide qualifies; deeper or shorter
        // paths skip the checks.
        var decideRoute = PermissionCatalog.NormalizedSegments(http.Request.Path.Value ?? "/");

        if (!HttpMethods.IsPost(http.Request.Method) || decideRoute.Length != 3 || decideRoute[0] != "approvals" || decideRoute[2] != "decide")
            return await next(ctx);

        var dto = ctx.Arguments.OfType<ApprovalDecisionRequest>().FirstOrDefault();
        // The comparison ignores case, so "approve" also counts. A missing body or any other
        // action skips every check.
        if (!string.Equals(dto?.Action, "APPROVE", System.StringComparison.OrdinalIgnoreCase)) return await next(ctx);

        var user = await _users.GetAsync(http.RequestAborted);
        if (user is null) return await next(ctx);

        // The id comes from route values, not from the path segments above.
        if (!System.Guid.TryParse(http.Request.RouteValues["id"]?.ToString(), out var requestId)) return await next(ctx);
        var ct = http.RequestAborted;
        var companyId = await _scope.CompanyIdAsync(ct);

        await using var conn = await _db.OpenConnectionAsync(ct);
        // The inner join means a request whose doc row is absent reads as not found. A null total
        // becomes 0.
        var row = await conn.QuerySingleOrDefaultAsync<(System.Guid RequestedBy, string DocType, decimal GrandTotal)?>(new CommandDefinition("""
            SELECT r.requested_by, r.doc_type, COALESCE(d.grand_total, 0)
            FROM approval_request r JOIN doc d ON d.id = r.doc_id
            WHERE r.id = @Id AND r.company_id = @C AND NOT r.is_deleted
            """, new { Id = requestId, C = companyId }, cancellationToken: ct));
        if (row is null) return await next(ctx);

        var policyJson = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted", new { C = companyId, K = PolicyKey }, cancellationToken: ct));
        // The self-approval rule is off unless the stored setting explicitly turns it on.
        var policy = SodPolicy.Parse(policyJson);

        // This runs before the limit query, so a self-approval is refused without loading any
        // limits.
        if (row.Value.RequestedBy == user.UserId && policy.ForbidSelfApprovalAlways)
            return FilterSupport.Deny(http, SelfCode, "Company policy: the person who raised a document can never approve it. Another approver must act.");

        // Limits set for any of the user's roles apply, whether they match this document type or
        // have no type at all.
        var limits = (await conn.QueryAsync<decimal>(new CommandDefinition("""
            SELECT al.max_amount FROM approval_limit al
            WHERE al.company_id = @C AND NOT al.is_deleted
              AND (al.doc_type IS NULL OR al.doc_type = @Type)
              AND al.role_id IN (SELECT ur.role_id FROM user_role ur WHERE ur.user_id = @U AND NOT ur.is_deleted)
            """, new { C = companyId, Type = row.Value.DocType, U = user.UserId }, cancellationToken: ct))).ToList();

        // The highest limit wins. With limits 5000 and 20000, a total of 15000 passes and 25000 is
        // refused. A user with no limits at all is never stopped here.
        if (limits.Count > 0 && row.Value.GrandTotal > limits.Max() && !user.IsAdmin)
            return FilterSupport.Deny(http, LimitCode, $"This document ({row.Value.GrandTotal:N2}) is above the most your role may approve ({limits.Max():N2}). A higher approver must act.");

        return await next(ctx);
    }
}

public sealed record SodPolicy(bool ForbidSelfApprovalAlways)
{
    /// <summary>
    /// A blank value, malformed JSON, or a missing property all give false.
    /// </summary>
    public static SodPolicy Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new SodPolicy(false);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a JSON boolean true enables the rule; the string "true" or the number 1 leave
            // it off.
            return new SodPolicy(root.TryGetProperty("forbidSelfApprovalAlways", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.True);
        }
        catch { return new SodPolicy(false); }
    }
}
