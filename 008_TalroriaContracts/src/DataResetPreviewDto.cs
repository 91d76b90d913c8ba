namespace Talroria.Contracts;

/// <summary>Preview av hela nollställningen: vad som tas bort (per omfång), vad som alltid behålls och om en backup krävs.</summary>
public record DataResetPreviewDto(
    string DataMode, Guid CompanyId, string CompanyName,
    bool CanRun, List<string> Blockers, List<DataResetScopeDto> Scopes, List<string> AlwaysKept, DataResetBackupStateDto Backup,
    /// <summary>Icke-blockerande notiser till användaren.</summary>
    List<string>? Warnings = null,
    /// <summary>
    /// Innehållsbärande momsperioder (FILED / PAID) som berörs av körningen. Icke-blankt innebär att en körning
    /// som INKLUDERAR scopet VAT_PERIODS kräver <see cref="DataResetRunRequestDto.AcknowledgeFiledVat"/>.
    /// </summary>
    List<string>? FiledVatPeriods = null);
