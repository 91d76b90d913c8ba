using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talroria.Edge.Api;

namespace Talroria.Edge.Security;

public static class SecurityExtensions
{
    /// <summary>Registers the authn/authz/audit components. Data Protection is not registered here.</summary>
    // TryAdd* throughout: idempotent under repeated calls, and a real implementation registered first wins.
    public static IServiceCollection AddTalroriaSecurity(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.TryAddScoped<RequestScope>();
        services.TryAddSingleton<SecuritySchema>();
        services.TryAddScoped<IUserContextAccessor, UserContextAccessor>();
        services.TryAddScoped<IAuditWriter, AuditWriter>();
        // One shared error-log writer for the whole process.
        services.TryAddSingleton<IErrorLogWriter, ErrorLogWriter>();
        services.TryAddScoped<AuthorizationFilter>();
        services.TryAddScoped<AuditFilter>();
        return services;
    }

    /// <summary>Applied per endpoint: the outer AuditFilter brackets the inner AuthorizationFilter, so a
    /// denial passes through the audit filter.</summary>
    public static TBuilder AddTalroriaSecurityFilters<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder =>
        builder
            .AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices.GetRequiredService<AuditFilter>().InvokeAsync(ctx, next))
            .AddEndpointFilter((ctx, next) => ctx.HttpContext.RequestServices.GetRequiredService<AuthorizationFilter>().InvokeAsync(ctx, next));
}
