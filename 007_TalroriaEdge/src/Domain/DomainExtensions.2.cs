/*
 * Registers the posting pipeline's services as singletons. TryAdd keeps any registration made
 * before this call, so callers can supply their own engines first. The posting engine is built by
 * a factory from the data source, entitlements and the four engines registered just above it. The
 * three job-hub services get null defaults, which are then swapped for the garage implementations.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Domain;

/// <summary>
/// DI wiring for the posting pipeline. Each service is registered only when
/// absent; the garage job-hub services then replace their null defaults.
/// </summary>
public static class DomainExtensions
{
    public static IServiceCollection AddTalroriaDomain(this IServiceCollection services)
    {
        services.TryAddSingleton<CostingEngine>();
        services.TryAddSingleton<GlMapper>();
        services.TryAddSingleton<VatPoster>();
        services.TryAddSingleton<DocNumbering>();
        // The logger is resolved with GetService, so it is null when logging is not registered;
        // every other dependency is required and fails resolution if missing.
        services.TryAddSingleton<IPostingEngine>(sp => new PostingEngine(
            sp.GetRequiredService<NpgsqlDataSource>(),
            sp.GetRequiredService<IEntitlements>(),
            sp.GetRequiredService<CostingEngine>(),
            sp.GetRequiredService<GlMapper>(),
            sp.GetRequiredService<VatPoster>(),
            sp.GetRequiredService<DocNumbering>(),
            sp.GetService<ILogger<PostingEngine>>()));
        services.TryAddSingleton<IJobHubInsurance, NullJobHubInsurance>();
        services.TryAddSingleton<IJobHubChecklists, NullJobHubChecklists>();
        services.TryAddSingleton<IJobHubWorkshop, NullJobHubWorkshop>();
        // Replace removes the first registration for the service type and adds the garage type, so
        // the garage type wins even over an earlier caller registration.
        services.Replace(ServiceDescriptor.Singleton<IJobHubInsurance, GarageJobHubInsurance>());
        services.Replace(ServiceDescriptor.Singleton<IJobHubChecklists, GarageJobHubChecklists>());
        services.Replace(ServiceDescriptor.Singleton<IJobHubWorkshop, GarageWorkReader>());
        return services;
    }
}
