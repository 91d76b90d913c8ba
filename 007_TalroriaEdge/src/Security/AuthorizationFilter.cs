using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Routing;
using Talroria.Contracts;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Security;

/// <summary>
/// Endpoint filter that enforces <see cref="PermissionCatalog"/>: each request needs the permission
/// its method and route map to. <c>/auth</c> routes are exempt, unmapped routes are denied outside
/// development, the support identity is read-only and administrators pass without checks.
/// Returns 403 when a report is one the user's roles do not allow, or when the user's object access
/// (for a route that resolves to no object, their <c>Permissions</c>) does not grant the route.
/// </summary>
public sealed class AuthorizationFilter : IEndpointFilter
{
    /// <summary>
    /// Shared key in HttpContext.Items through which AuditFilter learns which permission was
    /// refused.
    /// </summary>
    public const string DeniedPermKeyItem = "talroria.security.deniedPermKey";

    // Which (method, route) pairs this process has already warned about. TryAdd gives exactly
    // one winner under parallel requests.
    private static readonly ConcurrentDictionary<string, byte> UngatedReported =
        new(StringComparer.Ordinal);

    private readonly IUserContextAccessor _users;
    private readonly SecuritySchema _schema;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<AuthorizationFilter> _log;

    public AuthorizationFilter(IUserContextAccessor users, SecuritySchema schema, IHostEnvironment environment, ILogger<AuthorizationFilter> log)
    {
        _users = users;
        _schema = schema;
        _environment = environment;
        _log = log;
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        var method = http.Request.Method;
        var path = http.Request.Path.Value ?? "/";
        var ct = http.RequestAborted;

        var segments = PermissionCatalog.NormalizedSegments(path);

        // /auth routes are exempt — pass through untouched.
        if (segments.Length > 0 && segments[0] == "auth")
        {
            // Checked before the catalogue lookup, so /auth routes need no permission and pass
            // even when the permission schema is absent.
            return await next(ctx);
        }

        string? required = PermissionCatalog.Required(method, path);
        if (required is null)
        {
            // No permission mapped. Fail shut outside development so an unmapped endpoint can
            // never be invisibly open; development still serves it as a repair path.
            if (!PermissionCatalog.IsKnownRoute(path) && !_environment.IsDevelopment())
            {
                ReportUngatedOnce(http, method, path);
                return Denied(http, "security.unmapped-route", method, path);
            }

            // Reached for known routes without a permission and for any route in development;
            // ReportUngatedOnce itself ignores known routes.
            ReportUngatedOnce(http, method, path);
            return await next(ctx);
        }

        // Permission tables not in place yet.
        if (!await _schema.HasPermCatalogAsync(ct))
        {
            // Denial uses "security.schema-ready" as the recorded key, so the audit row shows the
            // schema, not the user, caused the refusal.
            return _environment.IsDevelopment()
                ? await next(ctx)
                : Denied(http, "security.schema-ready", method, path);
        }

        var user = await _users.GetAsync(ct);
        if (user is null)
        {
            // An unresolved user is refused with the permission the route would need, rather than
            // a separate unauthenticated status.
            return Denied(http, required, method, path);
        }

        // Support access is observe-only: every non-GET by the support identity is refused
        // here, before the administrator bypass.
        if (user.UserId == Support.SupportAccess.SupportUserId && !HttpMethods.IsGet(method))
        {
            http.Items[DeniedPermKeyItem] = "support.read-only";
            // Built directly rather than through Denied so the message names read-only support,
            // while the recorded key is "support.read-only".
            return Results.Json(
                new ApiError("PERMISSION_DENIED", "Support access is read-only. This action must be performed by the customer."),
                statusCode: (int)HttpStatusCode.Forbidden);
        }

        // Administrators bypass permission checks.
        if (user.IsAdmin)
        {
            return await next(ctx);
        }

        // A report the user's roles do not allow is refused with its own code.
        if (await ReportAccess.DeniedAsync(http, user, segments, ct) is { } reportDenied)
        {
            return reportDenied;
        }

        // A route that resolves to an object is decided by the user's object access; any other is
        // decided by its legacy key, compared exactly. An administrator never reaches this check.
        var need = ObjectRoutes.Resolve(method, path);
        if (need is null ? user.Permissions.Contains(required) : user.Can(need.Object, need.Action))
        {
            return await next(ctx);
        }

        return Denied(http, required, method, path);
    }

    // Warns once per method and route template about a route without a catalogue entry.
    private void ReportUngatedOnce(HttpContext http, string method, string path)
    {
        // Checked first so nothing is added to the dictionary while warnings are not logged.
        if (!_log.IsEnabled(LogLevel.Warning))
        {
            return;
        }

        if (PermissionCatalog.IsKnownRoute(path))
        {
            return;
        }

        // The route template is used when available so "/items/1" and "/items/2" share one warning
        // instead of one per id.
        string template = (http.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText ?? path;
        string key = $"{method.ToUpperInvariant()} {template}";

        if (!UngatedReported.TryAdd(key, 0))
        {
            return;
        }

        _log.LogWarning(
            "{Route} has no PermissionCatalog entry. Development serves it for repair; non-development environments deny it. Add the route to Security/PermissionCatalog.Rules or confirm that it belongs in the exempt block.",
            key);
    }

    private static IResult Denied(HttpContext http, string permKey, string method, string path)
    {
        // Set before the result is returned so AuditFilter can read it after the filter pipeline
        // unwinds.
        http.Items[DeniedPermKeyItem] = permKey;

        return Results.Json(
            new ApiError("PERMISSION_DENIED", $"Permission '{permKey}' is required for {method.ToUpperInvariant()} {path}."),
            statusCode: (int)HttpStatusCode.Forbidden);
    }
}
