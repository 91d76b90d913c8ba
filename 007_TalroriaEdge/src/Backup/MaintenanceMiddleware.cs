using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Talroria.Contracts;
using Talroria.Edge.Backup;

namespace Talroria.Edge.Backup;

// Registered pipeline-wide (not a controller filter) so NO /api request can slip
// past — any request that races a restore is refused up front.
internal sealed class MaintenanceMiddleware
{
    private RequestDelegate next;
    private IMaintenanceGate gate;
    private const string RestorePrefix = "/api/v1/settings/backup/restore";

    public MaintenanceMiddleware(RequestDelegate next, IMaintenanceGate gate)
    { this.next = next; this.gate = gate; }

    public Task InvokeAsync(HttpContext ctx)
    {
        // Only /api paths are refused, and the restore endpoints stay reachable so the restore
        // itself can be driven and polled. StartsWithSegments matches whole segments, so "/apix"
        // is not blocked.
        if (gate.IsActive
            && ctx.Request.Path.StartsWithSegments("/api")
            && !ctx.Request.Path.StartsWithSegments(RestorePrefix))
        {
            // Retry-After tells clients to back off for 30 seconds.
            ctx.Response.StatusCode = 503; ctx.Response.Headers.RetryAfter = "30";
            return ctx.Response.WriteAsJsonAsync(new ApiError("MAINTENANCE",
                (gate.Reason ?? "Talroria is being restored from a backup.") + " Please wait a minute and try again — nothing you have already saved is lost."));
        }
        return next(ctx);
    }
}
