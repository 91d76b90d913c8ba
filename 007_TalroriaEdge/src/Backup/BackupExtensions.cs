using Microsoft.Extensions.Configuration;

using Microsoft.Extensions.Logging;

using Talroria.Edge.Update;



namespace Talroria.Edge.Backup;



/// <summary>

/// Wires everything up:

/// <code>

/// builder.Services.AddTalroriaBackup(builder.Configuration);

/// </code>

/// </summary>

public static class BackupExtensions

{

    public static IServiceCollection AddTalroriaBackup(this IServiceCollection services, IConfiguration configuration)

    {

        // Built by hand rather than through the options pattern, because Normalize must run and
        // its result decide what else is registered.
        var options = new BackupOptions();

        configuration.GetSection(BackupOptions.Section).Bind(options);

        // No targets configured? Default to the app's own computer, so backup is

        // available out of the box.

        if (options.Targets.Count == 0)

        {

            options.Targets.Add(new BackupTarget

            {

                Id = "local-default",

                Label = "This computer",

                Kind = "LOCAL",

                Path = Path.Combine(

                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),

                    "TalroriaGarage", "backup", "artifacts"),

            });

        }

        // Normalize runs after the local default is added, so the default is checked and captured
        // like any configured target.
        var problem = options.Normalize();



        // Apply a cloud folder the user already connected, but only when the

        // configuration itself is usable.

        var cloud = new CloudBackupStore(null, null);

        // A broken configuration skips the cloud folder so the reported problem stays the one from
        // the file.
        if (problem is null)

        {

            cloud.ApplyTo(options);

        }



        // The same instance that already changed the options is registered, so the runtime store
        // and the targets agree.
        services.AddSingleton<ICloudBackupStore>(cloud);

        services.AddSingleton<ISyncFolderDetector, SyncFolderDetector>();

        // One shared options instance: later ApplyCloudTarget calls change Targets for every
        // service holding it.
        services.AddSingleton(options);

        services.AddSingleton<IPgToolLocator, PgToolLocator>();



        services.AddSingleton<IBackupService, BackupService>();

        services.AddSingleton<ILiveRestoreEngine, LiveRestoreEngine>();

        services.AddSingleton<IRestoreVerifier, RestoreVerifier>();

        services.AddSingleton<IMaintenanceGate, MaintenanceGate>();

        services.AddSingleton<IRestoreJobs, RestoreJobService>();

        services.AddTransient<IStartupFilter, MaintenanceStartupFilter>();



        // Settings ▸ Backup shows this when the configuration is unusable, so the

        // customer sees the real reason instead of a failure at first backup time.

        services.AddSingleton(new BackupConfigState(problem));



        // The "every day at 2" toggle, kept next to the program (not in the database)

        // so it is not swept away with a backup/restore cycle.

        services.AddSingleton<IBackupScheduleStore, BackupScheduleStore>();

        services.AddSingleton<IBackupRetention, BackupRetentionService>();

        services.AddHostedService<ScheduledBackupService>();



        services.AddSingleton<IUpdateRecovery, UpdateRecoveryStore>();

        services.AddSingleton<IPreUpgradeSnapshot, PreUpgradeSnapshotService>();

        services.AddSingleton<IHealthProbe, HttpHealthProbe>();

        services.AddSingleton<IPreviousBuildRestorer, SideBySidePreviousBuildRestorer>();

        services.AddSingleton<IUpdateHealthGate, UpdateHealthGateService>();



        return services;

    }

}



/// <summary>What is or is not usable in the backup configuration.</summary>

public sealed record BackupConfigState(string? Problem)

{

    public bool IsUsable => Problem is null;

}
