namespace Talroria.Contracts;

/// <summary>
/// Full-history module: one page of the vehicle's jobs, with the paging state and the
/// hidden-amounts display flags.
/// </summary>
public record VehicleFullHistoryDto(
    VehicleFullHistoryHeaderDto Header,
    VehicleFullHistoryStripDto Strip,
    IReadOnlyList<FullHistoryJobDto> Jobs,
    int Total,
    int Skip,
    int Take,
    bool HasMore,
    bool AmountsHidden,
    bool CostsHidden,
    string AsAt);
