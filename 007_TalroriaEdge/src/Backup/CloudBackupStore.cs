using System.Text.Json;

namespace Talroria.Edge.Backup;

/// <summary>The one cloud folder chosen in Settings ▸ Backup, kept in a small file next to the program
/// (not in the database, which a restore replaces) and merged into the backup targets.</summary>
public interface ICloudBackupStore
{
    BackupTarget? Current();
    void Save(BackupTarget? cloud);
    void ApplyTo(BackupOptions options);
}

public sealed class CloudBackupStore : ICloudBackupStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly ILogger? _log;

    /// <param name="path">The file; null for cloud-folder.json beside the program.</param>
    public CloudBackupStore(string? path, ILogger? log)
    {
        _path = string.IsNullOrWhiteSpace(path) ? Path.Combine(AppContext.BaseDirectory, "cloud-folder.json") : path;
        _log = log;
    }

    public BackupTarget? Current()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var target = JsonSerializer.Deserialize<BackupTarget>(File.ReadAllText(_path), Json);
            return string.IsNullOrWhiteSpace(target?.Path) ? null : target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log?.LogWarning(ex, "The saved cloud backup folder could not be read from {Path}.", _path);
            return null;
        }
    }

    public void Save(BackupTarget? cloud)
    {
        if (cloud is null) { if (File.Exists(_path)) File.Delete(_path); return; }
        File.WriteAllText(_path, JsonSerializer.Serialize(cloud, Json));
    }

    public void ApplyTo(BackupOptions options) => options.ApplyCloudTarget(Current());
}
