/*
 * Guards report endpoints using the requesting user's flags. Each check returns a 403
 * PERMISSION_DENIED result to send back, or null meaning the caller may go on. A null user passes
 * every check. Owner analytics needs all-branch access and cost visibility, while admins pass the
 * cost check without the cost flag.
 */
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static class ReportSecurity
{
    internal static async ValueTask<IResult> RequireOwnerAnalyticsAsync(RequestScope scope, string reportName, CancellationToken ct)
    {
        var user = await scope.UserAsync(ct);
        // Branch scope is checked first, so a branch-limited user who also lacks cost rights gets
        // the branch message.
        if (user is not null && !user.AllBranches)
        {
            return PermissionDenied(reportName + " is a company-wide management report. It is available only to all-branch users.");
        }

        if (user is not null && !user.IsAdmin && !user.CanSeeCost)
        {
            return PermissionDenied(reportName + " includes cost and profit figures. This user is not allowed to see cost.");
        }

        return null;
    }

    internal static async ValueTask<bool> CanSeeCostAsync(RequestScope scope, CancellationToken ct)
    {
        var user = await scope.UserAsync(ct);
        // Same rule as RequireCostAccessAsync, returned as a bool rather than a 403.
        return user is null || user.IsAdmin || user.CanSeeCost;
    }

    internal static async ValueTask<IResult> RequireCostAccessAsync(RequestScope scope, string reportName, CancellationToken ct)
    {
        var user = await scope.UserAsync(ct);
        return user is not null && !user.IsAdmin && !user.CanSeeCost
            ? PermissionDenied(reportName + " includes cost and profit figures. This user is not allowed to see cost.")
            : null;
    }

    private static IResult PermissionDenied(string message) =>
        Results.Json(new ApiError("PERMISSION_DENIED", message), statusCode: StatusCodes.Status403Forbidden);
}
