namespace Talroria.Contracts;

/// <summary>
/// One book-side adjustment line for a corporate income tax computation.
/// </summary>
public sealed record CorporateTaxAdjustmentDto(string Code, string Description, string Kind, decimal Amount);

/// <summary>
/// A partner's request to compute corporate income tax for a period, with optional relief elections and
/// book-side adjustments.
/// </summary>
/// <param name="Adjustments">Optional book-side adjustment lines.</param>
/// <param name="SmallBusinessReliefElected">Elects small-business relief.</param>
/// <param name="FreeZone">Marks the taxpayer as operating in a free zone.</param>
/// <param name="Note">Operator note.</param>
public sealed record CorporateTaxRequest(
    string? From = null,
    string? To = null,
    bool SmallBusinessReliefElected = false,
    bool FreeZone = false,
    IReadOnlyList<CorporateTaxAdjustmentDto>? Adjustments = null,
    string? Note = null);
