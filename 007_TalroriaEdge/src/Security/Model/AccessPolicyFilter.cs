using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace Talroria.Edge.Security.Model;

/// <summary>The access-policy door — network, client and two-factor restrictions
/// on one endpoint group, read from the effective policy the authentication handler attached. A
/// request lacking the required credential shape (no claim-bearing middleware) passes; the
/// dispatcher's authentication filter still refuses it.</summary>
public sealed class AccessPolicyFilter : IEndpointFilter
{
    public const string NetworkCode = "NETWORK_NOT_ALLOWED";
    public const string ClientCode = "CLIENT_NOT_ALLOWED";
    public const string EnrolCode = "TWO_FACTOR_ENROLMENT_REQUIRED";

    private readonly IUserContextAccessor _users;
    public AccessPolicyFilter(IUserContextAccessor users) => _users = users;

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        var user = await _users.GetAsync(http.RequestAborted);
        var policy = user?.EffectiveAccess;
        if (user is null || policy is null || policy.IsEmpty) return await next(ctx);

        // The credential endpoints stand in front of sign-in itself: the two-factor door lives on
        // the group they serve, and the enrolment route is the door's own way through.
        var segments = PermissionCatalog.NormalizedSegments(http.Request.Path.Value ?? "/");
        if (segments.Length > 0 && segments[0] == "auth")
            return await next(ctx);

        if (!policy.NetworkAllowed(http.Connection.RemoteIpAddress))
            return FilterSupport.Deny(http, NetworkCode,
                "Your account may not be used from this network. Sign in from an approved place or ask an administrator.");

        var client = http.User.FindFirst("client")?.Value;
        if (!policy.ClientAllowed(client))
            return FilterSupport.Deny(http, ClientCode,
                "Your account may not be used from this kind of app. Ask an administrator.");

        if (policy.RequireTwoFactor && !user.TwoFactorEnabled)
            return FilterSupport.Deny(http, EnrolCode,
                "Your role requires two-factor sign-in. Set it up under My account before you continue.");

        return await next(ctx);
    }
}
