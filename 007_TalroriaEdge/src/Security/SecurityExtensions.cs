/*
 * Registers the security services and filters with dependency injection, then attaches the filters
 * to endpoints as a nested chain. AddTalroriaSecurity must have been called at startup, because
 * each endpoint filter is resolved from the request's service provider and GetRequiredService
 * throws if it is missing. Scoped services such as RequestScope get one instance per request,
 * which every filter in that request shares.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talroria.Edge.Security.Model;
using Talroria.Edge.Security.Objects;
using Talroria.Edge.Api;

namespace Talroria.Edge.Security;

public static class SecurityExtensions
{
    public static IServiceCollection AddTalroriaSecurity(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        // TryAdd registers a type only when none exists yet, so a registration made before this
        // call is kept, not replaced.
        services.TryAddScoped<RequestScope>();
        // Singletons are created once and shared across all requests, while the scoped entries get
        // a fresh instance for each request.
        services.TryAddSingleton<SecuritySchema>();
        services.TryAddSingleton<PermissionResolver>();
        services.TryAddScoped<IUserContextAccessor, UserContextAccessor>();
        services.TryAddScoped<IAuditWriter, AuditWriter>();
        services.TryAddSingleton<IErrorLogWriter, ErrorLogWriter>();
        services.TryAddScoped<AuthorizationFilter>();
        services.TryAddScoped<AuditFilter>();
        services.TryAddScoped<PeriodOverrideFilter>();
        services.TryAddScoped<AccessPolicyFilter>();
        services.TryAddScoped<ScopeGuardFilter>();
        services.TryAddScoped<PrivilegeGuardFilter>();
        services.TryAddScoped<PermissionChangeAuditFilter>();
        services.TryAddScoped<SodFilter>();
        services.TryAddScoped<BackdatingFilter>();
        services.TryAddScoped<FieldSecurityFilter>();
        return services;
    }

    public static TBuilder AddTalroriaSecurityFilters<TBuilder>(this TBuilder builder)
        where TBuilder : Microsoft.AspNetCore.Builder.IEndpointConventionBuilder
    {
        // Filters run in the order they are added, so AuditFilter is outermost: it sees the
        // request first and the result last, including a result returned early by any later check.
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<AuditFilter>().InvokeAsync(ctx, next));
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<AuthorizationFilter>().InvokeAsync(ctx, next));
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<AccessPolicyFilter>().InvokeAsync(ctx, next));
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<PeriodOverrideFilter>().InvokeAsync(ctx, next));
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<PermissionChangeAuditFilter>().InvokeAsync(ctx, next));
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<PrivilegeGuardFilter>().InvokeAsync(ctx, next));
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<ScopeGuardFilter>().InvokeAsync(ctx, next));
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<SodFilter>().InvokeAsync(ctx, next));
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<BackdatingFilter>().InvokeAsync(ctx, next));
        // FieldSecurityFilter is innermost and runs only if every earlier filter has called next.
        builder.AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices
            .GetRequiredService<FieldSecurityFilter>().InvokeAsync(ctx, next));
        return builder;
    }
}
