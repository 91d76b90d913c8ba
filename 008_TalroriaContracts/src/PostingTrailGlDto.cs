namespace Talroria.Contracts;

/// <summary>
/// A GL entry in the posting trail.
/// </summary>
public record PostingTrailGlDto(
    int EntryNo,
    string AccountCode,
    string AccountName,
    string Root,
    string AccountType,
    decimal Debit,
    decimal Credit,
    string? PartyName,
    string? CostCenterName,
    string? AgainstDocNo,
    string? Narration,
    bool IsReversal,
    string? JobCenterName = null,
    string? ProjectCenterName = null,
    // The garage job, plate and VIN of the entry's document, when it has one.
    string? JobNo = null, string? Plate = null, string? Vin = null);
