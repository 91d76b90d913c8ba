namespace Talroria.Edge.Domain;

/// <summary>
/// What one settlement run accomplished: the documents and chunks it produced, the total delta
/// and the proposals it reviewed.
/// </summary>
public sealed record SettleSummary(
    int Documents,
    int Chunks,
    decimal TotalDelta,
    IReadOnlyList<SettleProposal> Proposals);
