namespace Talroria.Contracts;

/// <summary>
/// Wire shape for one job-action affordance: whether the action is allowed,
/// and if not, why and where to go to change the precondition.
/// </summary>
/// <param name="Allowed">
/// Performable now. False ⇒ <see cref="Reason"/> and
/// <see cref="Message"/> carry WHY and <see cref="Offer"/> WHERE to go to
/// change the precondition.
/// </param>
/// <param name="Reason">
/// Machine label for the refusal, or null when <see cref="Allowed"/>.
/// <see cref="Message"/> is the human text.
/// </param>
/// <param name="Message">Human explanation; null when allowed.</param>
/// <param name="Offer">Navigation target name, or null.</param>
/// <param name="Warning">Advisory shown before performing.</param>
/// <param name="Confirm">Required confirmation prompt.</param>
public record JobActionDto(
    bool Allowed,
    string? Reason = null,
    string? Message = null,
    string? Offer = null,
    string? Warning = null,
    string? Confirm = null);

/// <summary>
/// A refusal of a job action: a code, a human message, the refused action,
/// the reason and an optional offer key.
/// </summary>
public record JobActionRefusal(
    string Code,
    string Message,
    string Action,
    string Reason,
    string? Offer = null);
