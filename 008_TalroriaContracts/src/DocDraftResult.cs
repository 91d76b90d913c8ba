namespace Talroria.Contracts;

/// <summary>
/// Výstup DocService.CreateDraftAsync() — identifikuje nově uložený draft.
/// </summary>
public record DocDraftResult(Guid Id, string DocNo, IReadOnlyList<SubmitWarningDto>? Warnings = null);
