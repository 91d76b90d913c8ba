/*
 * Declares immutable positional records for request payloads: a publish with hashes, string
 * timestamps and optional snapshot and logo, plus per-line decisions, approver details, consent
 * answers and client evidence.
 */
namespace Talroria.Edge.Api.Garage;

/// <summary>
/// CreatedAt and ExpiresAt are plain strings, so nothing here parses them or checks their order.
/// </summary>
public sealed record CloudLinkPublish(
    int Schema,
    string Kind,
    string CodeHash,
    string? VerifyKey,
    string CreatedAt,
    string ExpiresAt,
    string DefaultLang,
    string SnapshotHash,
    CloudSnapshot? Snapshot,
    CloudLogo? Logo);

public sealed record CloudDecision(
    string LineKey,
    string Decision,
    string LineHash);

public sealed record CloudApprover(
    string? Name,
    string? Phone);

public sealed record CloudAnswerConsent(
    string TextId,
    bool Accepted,
    string? Lang);

public sealed record CloudEvidence(
    string? Ip,
    string? IpSource,
    string? UserAgent,
    string? AcceptLanguage,
    string? FirstViewedAt,
    int ViewCount,
    long SubmittedAfterMs);
