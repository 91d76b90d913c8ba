/*
 * Defines the input shapes for creating a warranty job and for changing its status, a result that
 * pairs a document id with its number, and the read shape of a job.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only SerialNo must be supplied; every other parameter defaults to null, so callers pass just the
/// values they have.
/// </summary>
public record WarrantyJobRequest(
    string SerialNo,
    string? CustomerCode      = null,
    string? Status            = null,
    string? Complaint         = null,
    string? Diagnosis         = null,
    decimal? EstimateAmount   = null,
    string? TechnicianCode    = null,
    string? Date              = null,
    string? Notes             = null);

/// <summary>
/// Status is the only required value; Diagnosis and Notes may be left null.
/// </summary>
public record WarrantyJobStatusRequest(
    string Status,
    string? Diagnosis = null,
    string? Notes     = null);

public record SerialWorkflowResult(Guid DocId, string DocNo);

public sealed class WarrantyJobDto
{
    public Guid    Id { get; init; }
    public string  DocNo { get; init; } = "";
    public string  Date { get; init; } = "";
    public string? CustomerCode { get; init; }
    public string? CustomerName { get; init; }
    public string  SerialNo { get; init; } = "";
    public string? ItemCode { get; init; }
    public string? ItemName { get; init; }
    public string? Complaint { get; init; }
    public string? Diagnosis { get; init; }
    /// <summary>
    /// The request's estimate is nullable but this one is not, so a job with no estimate reads as
    /// zero.
    /// </summary>
    public decimal EstimateAmount { get; init; }
    public string  Status { get; init; } = "";
    public string? TechnicianCode { get; init; }
    public string? Notes { get; init; }
}
