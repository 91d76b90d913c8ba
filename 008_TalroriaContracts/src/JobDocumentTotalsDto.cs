using System.Text.Json.Serialization;

namespace Talroria.Contracts;

// Moved here from WorkshopDtos.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

/// <summary>
/// Net / VAT / Total triple for a specific document scope on a job.
/// Returned with all three null to signal "no financial view at this
/// level" (NoGl tier, or workflow position where totals aren't yet
/// meaningful — e.g. JobSheet phase before any work happens).
/// </summary>
public record JobDocumentTotalsDto(decimal? Net, decimal? Vat, decimal? Total);
