/*
 * Records for a batch sync request, where each command carries a ClientUuid, a sequence number, an
 * operation name and optional fields, plus a base64 attachment shape.
 */
namespace Talroria.Contracts;

public record SaSyncCommand(
    Guid ClientUuid,
    int Seq,
    string Op,
    SaVisitRequest? Visit = null,
    Guid? PlanLineId = null,
    string? ReasonCode = null,
    string? Note = null,
    string? NewDate = null,
    string? NewTime = null);

public record SaSyncRequest(List<SaSyncCommand> Commands);

public record SaAttachmentUpload(string Filename, string Mime, string Base64);
