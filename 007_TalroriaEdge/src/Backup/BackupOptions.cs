namespace Talroria.Edge.Backup;



/// <summary>

/// Where a backup set is written.

/// </summary>

public sealed class BackupTarget

{

    /// <summary>Stable identifier shown in the catalog and used by restore. Never change it.</summary>

    public string  Id   { get; set; } = "";

    /// <summary>Human label for the UI.</summary>

    public string  Label { get; set; } = "";

    /// <summary>DRIVE | SHARE | CLOUD | LOCAL.</summary>

    public string  Kind { get; set; } = "LOCAL";

    /// <summary>Directory the artifacts are copied into.</summary>

    public string  Path { get; set; } = "";

    /// <summary>Optional hint for cloud folders: ICLOUD, ONEDRIVE, GDRIVE.</summary>

    public string  Provider { get; set; } = "";

}



public sealed class BackupOptions

{

    public const string Section = "Talroria:Backup";



    /// <summary>The single cloud folder, configured from Settings ▸ Backup.</summary>

    public const string CloudTargetId = "cloud-folder";



    /// <summary>Override the PostgreSQL client directory. Blank means auto-detect.</summary>

    public string? PgBinDir { get; set; }



    /// <summary>Compression method and level.</summary>

    public string Compression { get; set; } = "zstd:3";



    /// <summary>Where dumps are assembled. Keep it off synced folders and off the data disk.</summary>

    public string StagingDir { get; set; } = "";



    public List<BackupTarget> Targets { get; set; } = [];



    /// <summary>Hard ceiling so a wedged pg_dump cannot hold the maintenance lock forever.</summary>

    public int TimeoutMinutes { get; set; } = 120;



    /// <summary>Retention counts.</summary>

    public int KeepDaily       { get; set; } = 7;

    public int KeepWeekly      { get; set; } = 4;

    public int KeepMonthly     { get; set; } = 12;

    public int KeepPreUpgrade  { get; set; } = 5;

    public int KeepPreRestore  { get; set; } = 5;



    /// <summary>Refuse to upload artifacts larger than this.</summary>

    public int MaxUploadMegabytes { get; set; } = 20480;

    /// <summary>
    /// The 1024L factors widen to long before multiplying; 20480 MB gives 21,474,836,480 bytes,
    /// which would overflow int.
    /// </summary>
    public long MaxUploadBytes => MaxUploadMegabytes * 1024L * 1024L;



    /// <summary>Targets as configured, before the cloud folder override.</summary>

    private List<BackupTarget> _configured = [];



    /// <summary>Expands and checks the options; returns the first problem, or null when usable.</summary>

    public string? Normalize()

    {

        // Blank or whitespace becomes "", so the default below also covers a value of spaces only.
        StagingDir = ExpandPath(StagingDir);

        if (StagingDir.Length == 0)

        {

            StagingDir = Path.Combine(

                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),

                "TalroriaGarage", "backup", "staging");

        }

        // Checked after expansion, so "%LOCALAPPDATA%\x" passes once the variable resolves, and an
        // unset variable fails here.
        if (!Path.IsPathFullyQualified(StagingDir))

            return $"Talroria:Backup:StagingDir must be an absolute path (got '{StagingDir}').";

        // Upper bound is one day, 24 * 60 = 1440 minutes.
        if (TimeoutMinutes is < 1 or > 24 * 60)

            return "Talroria:Backup:TimeoutMinutes must be between 1 and 1440.";

        // Zero is allowed and means the class is not pruned at all.
        if (KeepDaily < 0 || KeepWeekly < 0 || KeepMonthly < 0 || KeepPreUpgrade < 0 || KeepPreRestore < 0)

            return "Talroria:Backup retention counts cannot be negative.";

        // 1024 * 1024 megabytes caps the limit at one terabyte.
        if (MaxUploadMegabytes is < 1 or > 1024 * 1024)

            return "Talroria:Backup:MaxUploadMegabytes must be between 1 and 1048576.";



