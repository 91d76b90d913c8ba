/*
 * Defines two records: JobRuleFacts, the job facts the card rules read, where Locked defaults to
 * true, and JobActionVerdict, the result of checking one action.
 */
using Dapper;

namespace Talroria.Edge.Domain.Garage;

/// <summary>What the job's documents say, as read for the card rules.</summary>
public sealed record JobRuleFacts(
    string DocStatus, string? State,
    bool HasLiveInvoice = false, bool FullyInvoiced = false, decimal? Outstanding = null, bool Locked = true,
    int? PendingAnswers = null, bool Released = false, bool ApprovedWork = false,
    bool OtherInvoice = false, bool NothingToBill = false, bool Warranty = false,
    bool LiveStage = false);

/// <summary>
/// Only Action and Allowed are required, and the other fields default to null.
/// </summary>
public sealed record JobActionVerdict(
    string Action, bool Allowed, string? Reason = null, string? Message = null, string? Offer = null,
    string? Warning = null, string? Confirm = null);
