namespace Talroria.Edge.Backup;

/// <summary>
/// Recognises the two backup formats Talroria Garage Pro works with: an encrypted archive (.zbk) and the
/// plain PostgreSQL custom archive (.pgdump) it starts from.
///
/// <para>Recognition is by the file's own content, never by its name — a renamed file must still be
/// recognised, and a file that only claims to be an archive must not pass for one.</para>
/// </summary>
public static class BackupArchive {
    private static readonly byte[] PgMagic = [.. "PGDMP"u8];

    public static string ExtensionFor(ArchiveKind kind) => kind switch {
        ArchiveKind.Encrypted   => ".zbk",
        ArchiveKind.PgArchive   => ".pgdump",
        _                       => "",
    };

    public static string Label(ArchiveKind kind) => kind switch {
        ArchiveKind.Encrypted   => "encrypted",
        ArchiveKind.PgArchive   => "plain",
        _                       => "unknown",
    };

    /// <summary>Read the file's opening bytes and work out what kind of archive it is.</summary>
    public static ArchiveKind Detect(string path) {
        try {
            // FileShare.ReadWrite lets a file another process still has open be inspected.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> head = stackalloc byte[8];
            int read = 0;
            // A single Read may return fewer bytes than asked, so it loops until eight bytes or
            // end of file.
            while (read < head.Length) {
                int n = fs.Read(head[read..]);
                if (n == 0) break;
                read += n;
            }
            // A file shorter than a magic is classified from what was read and ends up Unknown.
            return Detect(head[..read]);
        } catch {
            return ArchiveKind.Unknown;
        }
    }

    /// <summary>Classify a file from its opening bytes alone.</summary>
    public static ArchiveKind Detect(ReadOnlySpan<byte> head) {
        // The encrypted magic is checked first, so a file matching it is never taken as a plain
        // archive.
        if (head.Length >= BackupEnvelope.Magic.Length &&
            head[..BackupEnvelope.Magic.Length].SequenceEqual(BackupEnvelope.Magic))
            return ArchiveKind.Encrypted;
        if (head.Length >= PgMagic.Length && head[..PgMagic.Length].SequenceEqual(PgMagic))
            return ArchiveKind.PgArchive;
        return ArchiveKind.Unknown;
    }

    /// <summary>How many entries the archive's table of contents lists.</summary>
    public static int CountTocEntries(string listing)
        => listing.Split('\n').Count(l => l.Length > 0 && char.IsDigit(l[0]));

    /// <summary>Whether a table of contents belongs to a Talroria Garage Pro database.</summary>
    public static bool LooksLikeTalroriaDatabase(string listing)
        => System.Text.RegularExpressions.Regex.IsMatch(listing, @"\bapp_user\b");

    /// <summary>The name the dump was taken from, where pg_dump recorded it — e.g. zgsscript_prod_ab12cd34.</summary>
    public static string? SourceDatabaseName(string listing) {
        var m = System.Text.RegularExpressions.Regex.Match(listing, @"(?m)^;\s*dbname:\s*(\S+)\s*$");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Whether the dump was taken from a Garage database rather than somewhere arbitrary.</summary>
    public static bool IsGarageSourceDatabase(string? sourceDb, string? liveDb) {
        // A dump with no recorded source name never passes.
        if (string.IsNullOrWhiteSpace(sourceDb)) return false;
        // The live database always passes: a pro at one site restoring its own backup.
        if (!string.IsNullOrWhiteSpace(liveDb) && string.Equals(sourceDb, liveDb, StringComparison.OrdinalIgnoreCase))
            return true;
        return sourceDb.Contains("garage", StringComparison.OrdinalIgnoreCase) ||
               sourceDb.StartsWith("zgsscript_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What to say when a file is not ours. A Talroria ERP encrypted archive is named on its own — it is
    /// the one file most likely to be handed to this product by mistake, and the one the customer most
    /// needs to be steered away from rather than shown a generic refusal.
    /// </summary>
    public static string NotOursMessage(string path) =>
        IsTalroriaErpEncrypted(path)
            ? "That is a Talroria ERP encrypted backup, not a Talroria Garage Pro one. Restore it in Talroria ERP. Nothing was changed."
            : "That file is not a Talroria Garage Pro backup (it is neither an encrypted .zbk nor a PostgreSQL .pgdump archive).";

    private static bool IsTalroriaErpEncrypted(string path) {
        try {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> head = stackalloc byte[8];
            int read = 0;
            while (read < head.Length) {
                int n = fs.Read(head[read..]);
                if (n == 0) break;
                read += n;
            }
            // Anything that cannot be read counts as not the ERP format, falling back to the
            // generic message.
            return read == BackupEnvelope.TalroriaErpMagic.Length &&
                   head.SequenceEqual(BackupEnvelope.TalroriaErpMagic);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// The copy_version values recorded in a proposed archive's schema_migration table, read from its
    /// COPY data section. This is what "which build is it from" is compared against.
    /// </summary>
    public static IReadOnlyList<string> ParseSchemaVersions(string copyOutput) {
        var versions = new List<string>();
        bool inData = false;
        foreach (var raw in copyOutput.Split('\n')) {
            var line = raw.TrimEnd('\r');
            if (!inData) {
                // Data starts after the COPY line for schema_migration; everything before it is
                // skipped.
                if (line.StartsWith("COPY ", StringComparison.Ordinal) && line.Contains("schema_migration", StringComparison.Ordinal))
                    inData = true;
                continue;
            }
            // A line of backslash-dot ends the COPY data, so rows of later tables are never read.
            if (line == "\\.") break;
            int tab = line.IndexOf('\t');
            // Only the first column is kept; a line without a tab is taken whole.
            var v = (tab < 0 ? line : line[..tab]).Trim();
            if (v.Length > 0) versions.Add(v);
        }
        return versions;
    }
}
