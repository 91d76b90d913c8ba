/*
 * Request record for saving settings; every field is nullable, and the last two default to null.
 */
namespace Talroria.Contracts;

public record SaveApprovalLinkSettingsRequest(string? PublicBaseUrl, int? ExpiryDays, string? ApprovalBaseUrl = null, bool? CloudEnabled = null);