        // Ids compare case-insensitively, so "Local" and "local" count as duplicates, matching
        // FindTarget.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var target in Targets)

        {

            target.Id   = (target.Id   ?? "").Trim();

            // A null Kind becomes LOCAL; any other value is upper-cased so "drive" is accepted.
            target.Kind = (target.Kind ?? "LOCAL").Trim().ToUpperInvariant();

            target.Path = ExpandPath(target.Path);

            // The label falls back to the raw Id before the empty-Id check below, so an empty
            // label only survives on a rejected entry.
            target.Label = string.IsNullOrWhiteSpace(target.Label) ? target.Id : target.Label.Trim();



            if (target.Id.Length == 0)

                return "Every Talroria:Backup:Targets entry needs an Id.";

            if (!seen.Add(target.Id))

                return $"Duplicate backup target id '{target.Id}'.";

            // The cloud folder is configured from Settings ▸ Backup, so its id is

            // reserved.

            if (string.Equals(target.Id, CloudTargetId, StringComparison.OrdinalIgnoreCase))

                return $"'{CloudTargetId}' is reserved for the cloud folder set from Settings ▸ Backup. Use a different Id.";

            if (target.Kind is not ("LOCAL" or "DRIVE" or "SHARE" or "CLOUD"))

                return $"Backup target '{target.Id}' has an unknown Kind '{target.Kind}' (LOCAL, DRIVE, SHARE or CLOUD).";

            if (target.Path.Length == 0)

                return $"Backup target '{target.Id}' needs a Path.";

            if (!Path.IsPathFullyQualified(target.Path))

                return $"Backup target '{target.Id}' Path must be absolute (got '{target.Path}').";

        }



        // Captured only when every target passed; on the first problem _configured stays as it
        // was.
        CaptureConfigured();

        return null;

    }



    /// <summary>The targets from the configuration, without the cloud folder override.</summary>

    public IReadOnlyList<BackupTarget> ConfiguredTargets => _configured;



    /// <summary>Remembers the configured targets before the runtime overrides are applied.</summary>

    private void CaptureConfigured() => _configured = Targets.ToList();



    /// <summary>

    /// Replaces the configured targets with the file's local and network targets plus the

    /// single cloud folder. Settings ▸ Backup drives this at runtime.

    /// </summary>

    public void ApplyCloudTarget(BackupTarget? cloud)

    {

        // Covers options used without Normalize having succeeded, so the configured list is not
        // lost on the first merge.
        if (_configured.Count == 0 && Targets.Count > 0) CaptureConfigured();



        // Any configured entry with the reserved id is dropped so at most one cloud folder ends up
        // in Targets.
        var merged = _configured

            .Where(t => !string.Equals(t.Id, CloudTargetId, StringComparison.OrdinalIgnoreCase))

            .ToList();

        if (cloud is not null)

        {

            // The id and kind are forced, whatever the caller set, and this changes the passed
            // object.
            cloud.Id   = CloudTargetId;

            cloud.Kind = "CLOUD";

            merged.Add(cloud);

        }

        // A new list replaces Targets instead of editing it, so readers holding the old list are
        // not changed mid-loop.
        Targets = merged;

    }



    public BackupTarget? FindTarget(string id) =>

        Targets.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));



    /// <summary>True when <paramref name="candidate"/> is that directory or inside it.</summary>

    public static bool IsInside(string directory, string candidate)

    {

        var folder = Path.GetFullPath(directory);

        var file   = Path.GetFullPath(candidate);

        // The trailing separator stops "C:\backup" from matching "C:\backup-old\file".
        if (!folder.EndsWith(Path.DirectorySeparatorChar)) folder += Path.DirectorySeparatorChar;

        // Case-insensitive prefix match; GetFullPath above has already resolved ".." segments.
        return file.StartsWith(folder, StringComparison.OrdinalIgnoreCase);

    }



    private static string ExpandPath(string? raw)

        => string.IsNullOrWhiteSpace(raw) ? "" : Environment.ExpandEnvironmentVariables(raw.Trim());

}
