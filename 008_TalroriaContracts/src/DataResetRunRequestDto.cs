namespace Talroria.Contracts;

/// <summary>
/// Bekräftelse plus backupuppgifterna för att köra nollställningen. Passfrasen maskeras i textrepresentationen.
/// </summary>
public record DataResetRunRequestDto(
    string Scope, string ConfirmName, string BackupPassphrase, string BackupPassphraseConfirm, string? BackupTargetId = null,
    /// <summary>
    /// Tillåter körningen även om innehållsbärande momsperioder (FILED/PAID) finns och <c>VAT_PERIODS</c>
    /// är valt.
    /// </summary>
    bool AcknowledgeFiledVat = false)
{
    /// <inheritdoc />
    public override string ToString() => $"DataResetRunRequestDto {{ Scope = {Scope}, ConfirmName = {ConfirmName}, BackupPassphrase = *** }}";
}
