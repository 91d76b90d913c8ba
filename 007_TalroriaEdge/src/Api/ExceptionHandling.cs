/*
 * Turns failures and unmatched API routes into JSON ApiError bodies. When an unhandled exception
 * reaches the handler branch, it reads the exception and trace id, ignores cancellations caused by
 * the client leaving, and asks Map for a status and body. It then logs the failure at a level set
 * by that status, hands it to an optional IErrorLogWriter with the caller's company and subject
 * claims, and writes the body unless the response has already started. A catch-all /api route
 * answers unmatched paths with a JSON 404, and TalroriaApiException lets API code pick its own
 * status and code.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Cross-cutting API safety net. Every unhandled exception and every unmatched
/// /api/** route answers with the uniform ApiError envelope instead of ASP.NET Core's
/// default page or an empty 404. A posting refusal keeps its own 422/409 and its
/// business code.
/// </summary>
internal static class ExceptionHandling
{
    public static IApplicationBuilder UseTalroriaExceptionHandler(this WebApplication app) =>
        app.UseExceptionHandler(branch => branch.Run(async context =>
        {
            var feature = context.Features.Get<IExceptionHandlerFeature>();
            var ex = feature?.Error;
            var logger = context.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger("Talroria.Edge.UnhandledException");
            // One id is reused in the log line, the persisted record and the reference text of the
            // 500, 503 and 504 messages, so a quoted reference can be matched to the server's
            // records.
            var traceId = System.Diagnostics.Activity.Current?.Id ?? context.TraceIdentifier;

            // The client walked away — there is nothing to answer and nothing worth logging.
            if (ex is OperationCanceledException && context.RequestAborted.IsCancellationRequested)
            {
                // Only a cancellation that coincides with an aborted request is dropped here; any
                // other OperationCanceledException falls through to Map and its default 500.
                logger.LogDebug("Request aborted by client: {Path}", context.Request.Path);
                return;
            }

            // A null exception, when the feature is absent, also maps to the default 500.
            var (status, error) = Map(ex, traceId);
            // Statuses of 500 and above (including 503 and 504) are logged as errors; every lower
            // status, such as a 422 duplicate, only as a warning.
            if (status >= 500)
                logger.LogError(ex, "Unhandled {Type} on {Method} {Path} (traceId {TraceId})",
                    ex?.GetType().Name ?? "exception", context.Request.Method,
                    context.Request.Path, traceId);
            else
                logger.LogWarning(ex, "Request failed {Status} on {Method} {Path} (traceId {TraceId})",
                    status, context.Request.Method, context.Request.Path, traceId);

            // Persist the error for alerting and root-cause analysis.
            try
            {
                // GetService rather than GetRequiredService, so an app without a registered writer
                // simply skips persisting.
                var writer = context.RequestServices.GetService<IErrorLogWriter>();
                if (writer is not null)
                {
                    Guid? companyId = null;
                    Guid? actor = null;
                    var user = context.User;
                    // Claims are read only for authenticated users; a missing or non-Guid
                    // "company" or "sub" value leaves that field null.
                    if (user?.Identity?.IsAuthenticated == true)
                    {
                        if (Guid.TryParse(user.FindFirst("company")?.Value, out var cid))
                            companyId = cid;
                        if (Guid.TryParse(user.FindFirst("sub")?.Value, out var sub))
                            actor = sub;
                    }
                    // Every status below 500 is recorded as "VALIDATION", including 409 conflicts
                    // and 400s.
                    await writer.WriteAsync(
                        kind: status >= 500 ? "UNHANDLED" : "VALIDATION",
                        ex: ex,
                        traceId: traceId,
                        method: context.Request.Method,
                        path: context.Request.Path,
                        statusCode: status,
                        companyId: companyId,
                        userId: actor);
                }
            }
            catch { /* error logging must never fail the request */ }

            // Logging and persisting run before this check, so a failure after the response began
            // is still recorded even though no body can follow.
            if (context.Response.HasStarted)
            {
                // The response is already in flight — nothing more can be written to it.
                // The log line above is all the record this failure gets.
                logger.LogWarning("Response already started (traceId {TraceId}); no envelope written.", traceId);
                return;
            }

            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsJsonAsync(error, context.RequestAborted);
        }));

    // ----- route fallback -----

    public static IEndpointRouteBuilder MapTalroriaApiNotFound(this IEndpointRouteBuilder app)
    {
        // A catch-all parameter has the lowest routing precedence, so this endpoint matches only
        // /api paths that no other endpoint claims. AllowAnonymous keeps an authorization policy
        // from answering the miss with a challenge instead of the 404.
        app.Map("/api/{**path}", (HttpContext ctx) => Results.Json(
            new ApiError(
                "NOT_FOUND",
                $"No API endpoint matches {ctx.Request.Method} {ctx.Request.Path}.",
                null, null),
            statusCode: StatusCodes.Status404NotFound)).AllowAnonymous();
        return app;
    }

    // ----- mapping -----

    private static (int Status, ApiError Body) Map(Exception? ex, string traceId)
    {
        // Case order matters: the guarded posting case must precede the general one, and
        // PostgresException derives from NpgsqlException, so its case has to come first or every
        // database error would become 503.
        switch (ex)
        {
            // A posting code of "PERIOD_CLOSED" gives 409; any code not listed in
            // IsPostingConflict, for example "BAD_QTY", falls to the next case and gives 422.
            case TalroriaPostingException p when IsPostingConflict(p.Code):
                return (StatusCodes.Status409Conflict, new ApiError(p.Code, p.Message, null, null));

            case TalroriaPostingException p:
                return (StatusCodes.Status422UnprocessableEntity, new ApiError(p.Code, p.Message, null, null));

            // The request could not be read: the caller's fault, not a database one.
            case BadHttpRequestException:
                return (StatusCodes.Status400BadRequest, new ApiError(
                    "BAD_REQUEST",
                    "The request body or parameters could not be read.",
                    null, null));

            case PostgresException pg:
                // SQLSTATE 23505 (unique violation) becomes 422 DUPLICATE; a state not listed
                // here, such as a syntax error, yields the generic 500.
                return pg.SqlState switch
                {
                    "23505" => (StatusCodes.Status422UnprocessableEntity, new ApiError("DUPLICATE",
                        "That value already exists. It may belong to a deleted record in the recycle bin — restore or purge it there.", null, null)),
                    "23503" => (StatusCodes.Status409Conflict, new ApiError("REFERENCED",
                        "This record is still referenced by other data.", null, null)),
                    "22003" => (StatusCodes.Status422UnprocessableEntity, new ApiError("NUMBER_TOO_BIG",
                        "A number is too big to save. Check the quantity, the price and the amounts.", null, null)),
                    "22001" => (StatusCodes.Status422UnprocessableEntity, new ApiError("TEXT_TOO_LONG",
                        "A text is too long to save. Shorten it and try again.", null, null)),
                    "23502" or "23514" => (StatusCodes.Status422UnprocessableEntity, new ApiError("VALIDATION",
                        "The data did not satisfy a database rule.", null, null)),
                    "40001" or "40P01" => (StatusCodes.Status409Conflict, new ApiError("CONCURRENT_UPDATE",
                        "Another change landed first. Please retry.", null, null)),
                    _ => Internal(traceId),
                };

            // Reached for Npgsql failures that carry no server SQLSTATE, such as connection
            // errors.
            case NpgsqlException:
                return (StatusCodes.Status503ServiceUnavailable, new ApiError("DB_UNAVAILABLE",
                    "The database is not reachable. Reference: " + traceId, null, null));
            case TimeoutException:
                return (StatusCodes.Status504GatewayTimeout, new ApiError("TIMEOUT",
                    "The operation took too long. Reference: " + traceId, null, null));

            // The exception's status and message are sent to the client exactly as given.
            case TalroriaApiException h:
                return (h.StatusCode, new ApiError(h.Code, h.Message, null, null));

            default:
                return Internal(traceId);
        }
    }

    /// <summary>
    /// The client sees only the trace id, never the exception text.
    /// </summary>
    private static (int Status, ApiError Body) Internal(string traceId) =>
        (StatusCodes.Status500InternalServerError, new ApiError(
            "INTERNAL",
            "Something went wrong. Quote reference " + traceId + " to support.",
            null, null));

    /// <summary>Posting refusals that conflict with the current state answer 409; all other
    /// posting refusals answer 422.</summary>
    private static bool IsPostingConflict(string code) => code switch
    {
        "CHAIN_CHILDREN" or "DOC_STATE" or "PERIOD_CLOSED" or "PERIOD_FILED"
            or "JOB_NOT_OPEN" or "JOB_CLOSED" or "QUOTE_LOST" or "QUOTE_ALREADY_CONVERTED"
            or "GARAGE_JOB_CHANGED" or "CONCURRENT_UPDATE" => true,
        _ => false,
    };
}

/// <summary>A refusal raised by the API itself, carrying its HTTP status and error code.</summary>
internal sealed class TalroriaApiException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, which is where Map reads it as the ApiError message.
    /// </summary>
    public TalroriaApiException(int statusCode, string code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }
    public string Code { get; }
}
