/*
 * Adds fixed security headers to each response that passes through this middleware, plus the
 * Content-Security-Policy on every path except those under /approve.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Primitives;

namespace Talroria.Edge.Security;

public static class SecurityHeaders
{
    // Served as a header, so frame-ancestors is honoured.
    internal const string Policy = "default-src 'self'; script-src 'self' 'wasm-unsafe-eval'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self' data:; connect-src 'self' ws: wss:; media-src 'self' data: blob:; worker-src 'self' blob:; frame-src 'self' blob:; object-src 'self' blob:; manifest-src 'self'; base-uri 'self'; form-action 'self'; frame-ancestors 'self'";

    public static IApplicationBuilder UseTalroriaSecurityHeaders(this IApplicationBuilder app) => app.Use(async (context, next) =>
    {
        // Registering the callback before next() sets the headers just before the response starts,
        // so they also cover responses written by later middleware or endpoints.
        context.Response.OnStarting(() =>
        {
            var headers = context.Response.Headers;
            headers["X-Content-Type-Options"] = "nosniff";
            headers["X-Frame-Options"] = "SAMEORIGIN";
            headers["Referrer-Policy"] = "same-origin";
            // This is a case-insensitive segment match, so "/approve" and "/Approve/x" skip the
            // policy but "/approved" still gets it.
            if (!context.Request.Path.StartsWithSegments("/approve", StringComparison.OrdinalIgnoreCase))
            {     // the /approve page opts out of the CSP
                headers["Content-Security-Policy"] = Policy;
            }
            return Task.CompletedTask;
        });
        await next();
    });
}
