namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Filter / paging input for the Job Board.
/// </summary>
public sealed record JobBoardFilter(
    DateOnly? From = null,
    DateOnly? To = null,
    bool KeepOpen = false,
    IReadOnlyList<string>? StateCodes = null,
    bool OpenOnly = false,
    string Payer = "ALL",
    string? Party = null,
    string? Advisor = null,
    string? Q = null,
    bool WaitingOnly = false,
    int MaxRows = 5000,
    bool OldestFirst = false,
    bool ClaimSearch = true);
