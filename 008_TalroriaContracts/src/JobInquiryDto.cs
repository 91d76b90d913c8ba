/*
 * Declares three immutable positional records for job-related part, subwork and document rows,
 * with records comparing by value and dates held as strings.
 */
namespace Talroria.Contracts;

public sealed record JobPartRowDto(Guid JobId, string DocType, string? DocNo, string? Plate, string ItemCode, string ItemName, string? Uom, decimal QtyApproved, decimal QtyInvoiced, decimal QtyIssued, decimal? Revenue, decimal? Cost);

/// <summary>
/// Date is a string, so sorting on it compares text, not calendar order.
/// </summary>
public sealed record JobSubworkRowDto(Guid DocId, string DocType, string DocNo, string Date, string? JobNo, string? Plate, string? Supplier, string? Description, string? AccountCode, decimal? Amount);

public sealed record JobDocumentRowDto(Guid DocId, string DocType, string DocNo, string Date, string Role, string? PartyName, string? Status, string? Description, decimal? Amount);
