namespace Talroria.Contracts;

/// <summary>
/// Request body for adding a follow-up note to a Satış Akışı record.
/// </summary>
public record SaFollowUpRequest(
    string? Note = null,
    string? NextFollowUpDate = null
);
