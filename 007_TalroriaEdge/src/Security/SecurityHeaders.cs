/*
 * Adds middleware that registers a callback to set browser protection headers just before each
 * response's headers are sent, so responses written by any later middleware or endpoint also get
 * them.
 */
using Microsoft.AspNetCore.Builder;

namespace Talroria.Edge.Security;

public static class SecurityHeaders
{
    // Restrictive defaults: only self (+ ws/wss for sockets).
    // blob: is never granted to connect-src.
    internal const string Policy =
        "default-src 'self'; "
      + "script-src 'self' 'wasm-unsafe-eval'; "
      + "style-src 'self' 'unsafe-inline'; "
      + "img-src 'self' data: blob:; "
      + "font-src 'self' data:; "
      + "connect-src 'self' ws: wss:; "
      + "media-src 'self' data: blob:; "
      + "worker-src 'self' blob:; "
      + "frame-src 'self' blob:; "
      + "object-src 'self' blob:; "
      + "manifest-src 'self'; "
      + "base-uri 'self'; "
      + "form-action 'self'; "
      + "frame-ancestors 'self'";

    public static IApplicationBuilder UseTalroriaSecurityHeaders(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            // OnStarting must be registered before the response begins, so this middleware belongs
            // ahead of anything that writes a body.
            context.Response.OnStarting(() =>
            {
                var h = context.Response.Headers;
                h["X-Content-Type-Options"] = "nosniff";
                h["X-Frame-Options"] = "SAMEORIGIN";
                h["Referrer-Policy"] = "same-origin";
                // Segment matching ignores case: /approve and /APPROVE/7 skip the policy, while
                // /approved still gets it.
                if (!context.Request.Path.StartsWithSegments("/approve",
                        StringComparison.OrdinalIgnoreCase))
                    h["Content-Security-Policy"] = Policy;
                return Task.CompletedTask;
            });
            await next();
        });
    }
}
