/*
 * Request and detail records for approval links, with all dates carried as strings.
 */
namespace Talroria.Contracts;

public record CreateApprovalLinkRequest(string? Channel = null);

/// <summary>
/// The first ten fields are required; the remaining nine default to null when omitted.
/// </summary>
public record ApprovalLinkDto(Guid Id, int RevisionNo, string RevisionLabel, string Status, string CreatedAt, string ExpiresAt, string? UsedAt, string? RevokedAt, string Channel, string ApproverName, string? Token = null, string? Path = null, string? PublicUrl = null, string? CloudState = null, string? CloudUrl = null, string? CloudError = null, string? AnswerReceivedAt = null, string? Reach = null, string? ShareUrl = null);
