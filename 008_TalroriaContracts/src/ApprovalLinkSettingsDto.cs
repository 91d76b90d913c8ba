/*
 * Positional record of approval-link settings; omitted trailing options default to false or null.
 */
namespace Talroria.Contracts;

public record ApprovalLinkSettingsDto(string PublicBaseUrl, int ExpiryDays, bool SmtpEnabled = false, string? ApprovalBaseUrl = null, bool CloudEnabled = false, bool CloudActive = false);
