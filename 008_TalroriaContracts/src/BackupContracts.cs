// Backup / restore contracts.
// Talroria writes an encrypted, single-file backup and can load one back. This file
// keeps the front-end and app host clear of database-specific code.
using System.Collections.Generic;

namespace Talroria.Contracts;

/// Ask the host to write an encrypted backup to a stored target.
/// <paramref name="TargetId"/> is "local:&lt;DisplayPath&gt;" or
/// "cloud:&lt;ConnectionId&gt;". Remote destinations require a strong
/// <paramref name="Passphrase"/> (encryption-at-destination).
///
/// SECURITY: <paramref name="Passphrase"/> is sensitive — it encrypts the
/// backup the host ships off-site. Callers must never log or persist it.
public record BackupRunRequestDto(
    string? TargetId,
    string? Passphrase,
    string? PassphraseConfirm)
{
    /// <summary>
    /// A record's default ToString lists every property, so string interpolation, logging or a
    /// debugger view would print Passphrase and PassphraseConfirm in clear. This override prints
    /// only TargetId and a fixed "***", which looks the same whether a passphrase is long, short or
    /// null, so it reveals neither its length nor whether one was given. PassphraseConfirm is left
    /// out entirely. Any property added to this record must also be added here by hand, or it will
    /// not appear in printed output.
    /// </summary>
    public override string ToString() =>
        $"BackupRunRequestDto {{ TargetId = {TargetId}, Passphrase = *** }}";
}

/// Ask the host to restore a backup the operator filed in the Library
/// (<paramref name="FileName"/>) into the app's own connection. See
/// <see cref="BackupRestoreSummaryDto"/> for the outcome.
///
/// SECURITY: nothing here carries a passphrase.
public record BackupImportRequestDto(string? TargetId, string? FileName);

/// The application's own accounting figures, evaluated on both sides of a
/// restore: over the live data and over the archive's copy.
/// <paramref name="Available"/> is false when a side could not be read — the
/// comparison then has no meaning and nothing is claimed either way.
///
/// Money is reported as decimals in currency units. A drift of zero on
/// <paramref name="TrialBalanceDelta"/> is the proof; anything else is the
/// loudest signal a backup gives that it does not reproduce the books.
public record BackupRestoreEvidenceDto(
    bool Available,
    decimal TrialBalanceDelta,
    decimal TotalIncome,
    decimal TotalExpense,
    decimal NetProfit,
    decimal StockQty,
    decimal StockValue);

/// The outcome of a restore, returned to the client.
/// <paramref name="RestoredCounts"/> is the row count the operator sees per
/// restored Talroria table. <paramref name="Passed"/> tells whether the restore
/// succeeded; otherwise <paramref name="FirstProblem"/> says, in operator words,
/// what failed and what to do.
///
/// SECURITY: never carries the passphrase that opened an encrypted backup.
public record BackupRestoreSummaryDto(
    bool Passed,
    int TocEntries,
    long ArchiveBytes,
    double DurationSeconds,
    Dictionary<string, long> RestoredCounts,
    int ProblemCount,
    string FirstProblem,
    BackupRestoreEvidenceDto? RestoredEvidence = null,
    BackupRestoreEvidenceDto? LiveEvidence = null);
