using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Update;

/// <summary>
/// The post-update recovery record.
///
/// A JSON file tracks the lifecycle of the most recent update attempt so the
/// admin UI can answer "did the last update leave the system healthy, and if
/// not, where's the pre-upgrade snapshot?" without hunting through logs.
///
/// States:
///   - <see cref="UpdateRecoveryState.Healthy"/>       no pending recovery.
///   - <see cref="UpdateRecoveryState.SnapshotTaken"/> a pre-upgrade snapshot exists; migrations are about to run.
///   - <see cref="UpdateRecoveryState.SnapshotFailed"/> snapshot couldn't be taken; update aborted, data untouched.
///   - <see cref="UpdateRecoveryState.MigrationFailed"/> one or more migrations failed; the snapshot is available to restore.
///   - <see cref="UpdateRecoveryState.HealthFailed"/> migrations applied but the post-upgrade health check failed.
///   - <see cref="UpdateRecoveryState.RolledBack"/>   the update was rolled back to the snapshot.
/// </summary>
public enum UpdateRecoveryState
{
    /// <summary>
    /// Declared order fixes the numeric values, but the store serializes states by name, so
    /// renaming a member breaks existing record files while reordering does not.
    /// </summary>
    Healthy,
    SnapshotTaken,
    SnapshotFailed,
    MigrationFailed,
    HealthFailed,
    RolledBack,
}

/// <summary>A snapshot of the latest update attempt's outcome.</summary>
public sealed record UpdateRecoveryRecord
{
    public UpdateRecoveryState State { get; init; } = UpdateRecoveryState.Healthy;
    public string? FromVersion { get; init; }
    public string? ToVersion { get; init; }
    public string? FromSchema { get; init; }
    public string? ToSchema { get; init; }
    public Guid? SnapshotRunId { get; init; }
    public string? SnapshotFile { get; init; }
    public string? SnapshotPath { get; init; }
    public string? SnapshotSha256 { get; init; }
    public DateTimeOffset? SnapshotTakenAt { get; init; }
    public string? FailedMigration { get; init; }
    public string? FailureDetail { get; init; }
    public DateTimeOffset? FailedAt { get; init; }
    public DateTimeOffset? RolledBackAt { get; init; }
    public bool BinaryRolledBack { get; init; }
    public bool DatabaseRestored { get; init; }
    /// <summary>
    /// Write overwrites this with the current time, so a caller's value never reaches disk.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>True when the last update attempt failed and requires the operator's attention.</summary>
    [JsonIgnore]
    public bool NeedsAttention => State is UpdateRecoveryState.SnapshotFailed
        or UpdateRecoveryState.MigrationFailed
        or UpdateRecoveryState.HealthFailed;

    /// <summary>Human-readable summary line for the admin UI banner.</summary>
    [JsonIgnore]
    public string Summary => State switch
    {
        UpdateRecoveryState.SnapshotTaken => $"update in progress — snapshot {ShortId} taken before migrations",
        UpdateRecoveryState.SnapshotFailed => "update aborted — pre-upgrade snapshot could not be taken (data untouched)",
        UpdateRecoveryState.MigrationFailed => $"update failed — snapshot {ShortId} available to restore",
        UpdateRecoveryState.HealthFailed => $"update failed health check — rolling back to snapshot {ShortId}",
        UpdateRecoveryState.RolledBack => $"update rolled back to snapshot {ShortId}",
        UpdateRecoveryState.Healthy => "up to date",
        _ => "up to date",
    };

    /// <summary>
    /// First eight hex digits of the run id without dashes, so a banner shows a short tag such as
    /// "3f2a9c1d"; with no run id it reads "(none)".
    /// </summary>
    [JsonIgnore]
    private string ShortId => SnapshotRunId is Guid g ? g.ToString("N")[..8] : "(none)";
}

