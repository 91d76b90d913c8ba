namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Cloud-Spiegel einer gezeichneten Entscheidung. Struktur-identisch mit der
/// Talroria-Cloud-Spec; verwendet vom
/// Outbox-Relay und der Pull-Konsumenz.
/// </summary>
public sealed record CloudAnswer(
    string AnswerId,
    string CodeHash,
    string SnapshotHash,
    string AnsweredAt,
    List<CloudDecision> Decisions,
    CloudApprover? Approver,
    string SignaturePngBase64,
    CloudAnswerConsent? Consent,
    CloudEvidence? Evidence,
    string Mac);

/// <summary>
/// Each page item is a full CloudAnswer, including its Mac, so pulled answers carry everything
/// needed to recompute the MAC. Next is nullable and is the only paging state.
/// </summary>
public sealed record CloudPullResponse(List<CloudAnswer> Items, string? Next);

/// <summary>
/// Reason is optional, while RecordedAt is always present and kept as a string, like the other
/// timestamps.
/// </summary>
public sealed record CloudAck(string Outcome, string? Reason, string RecordedAt);
/// <summary>
/// AnsweredAt is nullable here, unlike in CloudAnswer, so a link's status can be reported whether
/// or not it has an answer.
/// </summary>
public sealed record CloudOpenLink(
    string CodeHash, string State, string ExpiresAt, string? AnsweredAt, int ViewCount);

/// <summary>
/// Der von der Cloud persistierte MAC-Eingabesatz; die Scan-Rolle prueft den
/// MAC gegen einen spaeteren Antwort-Abruf durch Nachrechnen — das ist die
/// Mechanik der Trennung des Signing-Channels. Edge-seitig genutzt
/// im Rollback-Signierpfad und in der Echtschluessel-Probe.
/// </summary>
public sealed record CloudMacInput(
    string AnswerId,
    string CodeHash,
    string SnapshotHash,
    string AnsweredAt,
    List<CloudDecision> Decisions,
    CloudApprover? Approver,
    string SignatureSha256,
    CloudAnswerConsent? Consent);
