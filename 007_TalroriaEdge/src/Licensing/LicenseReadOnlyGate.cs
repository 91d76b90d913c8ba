using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Licensing;

/// <summary>
/// A read-only licence keeps the licensed surface usable for viewing, printing, exporting and
/// backing up, but refuses new work and changes with LICENSE_READ_ONLY.
///
/// One filter over the whole licensed surface rather than a per-endpoint guard, so no route can
/// be missed. Reading requests (GET, HEAD, OPTIONS), auth routes and the routes listed below stay
/// reachable.
/// </summary>
public static class LicenseReadOnlyGate
{
    public const string Code = "LICENSE_READ_ONLY";

    // Mutating routes that stay open while read-only; "*" matches any single path segment.
    private static readonly string[][] AllowedWhileReadOnly =
    [
        P("license"),
        P("settings/backup"),
        P("reports"),
        P("exceptions/run"),                  // exception rules are reporting, not writes
        P("vat/corporate-tax/preview"),
        P("rcm/evaluate"),
        P("label-cipher/encode"),
        P("label-cipher/decode"),
        P("templates/preview-pdf"),
        P("templates/validate"),
        P("sharing/docs/*/whatsapp"),
        P("garage/checklists/*/share/whatsapp"),
        P("garage/jobs/*/estimates/*/share/whatsapp"),
        P("garage/daily-report/send"),
        P("users"),
        P("admin/security"),
        P("admin/support-access"),
        P("admin/diagnostics"),
        P("update"),
        P("notifications")
    ];

    private static string[] P(string pattern) =>
        pattern.Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Request methods that read (GET, HEAD, OPTIONS) always pass, before any path parsing; every
    /// other method must match an allowed prefix or the "auth" root.
    /// </summary>
    public static bool IsAllowedWhileReadOnly(string method, string path)
    {
        if (HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method))
            return true;

        var segs = PermissionCatalog.NormalizedSegments(path);
        // An empty path (the root) has nothing to match against, so it passes.
        if (segs.Length == 0) return true;
        if (segs[0] == "auth") return true;               // logout etc.

        foreach (var pattern in AllowedWhileReadOnly)
            if (Matches(pattern, segs)) return true;

        return false;
    }

    /// <summary>
    /// Prefix match: the pattern only has to cover the leading segments, so "reports" also opens
    /// "reports/x/y". Comparison is ordinal, so segment case must already be normalised.
    /// </summary>
    private static bool Matches(string[] pattern, string[] path)
    {
        // A path shorter than the pattern can never match; this also keeps path[i] in range below.
        if (path.Length < pattern.Length) return false;
        for (var i = 0; i < pattern.Length; i++)
            if (pattern[i] != "*" && !string.Equals(pattern[i], path[i], StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// A blank reason gets a default sentence; otherwise any trailing dots are trimmed and exactly
    /// one is added, so "Expired." and "Expired" both read "Expired.".
    /// </summary>
    public static IResult ReadOnlyResult(string reason) => Results.Json(
        new ApiError(
            Code,
            (string.IsNullOrWhiteSpace(reason) ? "This licence is read-only." : reason.TrimEnd('.') + ".") +
            " You can still view, print, export and back up your data; new entries and changes are blocked until a licence is activated in Settings > License.",
            null,
            "https://portal.licensing.example"),
        statusCode: StatusCodes.Status402PaymentRequired);

    /// <summary>
    /// Adds the read-only gate as an endpoint filter to the given endpoints.
    /// </summary>
    public static TBuilder AddLicenseReadOnlyGate<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var entitlements = http.RequestServices.GetService<IEntitlements>();
            // No registered entitlements, or any state other than ReadOnly, lets the request
            // through untouched.
            if (entitlements is null || entitlements.State != LicenseState.ReadOnly)
                return await next(ctx);

            if (IsAllowedWhileReadOnly(http.Request.Method, http.Request.Path.Value ?? "/"))
                return await next(ctx);

            // Only these two entitlement types carry a reason; for any other type reason stays
            // null and the default wording is used.
            var reason = (entitlements as EvaluationEntitlements)?.Reason
                ?? (entitlements as LicenseAgent)?.Reason;
            return ReadOnlyResult(reason);
        });
}
