using Talroria.Contracts;
using Talroria.Edge.Domain.Sales.Lookup;
using Talroria.Edge.Domain.Settings;

namespace Talroria.Edge.Domain.Garage;

/// <summary>A business error with a code and an HTTP status.</summary>
public sealed class GarageEstimateException(string code, string message, int status = 422)
    : Exception(message)
{
    /// <summary>
    /// This is a stable code for the client, separate from the message text.
    /// </summary>
    public string Code { get; } = code;
    /// <summary>
    /// This defaults to 422 when the caller does not pass a status.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>
/// What a successful issue produced: the new revision's id and number, and
/// the draft it was written from.
/// </summary>
public sealed record IssuedRevision(Guid RevisionId, int RevisionNo, EstimateRevisionDraft Draft);
