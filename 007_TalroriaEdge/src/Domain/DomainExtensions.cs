/*
 * Adds the posting services and the work-order readers to a service collection. The posting
 * services go in through TryAdd, so any registration the host made earlier for the same type is
 * kept.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Domain;

public static class DomainExtensions
{
    /// <summary>
    /// Registers the posting services: costing, GL mapping, VAT posting, document
    /// numbering and the posting engine, plus the work-order readers.
    /// </summary>
    public static IServiceCollection AddTalroriaDomain(this IServiceCollection services)
    {
        services.TryAddSingleton<CostingEngine>();
        services.TryAddSingleton<GlMapper>();
        services.TryAddSingleton<VatPoster>();
        services.TryAddSingleton<DocNumbering>();
        // The engine is built by hand from the container. The logger is fetched with GetService,
        // so it is null when logging is not registered, while the six other dependencies must be
        // present or resolution throws.
        services.TryAddSingleton<IPostingEngine>(sp => new PostingEngine(
            sp.GetRequiredService<NpgsqlDataSource>(),
            sp.GetRequiredService<IEntitlements>(),
            sp.GetRequiredService<CostingEngine>(),
            sp.GetRequiredService<GlMapper>(),
            sp.GetRequiredService<VatPoster>(),
            sp.GetRequiredService<DocNumbering>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<PostingEngine>>()));
        // Work orders' readers: the null views first, so every reader is registered.
        services.TryAddSingleton<IJobHubInsurance, NullJobHubInsurance>();
        services.TryAddSingleton<IJobHubChecklists, NullJobHubChecklists>();
        services.TryAddSingleton<IJobHubWorkshop, NullJobHubWorkshop>();
        // The real readers then replace the null views.
        services.Replace(ServiceDescriptor.Singleton<IJobHubInsurance, GarageJobHubInsurance>());
        services.Replace(ServiceDescriptor.Singleton<IJobHubChecklists, Talroria.Edge.Data.Garage.GarageJobHubChecklists>());
        services.Replace(ServiceDescriptor.Singleton<IJobHubWorkshop, Talroria.Edge.Data.Garage.GarageWorkReader>());
        return services;
    }
}
