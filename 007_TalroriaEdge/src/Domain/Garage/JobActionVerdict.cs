namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The outcome of evaluating a controlled action against a job's facts: either allowed, or refused
/// with a human-readable reason and — where the system knows one — a suggested next step the caller
/// can offer instead. The same reason codes drive the post-time refusal in the handler layer.
/// </summary>
public sealed record JobActionVerdict(
    string Action,
    bool Allowed,
    string? Reason = null,
    string? Message = null,
    /// <summary>The suggested action to recover with, e.g. "book a warranty job instead".</summary>
    string? Offer = null,
    /// <summary>Soft advice that does not block the action, e.g. "invoice the prepayment not yet invoiced".</summary>
    string? Warning = null,
    /// <summary>A confirmation the user must acknowledge before proceeding, e.g. "close a lost job?".</summary>
    string? Confirm = null);
