using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talroria.Edge.Licensing;

/// <summary>
/// The 14-day evaluation clock - one trial per machine, resetting nothing.
///
/// The installed clock lives in machine-wide (LocalMachine DPAPI) marker FILES
/// in one or more directories: the install location and, when the anchor sits
/// at its default location, the permanent machine home. The file contents are
/// IDENTICAL everywhere, so an uninstall-and-reinstall, a different Windows
/// user, or any single file removed, all read back the same trial - the
/// earliest start and "licensed" win. The app_setting row "garage.license.
/// evaluation" is the secondary channel: loaded, pushed after changes and
/// reconciled when the database is reachable; it carries the clock across
/// clean machines (which have no marker files at all).
///
/// While no clock exists anywhere, date-free evidence of a prior licence
/// activation leaves the machine to the paid flow instead of starting the clock.
/// </summary>
public sealed partial class EvaluationTrial
{
    public const int Days = 14;
    public static readonly TimeSpan Length = TimeSpan.FromDays(Days);

    /// <summary>Marker file name used in every marker directory.</summary>
    public const string FileName = "garage-evaluation.bin";

    /// <summary>app_setting key (company_id IS NULL).</summary>
    public const string SettingKey = "garage.license.evaluation";

    /// <summary>Canonical sign-in/register page for the end of the trial.</summary>
    public const string RegisterUrl = "https://portal.example/my/register";

    private static readonly byte[] Entropy = "ENTROPY-PLACEHOLDER"u8.ToArray();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ClockAnchor _anchor;
    private readonly IReadOnlyList<string> _paths;
    private readonly Func<bool> _priorLicenceEvidence;
    private readonly Microsoft.Extensions.Logging.ILogger? _log;
    private readonly object _gate = new();

    /// <summary>The machine-wide marker directories: the install location, and
    /// the permanent machine home under the common application data folder when
    /// the anchor sits at its default location.</summary>
    public static string[] MarkerPathsFor(ClockAnchor anchor)
    {
        var dirs = new List<string> { Path.GetDirectoryName(Path.GetFullPath(anchor.FilePath)) ?? "." };
        if (anchor.IsDefaultLocation)
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalroriaGarage"));
        return dirs.Select(d => Path.Combine(d, FileName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    // Last row read from / pushed to the database. NeedsSync is true whenever
    // the database row disagrees with the marker files.
    private Marker? _db;
    private bool _dbDirty;

    /// <param name="priorLicenceEvidence">Asked only while no clock start exists
    /// anywhere - date-free evidence of a prior licence activation that outranks
    /// a fresh clock.</param>
    public EvaluationTrial(ClockAnchor anchor, Func<bool>? priorLicenceEvidence = null,
        Microsoft.Extensions.Logging.ILogger? logger = null, string[]? markerPaths = null)
    {
        _anchor = anchor;
        _priorLicenceEvidence = priorLicenceEvidence ?? (() => false);
        _log = logger;
        _paths = markerPaths is { Length: > 0 } ? markerPaths : MarkerPathsFor(anchor);
    }

    /// <summary>The machine-wide marker files in use, for commissioning
    /// evidence and tests.</summary>
    public IReadOnlyList<string> MarkerPaths => _paths;

    /// <summary>True while database and files have diverged (or the database has
    /// never been read) - the next successful reconnect pushes the merged clock.</summary>
    public bool NeedsSync { get { lock (_gate) return _dbDirty; } }

    /// <summary>
    /// Resolve the clock for a client clock reading. Anti-rollback: the reading
    /// is never earlier than the newest instant the anchor has already recorded.
    /// </summary>
    public EvaluationResolution Resolve(DateTimeOffset wall)
    {
        lock (_gate)
        {
        var clientNow = _anchor.Read() is { } seen && seen > wall ? seen : wall;
        try
        {
            var files = ReadFiles();
            var merged = files.Merge(_db);
            if (merged.Licensed)
            {
                Repair(files, merged);
                return new(EvaluationPhase.PaidLicenceKeeps, null, null, clientNow);
            }

            if (merged.Start is null)
            {
                // No clock anywhere: a machine with prior activation history is
                // the paid flow's business, not the trial's. Everyone else starts
                // the clock - the first reading that allows it IS the start, and
                // once written nothing deletes it.
                if (SafeEvidence())
                    return new(EvaluationPhase.PaidLicenceKeeps, null, null, clientNow);
                merged = merged with { Start = clientNow };
                _log?.LogInformation("Evaluation started {Start:O}; ends {End:O}", clientNow, clientNow + Length);
            }

            Repair(files, merged);
            var end = merged.Start!.Value + Length;
            return new(clientNow >= end ? EvaluationPhase.Ended : EvaluationPhase.Running,
                merged.Start, end, clientNow);
        }
        catch (Exception ex)
        {
            // A broken/unreadable marker must never turn into a plant lockout.
            _log?.LogError(ex, "Evaluation markers could not be evaluated; treating the evaluation as not available");
            return new(EvaluationPhase.PaidLicenceKeeps, null, null, clientNow);
        }
        }
    }

    /// <summary>Record "holds a paid licence here" in the marker files so it
    /// survives the clock's end even across a file wipe.</summary>
    public void MarkLicensed()
    {
        lock (_gate)
        {
        try
        {
            var files = ReadFiles();
            var merged = files.Merge(_db) with { Licensed = true };
            Repair(files, merged);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Could not record the licensed flag in the evaluation markers");
        }
        }
    }

    public async Task LoadFromDatabaseAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        var row = await ReadDatabaseAsync(db, ct);
        lock (_gate) { _db = row is null ? _db : row.Merge(_db); _dbDirty = true; }
    }

    /// <summary>Merge all sources, repair every divergent marker file, and push
    /// the merged row to the database (upsert) when that differs from what was
    /// read. A pushed merge is also what the next Resolve reads.</summary>
    public async Task SyncAsync(NpgsqlDataSource db, CancellationToken ct)
    {
        var row = await ReadDatabaseAsync(db, ct);
        Marker merged;
        Marker files;
        lock (_gate)
        {
            files = ReadFiles();
            merged = files.Merge(row).Merge(_db);
            Repair(files, merged);
            _db = row; // what was actually read, NOT the merge (never hides a local change)
        }

        // Nothing to record anywhere -> nothing to push.
        if (merged.Start is null && !merged.Licensed)
        {
            lock (_gate) _dbDirty = false;
            return;
        }
        if (row is not null && row.Start == merged.Start && row.Licensed == merged.Licensed)
        {
            lock (_gate) { _dbDirty = false; _db = row; }
            return;
        }
        await WriteDatabaseAsync(db, merged, ct);
        lock (_gate) { _db = merged; _dbDirty = false; }
    }
}
