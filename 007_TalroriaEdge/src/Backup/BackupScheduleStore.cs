using System.Text.Json;

using Microsoft.Extensions.Logging;

using Talroria.Contracts;



namespace Talroria.Edge.Backup;



/// <summary>

/// Where the Daily backup toggle lives. A file NEXT TO the program, not in the database:

/// the database is what a backup and restore cycle replaces, so a customer's choice would

/// be swept away by the very restore they just asked for.

/// </summary>

public interface IBackupScheduleStore

{

    BackupScheduleDto Get();



    void Set(BackupScheduleDto schedule);



    /// <summary>True once a schedule has been chosen.</summary>

    bool Exists() => true;

}



/// <summary>

/// Turns the nightly backup on by default when the configuration is usable and nothing is

/// saved yet. An existing install has a file beside it and keeps its answer.

/// </summary>

public static class BackupScheduleDefaults

{

    public const string DefaultTime = "02:00";



    /// <summary>The computer the app backs up to.</summary>

    public static BackupTarget? DefaultTarget(BackupOptions options) =>

        options.FindTarget("local-default")

        ?? options.Targets.FirstOrDefault(t => t.Kind == "LOCAL")

        ?? options.Targets.FirstOrDefault(t => t.Kind == "DRIVE");



    /// <summary>

    /// Writes the default schedule when there is none yet, so the nightly window exists

    /// from the first start. Returns true when it wrote one.

    /// </summary>

    public static bool EnsureApplied(IBackupScheduleStore store, BackupOptions options, BackupConfigState state, ILogger? log = null)

    {

        try

        {

            // The default is written at most once; any saved file, even one the user turned off,
            // wins.
            if (!state.IsUsable || store.Exists()) return false; // a broken config or an existing choice

            // Prefers the built-in local folder, then any LOCAL, then any DRIVE target; shares and
            // cloud folders are never chosen.
            var target = DefaultTarget(options);

            if (target is null) return false;            // nowhere to back up to yet



            store.Set(new BackupScheduleDto(true, target.Id, DefaultTime, "MONTHLY", true, false));

            log?.LogInformation("Daily backup turned on by default: {Time} to {Target} ({Path}).",

                DefaultTime, target.Label, target.Path);

            return true;

        }

        catch (Exception ex)

        {

            log?.LogWarning(ex, "The default daily backup could not be turned on.");

            return false;

        }

    }

}



public sealed class BackupScheduleStore : IBackupScheduleStore

{

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);



    /// <summary>
    /// Beside the program, not in a user folder, so every account running the app shares one
    /// schedule.
    /// </summary>
    private static string FilePath() => Path.Combine(AppContext.BaseDirectory, "talroria-backup-schedule.json");



    /// <summary>True when a chosen schedule is on disk.</summary>

    public bool Exists()

    {

        // A failure to check counts as present, so the default never overwrites a choice it could
        // not see.
        try { return File.Exists(FilePath()); }

        catch { return true; } // unreadable location: never guess that nothing is there

    }



    public BackupScheduleDto Get()

    {

        try

        {

            var path = FilePath();

            // A file holding JSON null falls back to Defaults before normalizing.
            if (File.Exists(path))

                return (JsonSerializer.Deserialize<BackupScheduleDto>(File.ReadAllText(path), Json)

                    ?? BackupScheduleDto.Defaults).Normalized();

        }

        catch

        {

            // Unreadable settings fall back to the default.

        }



        return BackupScheduleDto.Defaults;

    }



    public void Set(BackupScheduleDto schedule)

    {

        var path = FilePath();

        var temp = path + ".tmp";

        // Written to a temporary file first and then moved over the real one, so a crash mid-write
        // leaves the old schedule whole.
        File.WriteAllText(temp, JsonSerializer.Serialize(schedule.Normalized(), Json));

        File.Move(temp, path, overwrite: true);

    }

}
