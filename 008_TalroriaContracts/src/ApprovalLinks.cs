namespace Talroria.Contracts;

public record ApprovalLinkSettingsDto(string PublicBaseUrl, int ExpiryDays, bool SmtpEnabled = false);
/// <summary>
/// Both fields are nullable so a save request can leave either setting unspecified.
/// </summary>
public record SaveApprovalLinkSettingsRequest(string? PublicBaseUrl, int? ExpiryDays);
/// <summary>
/// Channel is optional, so a null here leaves the link's channel to be chosen elsewhere.
/// </summary>
public record CreateApprovalLinkRequest(string? Channel = null);
public record ApprovalLinkDto(
    Guid Id, int RevisionNo, string RevisionLabel, string Status,
    string CreatedAt, string ExpiresAt, string? UsedAt, string? RevokedAt,
    string Channel, string ApproverName,
    string? Token = null, string? Path = null, string? PublicUrl = null);

public record SendApprovalLinkEmailRequest(string To, string Subject, string Body);

public static class GarageApprovalProofPresets
{
    public const string JustRecord = "JUST_RECORD";
    public const string Sign = "SIGN";
    public const string Code = "CODE";
    public const string Strict = "STRICT";
    /// <summary>
    /// All holds the four presets in declaration order; a value outside this array is not one of
    /// the named proof levels.
    /// </summary>
    public static readonly string[] All = { JustRecord, Sign, Code, Strict };
}

public record ApprovalProofSettingsDto(
    string InPerson, string Phone, string WhatsApp,
    decimal Threshold, string Currency);
