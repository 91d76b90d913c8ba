namespace Talroria.Contracts;

// Moved here from SerialContracts.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

/// <summary>
/// Aggregation wrapper containing the aggregated summary card values.<br/>
/// <br/>
/// Wrapper object returning component sum values alongside row lists.
/// </summary>
public record SerialListDto(
    SerialSummaryDto Summary,
    List<SerialUnitDto> Rows);

/// <summary>
/// IMEI replacement body properties.<br/>
/// <br/>
/// Request properties parameters for unit replacement case handling.
/// </summary>
public record ImeiReplacementRequest(
    string OldSerialNo,
    string NewSerialNo,
    string? CustomerCode = null,
    string? OldUnitToWarehouseCode = null,
    string? NewUnitFromWarehouseCode = null,
    string Mode = "WARRANTY",
    decimal? ChargeAmount = null,
    string? ChargeItemCode = null,
    string? TechnicianCode = null,
    string? Date = null,
    string? Notes = null);
