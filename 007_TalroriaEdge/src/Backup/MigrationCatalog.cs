using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talroria.Edge.Backup;

/// <summary>
/// Reads shipped migration script names only; nothing here runs them. Each call touches the disk
/// again, so the result is not cached.
/// </summary>
internal static class MigrationCatalog
{
    /// <summary>The set of migration versions this running build knows about,
    /// read from the shipped scripts. Returns null when the script directory
    /// can't be located — callers must treat that as "skip the check", never
    /// as "nothing is known".</summary>
    public static IReadOnlySet<string>? KnownVersions()
    {
        var dir = ResolveDirectory();
        // Null means the check is skipped. An empty set would mean every version is unknown.
        if (dir is null) return null;
        // The version is the file name without ".sql", matched case-insensitively. So
        // "0007_Init.SQL" and "0007_init.sql" count as one version.
        return Directory.GetFiles(dir, "*.sql")
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static string? ResolveDirectory()
    {
        // The service runs from SelfContained single-file publishes too, so
        // don't assume the shipped layout exists — walk for it. The parent walk
        // is load-bearing for dev/CI: there the API runs from
        // src/Talroria.Edge/bin/Debug/net8.0/, and the catalog still has to resolve
        // the source tree's migrations, or the migration-mismatch export guard
        // silently bypasses itself outside an installed build.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "Data", "migrations"),
        };
        // Starts at the parent, because the base directory itself is already the first candidate.
        // The walk goes at most six levels up and stops early at the filesystem root.
        var walk = new DirectoryInfo(AppContext.BaseDirectory).Parent;
        for (var i = 0; i < 6 && walk is not null; i++, walk = walk.Parent)
        {
            candidates.Add(Path.Combine(walk.FullName, "Data", "migrations"));
            candidates.Add(Path.Combine(walk.FullName, "src", "Talroria.Edge", "Data", "migrations"));
        }
        // The first directory that holds at least one .sql file wins. An existing but empty
        // directory is passed over, so a stale empty folder can't shadow the source tree.
        foreach (var c in candidates)
            try { if (Directory.Exists(c) && Directory.EnumerateFiles(c, "*.sql").Any()) return Path.GetFullPath(c); }
            catch { /* unreadable — try the next */ }
        return null;
    }
}
