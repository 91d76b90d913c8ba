/*
 * Defines data contracts for approval-link emails and garage approval proof settings, plus the
 * fixed preset strings for proof.
 */
namespace Talroria.Contracts;

public record SendApprovalLinkEmailRequest(string To, string Subject, string Body);

public static class GarageApprovalProofPresets
{
    public const string JustRecord = "JUST_RECORD";
    public const string Sign = "SIGN";
    public const string Code = "CODE";
    public const string Strict = "STRICT";
    /// <summary>
    /// Collects the four preset constants in declaration order.
    /// </summary>
    public static readonly string[] All = { JustRecord, Sign, Code, Strict };
}

public record ApprovalProofSettingsDto(
    string InPerson, string Phone, string WhatsApp,
    decimal Threshold, string Currency);
