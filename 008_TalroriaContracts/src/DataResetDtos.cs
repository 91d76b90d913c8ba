/*
 * Request and response records for resetting a company's data: a preview listing blockers, scopes,
 * always-kept items and backup state, and a run request carrying scope, confirmation name and
 * backup passphrase.
 */
namespace Talroria.Contracts;

public record DataResetBackupStateDto(
    bool HasRecentVerifiedBackup, DateTime? LastBackupUtc, string? LastBackupTarget);

public record DataResetPreviewDto(
    string DataMode,
    Guid CompanyId,
    string CompanyName,
    bool CanRun,
    List<string> Blockers,
    List<DataResetScopeDto> Scopes,
    List<string> AlwaysKept,
    DataResetBackupStateDto Backup);

public record DataResetRunRequestDto(string Scope, string ConfirmName,
    string BackupPassphrase, string BackupPassphraseConfirm, string? BackupTargetId = null)
{
    /// <summary>
    /// Replaces the record's default ToString, so logging the request shows the scope and
    /// confirmation name, masks the passphrase, and leaves out the passphrase confirmation and
    /// backup target.
    /// </summary>
    public override string ToString() =>
        $"DataResetRunRequestDto {{ Scope = {Scope}, ConfirmName = {ConfirmName}, BackupPassphrase = *** }}";
}
