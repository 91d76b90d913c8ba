using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Licensing;

public sealed partial class EvaluationTrial
{
    // -- Machine-wide marker files (DPAPI LocalMachine, one per directory given).

    private const byte MarkerVersion = 1;

    private Marker ReadFiles()
    {
        var merged = Marker.Empty;
        foreach (var path in _paths)
        {
            var one = ReadOne(path);
            if (one is not null)
                merged = merged.Merge(one);
        }
        return merged;
    }

    /// <summary>Every directory carries the same union: rewrite the ones that
    /// lag (a missing or wiped file is filled the same way).</summary>
    private void Repair(Marker files, Marker merged)
    {
        foreach (var path in _paths)
        {
            var one = ReadOne(path);
            if (one is not null && one.Start == merged.Start && one.Licensed == merged.Licensed)
                continue;
            if (merged.Start is not null || merged.Licensed)
                WriteOne(path, merged);
        }
        if (_db is null || _db.Start != merged.Start || _db.Licensed != merged.Licensed)
            _dbDirty = merged.Start is not null || merged.Licensed;
    }

    private Marker? ReadOne(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var plain = Unprotect(File.ReadAllBytes(path));
            if (plain is null || plain.Length != 10 || plain[0] != MarkerVersion) return null; // unknown shape: ignore
            var ticks = BitConverter.ToInt64(plain, 1);
            var start = ticks > 0 && ticks <= DateTimeOffset.MaxValue.UtcTicks
                ? new DateTimeOffset(ticks, TimeSpan.Zero)
                : (DateTimeOffset?)null;
            return new(start, plain[9] == 1);
        }
        catch (Exception ex)
        {
            // A corrupt file behaves like a missing one - the other directories
            // still merge, and the repair rewrites it.
            _log?.LogWarning(ex, "Evaluation marker unreadable at {Path}; treating as absent", path);
            return null;
        }
    }

    private void WriteOne(string path, Marker m)
    {
        var plain = new byte[10];
        plain[0] = MarkerVersion;
        BitConverter.GetBytes(m.Start?.UtcTicks ?? 0).CopyTo(plain, 1);
        plain[9] = m.Licensed ? (byte)1 : (byte)0;
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, Protect(plain));
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Failed to write the evaluation marker at {Path}", path);
        }
    }
}
