using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Talroria.Edge.Data;

/// <summary>
/// Registers the Talroria data-access plumbing: an <see cref="NpgsqlDataSource"/> bound to the
/// <c>talroria</c> connection string, the foundation the Talroria repositories open connections
/// from. Raw ADO.NET + Dapper — deliberately NOT EF Core.
/// </summary>
public static class TalroriaDataExtensions
{
    /// <summary>
    /// Connection string for the single live Talroria database. Production reads it from
    /// <c>ConnectionStrings:talroria</c> / <c>ConnectionStrings__talroria</c>; local development uses
    /// .NET user secrets. There is deliberately no checked-in credential fallback.
    /// </summary>
    public static IServiceCollection AddTalroriaData(this IServiceCollection services, IConfiguration configuration)
    {
        // Resolved eagerly, so a missing connection string fails at registration and not at first
        // use.
        var connectionString = ResolveConnectionString(configuration);
        // TryAdd keeps any data source registered earlier.
        services.TryAddSingleton(sp =>
        {
            var dataSourceBuilder = new NpgsqlDataSourceBuilder(connectionString);
            var loggerFactory = sp.GetService<ILoggerFactory>();
            if (loggerFactory is not null)
                dataSourceBuilder.UseLoggerFactory(loggerFactory);
            return dataSourceBuilder.Build();
        });

        return services;
    }

    internal static string ResolveConnectionString(this IConfiguration configuration)
    {
        // Normal production mode always targets the distinct live Talroria database.
        // Demo mode uses the demo database: talroriaDemo when configured, otherwise the
        // demo database derived from the live connection string.
        var live = ResolveLiveConnectionString(configuration);
        // Migrations and repositories both go through this method, so in demo mode they always
        // target the same database.
        if (DataMode.IsDemo)
        {
            // An explicit talroriaDemo setting wins. Otherwise the demo name is derived from the
            // live string, which must still be present because it is resolved first.
            var demo = configuration.GetConnectionString("talroriaDemo");
            if (!string.IsNullOrWhiteSpace(demo))
                return demo;
            return DataMode.WithDemoDatabase(live);
        }
        return live;
    }

    internal static string ResolveLiveConnectionString(IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("talroria");
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException(
                "ConnectionStrings:talroria is required. Configure it through installer settings, environment variables, or .NET user-secrets.");
        return connectionString;
    }
}
