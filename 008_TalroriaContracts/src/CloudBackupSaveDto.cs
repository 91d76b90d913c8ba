using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// D-091 (Fas 20): inkommande till <c>POST /api/settings/backup/save</c> - den nya
/// konfigurationen för molnsäkerhetskopieringen. <see cref="ToString"/> maskerar
/// passfrasen så att den aldrig skrivs ut i klartext.
/// </summary>
public record CloudBackupSaveDto(
    bool Enabled,
    string? Path,
    string Provider,
    string? Label,
    bool EncryptScheduled,
    string? Passphrase,
    string? PassphraseConfirm)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print Passphrase and PassphraseConfirm
    /// in clear; Path, Label and PassphraseConfirm are omitted entirely.
    /// </summary>
    public override string ToString() =>
        $"CloudBackupSaveDto {{ Enabled = {Enabled}, Provider = {Provider}, EncryptScheduled = {EncryptScheduled}, Passphrase = *** }}";
}
