/*
 * Records that report whether a job action may proceed, why it was refused, and what consistency
 * findings exist.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only Allowed is required, and every text field defaults to null.
/// </summary>
public record JobActionDto(bool Allowed, string? Reason = null, string? Message = null, string? Offer = null,
    string? Warning = null, string? Confirm = null);
public record JobActionRefusal(string Code, string Message, string Action, string Reason, string? Offer = null);
public record JobConsistencyFindingDto(string Code, string Severity, string Message, string? DocNo = null,
    List<string>? Args = null);