/// <summary>The on-disk store for the update recovery record. Writes go
/// through a temp file + rename and missing files mean "healthy" — every reader
/// uses <see cref="Current"/> without throwing.</summary>
public sealed class UpdateRecoveryStore : IUpdateRecovery
{
    private readonly string _path;
    private readonly ILogger<UpdateRecoveryStore> _log;
    private readonly object _gate = new();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the string enum converter
    /// stores states by name rather than number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public UpdateRecoveryStore(IConfiguration config, ILogger<UpdateRecoveryStore> log)
    {
        _log = log;
        var dir = config["Talroria:Update:RecoveryDir"];
        // Blank or whitespace-only configuration falls back to the per-user local application data
        // folder; a configured path is trimmed and may contain %VAR% references.
        if (string.IsNullOrWhiteSpace(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroriaGarage", "update");
        else
            dir = Environment.ExpandEnvironmentVariables(dir.Trim());
        _path = Path.Combine(dir, "recovery.json");
    }

    /// <summary>
    /// Takes the file path as given, without expanding variables or appending a file name.
    /// </summary>
    public UpdateRecoveryStore(string filePath, ILogger<UpdateRecoveryStore> log)
    {
        _path = filePath;
        _log = log;
    }

    public UpdateRecoveryRecord Current()
    {
        // Shares the lock with Write so a read in this process never sees the file between delete
        // and move.
        lock (_gate)
        {
            try
            {
                // A missing file, a JSON "null" and unreadable content all yield a default Healthy
                // record, so callers never have to handle an exception.
                if (!File.Exists(_path)) return new UpdateRecoveryRecord();
                var raw = File.ReadAllText(_path);
                return JsonSerializer.Deserialize<UpdateRecoveryRecord>(raw, Json) ?? new UpdateRecoveryRecord();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Update recovery record at {Path} is unreadable; treating as none.", _path);
                return new UpdateRecoveryRecord();
            }
        }
    }

    public void Write(UpdateRecoveryRecord record)
    {
        lock (_gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = _path + ".tmp";
                // The whole record goes to a sibling temp file first, so a failed serialize or
                // write leaves the existing record intact.
                File.WriteAllText(tmp, JsonSerializer.Serialize(record with { UpdatedAt = DateTimeOffset.UtcNow }, Json));
                // File.Move without overwrite throws if the target exists, hence the delete; a
                // crash between the two leaves only the .tmp, which Current reads as Healthy.
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a caller cannot tell whether the record
                // was persisted.
                _log.LogWarning(ex, "Could not write update recovery record to {Path}.", _path);
            }
        }
    }

    /// <summary>
    /// Builds a fresh record, so versions, snapshot details and failure fields are all dropped, not
    /// just the state.
    /// </summary>
    public void Clear() => Write(new UpdateRecoveryRecord { State = UpdateRecoveryState.Healthy });
}

/// <summary>The staged, verified update awaiting install on the next launch.</summary>
public sealed record StagedUpdate
{
    /// <summary>Normalized release version (no leading <c>v</c>).</summary>
    public string Version { get; init; } = "";

    /// <summary>File name of the staged asset inside the staging directory.</summary>
    public string FileName { get; init; } = "";

    /// <summary>Lower-case hex SHA-256 of the staged asset.</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>Byte size of the staged asset.</summary>
    public long Bytes { get; init; }

    /// <summary>When the asset was staged.</summary>
    public DateTimeOffset StagedAt { get; init; }

    /// <summary>
    /// Any one of version, file name or hash being empty makes the whole stage count as absent;
    /// Bytes and StagedAt are not checked.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Version.Length == 0 || FileName.Length == 0 || Sha256.Length == 0;
}

/// <summary>Outcome of a stage attempt.</summary>
public sealed record StageResult(bool Staged, StagedUpdate Update, string Detail);

/// <summary>Outcome of a launch-time install pass.</summary>
public sealed record LaunchResult(bool Started, string Version, string Detail);
