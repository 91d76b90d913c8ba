/*
 * Describes an approval workflow rule and normalizes it so keys become upper-case tokens, text is
 * trimmed, and escalation hours and amount stay in range.
 */
namespace Talroria.Contracts;

public record WorkflowDefinitionDto(
    string? Id = "",
    string? Name = "",
    string? Entity = "DOCUMENT",
    string? Trigger = "ON_SUBMIT",
    bool Enabled = true,
    decimal MinimumAmount = 0m,
    string? ApprovalRole = "Admin",
    int EscalationHours = 24)
{
    public WorkflowDefinitionDto Normalized()
    {
        return this with
        {
            Id = CleanKey(Id),
            Name = CleanText(Name),
            Entity = CleanKey(Entity),
            Trigger = CleanKey(Trigger),
            ApprovalRole = CleanText(ApprovalRole),
            EscalationHours = Math.Clamp(EscalationHours, 1, 720),
            MinimumAmount = Math.Max(0m, MinimumAmount),
        };
    }

    /// <summary>
    /// Null becomes empty, and " on submit " becomes "ON_SUBMIT". Only space characters are
    /// replaced; other inner whitespace stays.
    /// </summary>
    internal static string? CleanKey(string? value)
    {
        return (value ?? "").Trim().ToUpperInvariant().Replace(' ', '_');
    }

    internal static string? CleanText(string? value)
    {
        return (value ?? "").Trim();
    }
}
