using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;
using Talroria.Edge.Security.Objects;

namespace Talroria.Edge.Security;

/// <summary>
/// Endpoint filter that lets a write post into a closed financial year when the request
/// carries an <c>X-Period-Override-Reason</c> header.
/// <para>The caller must hold the <c>period-override</c> permission on the accounting object
/// of the request path (403 PERMISSION_DENIED otherwise). The reason may arrive URI-escaped;
/// it is decoded, trimmed, must be at least <see cref="MinReasonLength"/> characters
/// (422 VALIDATION otherwise) and is cut to 500 characters. The rest of the pipeline then
/// runs inside a <see cref="Talroria.Edge.Domain.PeriodOverride"/> scope carrying the reason
/// and the user's id. GET/HEAD/OPTIONS and requests without the header pass straight through.</para>
/// </summary>
public sealed class PeriodOverrideFilter : IEndpointFilter
{
    public const string HeaderName = "X-Period-Override-Reason";
    /// <summary>
    /// Stored in the request items when refused; the check itself uses only the "period-override"
    /// action.
    /// </summary>
    public const string PermKey = "accounting.period-override";
    public const int MinReasonLength = 5;

    private readonly IUserContextAccessor _users;

    public PeriodOverrideFilter(IUserContextAccessor users) => _users = users;

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        // No header = nothing to override; reads never post.
        if (!http.Request.Headers.TryGetValue(HeaderName, out var raw) || string.IsNullOrWhiteSpace(raw.ToString())
            || HttpMethods.IsGet(http.Request.Method) || HttpMethods.IsHead(http.Request.Method) || HttpMethods.IsOptions(http.Request.Method))
            return await next(ctx);

        // The denied permission key is left in the request items for the refusal handling.
        var user = await _users.GetAsync(http.RequestAborted);
        // The permission is checked on the accounting object derived from the path; a null path is
        // treated as empty.
        if (user is null || !user.Can(ObjectRoutes.AccountingObjectOf(http.Request.Path.Value ?? ""), "period-override"))
        {
            // Refusal handling later in the pipeline reads this key to know which permission was
            // missing.
            http.Items["talroria.security.deniedPermKey"] = PermKey;
            return Results.Json(new Contracts.ApiError("PERMISSION_DENIED",
                    $"Permission '{PermKey}' is required to post into a closed financial year."),
                statusCode: StatusCodes.Status403Forbidden);
        }

        var encoded = raw.ToString();
        string reason;
        // A malformed escape sequence keeps the raw header text instead of failing the request.
        try { reason = System.Uri.UnescapeDataString(encoded).Trim(); }
        catch (System.UriFormatException) { reason = encoded.Trim(); }
        // Length is measured after decoding and trimming, so padding or escapes cannot inflate it;
        // for example "%20ok%20" decodes to "ok" and is refused.
        if (reason.Length < MinReasonLength)
            return Results.Json(new Contracts.ApiError("VALIDATION",
                    $"Say why you are posting into a closed year (at least {MinReasonLength} characters)."),
                statusCode: StatusCodes.Status422UnprocessableEntity);

        // The reason is capped at 500 characters.
        if (reason.Length > 500) reason = reason[..500];

        // Disposing the scope after next returns ends the override, so it covers only this
        // request's downstream handling.
        using var scope = Talroria.Edge.Domain.PeriodOverride.Begin(reason, user.UserId);
        return await next(ctx);
    }
}
