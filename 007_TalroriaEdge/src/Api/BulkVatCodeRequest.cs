namespace Talroria.Edge.Api;

/// <summary>
/// Optional blanket preview/apply operation: assign one VAT code to a whole company or still-standard items.
/// </summary>
public sealed record BulkVatCodeRequest(
    string VatCode,
    string Scope = "ALL",
    string? ScopeCode = null,
    bool OnlyStandardRated = false,
    bool Preview = false);
