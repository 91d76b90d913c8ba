/*
 * Wires authentication into the web host. AddTalroriaAuth registers one shared JwtKeys, seat
 * leases and the policy store, and sets up the "Bearer" JWT scheme to check issuer, audience,
 * lifetime and signature against JwtKeys' bytes. Its challenge and forbid responses become
 * ApiError JSON bodies. MapTalroriaAuth puts every route under /api/v1/auth: setup, login,
 * recovery and refresh are anonymous, and the rest need a validated bearer. Services must be
 * registered before the app is built, because the route handlers resolve them.
 */
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Auth;

/// <summary>
/// Talroria.Edge.Auth — login, session (JWT access + refresh + seats), first-run setup.
/// Bearer tokens are JWTs validated with the key from <see cref="JwtKeys"/>.
///
/// Every route lives under <c>/api/v1/auth/…</c>. All of them are anonymous except the session
/// routes, which require authorization.
/// </summary>
public static class AuthExtensions
{
    /// <summary>Registers the JWT key source, seat leases and the authorization policies.</summary>
    public static IServiceCollection AddTalroriaAuth(this IServiceCollection services,
        IConfiguration config)
    {
        services.AddHttpContextAccessor();
        services.AddScoped<Api.RequestScope>();
        services.AddSingleton(_ => new JwtKeys(
            config["Talroria:Auth:KeyPath"],
            _.GetRequiredService<Microsoft.Extensions.Logging.ILogger<JwtKeys>>()));
        services.AddSingleton<SeatLeases>();
        services.AddSingleton<DbAuthPolicyStore>();
        // Forwards the interface to the same singleton, so there is one cache. A second
        // registration would make a second cache, and a SaveAsync through one would not reach the
        // throttle reading the other.
        services.AddSingleton<IAuthPolicyStore>(sp => sp.GetRequiredService<DbAuthPolicyStore>());
        // Uses the store constructor, so the throttle reads the store's live Snapshot. The
        // optional-argument constructor would fall back to the shipped defaults.
        services.AddSingleton(sp => new LoginThrottle(sp.GetRequiredService<IAuthPolicyStore>()));
        services.AddSingleton<ApprovalPinGuard>();
        services.AddSingleton<Talroria.Edge.Licensing.ISeatCounter, Talroria.Edge.Licensing.DbSeatCounter>();
        services.AddAuthentication("Bearer").AddJwtBearer();
        // Configure<JwtKeys> defers key loading until the options are first built, so KeyBytes
        // loads or creates the key file then, not during registration.
        services.AddOptions<Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions>("Bearer")
            .Configure<JwtKeys>((options, keys) =>
            {
                // Keeps claim names such as "sub" exactly as written in the token, rather than
                // remapped to ClaimTypes URIs.
                options.MapInboundClaims = false;
                options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = "talroria-edge",
                    ValidateAudience = true,
                    ValidAudience = "talroria",
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(keys.KeyBytes),
                    ClockSkew = TimeSpan.FromSeconds(30),
                };
                options.Events = new Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerEvents
                {
                    OnChallenge = async ctx =>
                    {
                        // Skips the handler's default challenge response, so only this 401 JSON
                        // body is sent.
                        ctx.HandleResponse();
                        ctx.Response.StatusCode = 401;
                        await ctx.Response.WriteAsJsonAsync(new ApiError("UNAUTHORIZED", "Sign in required."));
                    },
                    OnForbidden = async ctx =>
                    {
                        ctx.Response.StatusCode = 403;
                        await ctx.Response.WriteAsJsonAsync(new ApiError("FORBIDDEN",
                            "This user is not allowed to perform that action."));
                    },
                };
            });
        services.AddAuthorization();
        return services;
    }

    /// <summary>Maps every /api/v1/auth route.</summary>
    public static IEndpointRouteBuilder MapTalroriaAuth(this IEndpointRouteBuilder app)
    {
        var auth = app.MapGroup("/api/v1/auth");
        auth.MapGet("/needs-setup", AuthApi.NeedsSetupAsync).AllowAnonymous();
        auth.MapPost("/setup", AuthApi.SetupAsync).AllowAnonymous();
        auth.MapPost("/login", AuthApi.LoginAsync).AllowAnonymous();
        auth.MapPost("/pin-login", AuthApi.PinLoginAsync).AllowAnonymous();
        auth.MapPost("/reset-password", AuthApi.ResetPasswordAsync).AllowAnonymous();
        auth.MapPost("/recover-account", AuthApi.RecoverAccountAsync).AllowAnonymous();
        // Anonymous, because the access JWT may already have expired and lifetime validation would
        // reject it.
        auth.MapPost("/refresh", AuthApi.RefreshAsync).AllowAnonymous();
        auth.MapPost("/change-password", AuthApi.ChangePasswordAsync).RequireAuthorization();
        auth.MapPost("/heartbeat", AuthApi.HeartbeatAsync).RequireAuthorization();
        auth.MapPost("/logout", AuthApi.LogoutAsync).RequireAuthorization();
        auth.MapGet("/me", AuthApi.MeAsync).RequireAuthorization();
        return app;
    }
}
