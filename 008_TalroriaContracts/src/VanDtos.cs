/*
 * Declares immutable records for van sessions: an open request, block requests, a session view
 * that nests per-document-type block summaries, and an open result that pairs that view with the
 * reserved number lists.
 */
namespace Talroria.Contracts;

/// <summary>
/// Callers may omit OpeningCash, which then defaults to zero, and BlockSize and Notes, which
/// default to null.
/// </summary>
public record VanOpenRequest(
    string DeviceKey,
    string VanWarehouseCode,
    decimal OpeningCash = 0,
    int? BlockSize = null,
    string? Notes = null);

public record VanBlockRequest(string DocType, int Count);

public record VanNumberBlockDto(string DocType, IReadOnlyList<string> Numbers);

public record VanBlockSummaryDto(string DocType, int Reserved, int Used, int Remaining);

/// <summary>
/// Timestamps travel as strings, not DateTime values.
/// </summary>
public record VanSessionDto(
    Guid Id,
    string DeviceKey,
    string Status,
    string VanWarehouseCode,
    string? SalesmanName,
    string OpenedAt,
    string? ClosedAt,
    decimal OpeningCash,
    int CommandsReceived,
    string? LastSyncAt,
    IReadOnlyList<VanBlockSummaryDto> Blocks);

public record VanOpenResult(VanSessionDto Session, IReadOnlyList<VanNumberBlockDto> Blocks);
