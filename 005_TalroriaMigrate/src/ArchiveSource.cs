namespace Talroria.Migrate;

public sealed record SourceTableInfo(string Name, long Rows);
public sealed record SourceColumnInfo(string Table, string Column, string Type, bool Nullable);

/// <summary>
/// Where one source table is made visible: the import destination, the table
/// that records the mapping and the table whose rows it maps through.
/// </summary>
public sealed record TableDestination(string Destination, string MapTable,
    string ParentTable);

/// <summary>
/// An open database the archive conversion reads from. Everything that varies
/// between sources — how the database is reached, how rows are read and
/// displayed — lives behind this abstraction; the conversion itself relies
/// only on what is here.
/// </summary>
public abstract class ArchiveSource
{
    public abstract IReadOnlyList<SourceTableInfo> Tables();
    public abstract IReadOnlyList<SourceColumnInfo> Columns();
    public abstract IEnumerable<IReadOnlyDictionary<string, object?>> Rows(string table);

    /// <summary>Where one source table is made visible.</summary>
    public abstract TableDestination DestinationOf(string table);

    /// <summary>
    /// Are the values of this column redacted on display and masked in every
    /// artefact the tool writes? Legacy password columns.
    /// </summary>
    public virtual bool IsSecret(string column)
        => column.Contains("password", StringComparison.OrdinalIgnoreCase)
        || column.Contains("pwd", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The sources this tool knows. A source adapter registers itself once at
/// start-up; the archive commands then see only ISourceAdapter and resolve a
/// chosen source through here.
/// </summary>
public static class SourceRegistry
{
    /// <summary>
    /// Ids compare ignoring case, so "ABC" and "abc" name the same source.
    /// </summary>
    private static readonly Dictionary<string, ISourceAdapter> Adapters
        = new(StringComparer.OrdinalIgnoreCase);

    public static void Register(ISourceAdapter adapter)
    {
        // Indexer assignment rather than Add, so registering an id again, in any case, replaces
        // the earlier adapter instead of throwing. Every access takes this one lock because
        // Dictionary does not support a write alongside other access.
        lock (Adapters) Adapters[adapter.Descriptor.Id] = adapter;
    }

    /// <summary>All registered sources — the source picker.</summary>
    public static IReadOnlyList<ISourceAdapter> All()
    {
        // Returns a sorted copy made under the lock, so callers may enumerate it while another
        // adapter registers.
        lock (Adapters) return Adapters.Values.OrderBy(a => a.Descriptor.DisplayName).ToList();
    }

    /// <summary>The adapter for an id; an unknown id is an error listing the known ones.</summary>
    public static ISourceAdapter Get(string id)
    {
        // The known ids in the message are read under the same lock as the failed lookup.
        lock (Adapters)
            return Adapters.TryGetValue(id, out var adapter) ? adapter
                : throw new InvalidOperationException($"Unknown source '{id}'. "
                    + $"Known sources: {string.Join(", ", Adapters.Keys)}.");
    }
}

/// <summary>What one run of the conversion wrote.</summary>
public sealed record ArchiveResult(
    IReadOnlyList<(string Table, long Rows, long Stored)> Tables,
    long TotalRows, long TotalStored);

/// <summary>What auditing an upload found.</summary>
public sealed record AuditResult(
    IReadOnlyList<Sheet> Sheets, int Tables, int TablesWithData, int Unaccounted);
