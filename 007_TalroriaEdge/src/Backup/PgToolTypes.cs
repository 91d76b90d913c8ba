using System;

namespace Talroria.Edge.Backup;

/// <summary>Paths to the bundled PostgreSQL client tools and the version read
/// from them. ClientVersion is what every decision keys on.</summary>
public sealed record PgTools(string PgDumpPath, string PgRestorePath, Version? ClientVersion, string BinDir);

/// <summary>What the locator found is bad in a specific, user-explainable way.
/// Thrown rather than returned because every caller wants the same answer:
/// stop, and put the message on screen.</summary>
public sealed class BackupToolException : Exception
{
    /// <summary>
    /// A stable machine-readable code such as "PG_DUMP_MISSING". The message is the human text.
    /// </summary>
    public string Code { get; }
    public BackupToolException(string code, string message) : base(message) => Code = code;
}
