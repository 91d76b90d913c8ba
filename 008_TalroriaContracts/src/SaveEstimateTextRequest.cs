/*
 * Carries the quotation wording a client sends when saving one job's text block.
 */
namespace Talroria.Contracts;

/// <summary>
/// Mirrors EstimateTextDto's editable fields; job id, saved flag, lock reason, contacts and
/// defaults aren't sent.
/// </summary>
public sealed record SaveEstimateTextRequest(
    long? RowVersion,
    Guid? AttentionContactId, string? AttentionName, string? AttentionDesignation, string? AttentionPhone,
    string? Introduction, string? ScopeOfWork, string? Terms,
    bool ShowStamp, bool ShowSignature, bool ShowCustomerSignature);
