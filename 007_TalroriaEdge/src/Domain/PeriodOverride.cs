/*
 * Holds an optional reason and user for recording into a locked accounting period, scoped to the
 * current logical call flow.
 */
namespace Talroria.Edge.Domain;

/// <summary>Why and by whom a transaction is being recorded into a locked period.</summary>
public sealed record PeriodOverrideInfo(string Reason, Guid? UserId);

/// <summary>
/// The override of a locked accounting period for the current logical flow. It is an AsyncLocal
/// rather than a parameter threaded through every service, so every period check reached while the
/// override scope is open sees the same override.
/// </summary>
public static class PeriodOverride
{
    static readonly AsyncLocal<PeriodOverrideInfo?> Slot = new();

    /// <summary>The active override for this logical flow, or null when the period stands.</summary>
    public static PeriodOverrideInfo? Current => Slot.Value;

    /// <summary>Open an override scope: dispose restores what was outside (nesting-safe).</summary>
    public static IDisposable Begin(string reason, Guid? userId)
    {
        var previous = Slot.Value;
        // The reason is stored trimmed.
        Slot.Value = new PeriodOverrideInfo(reason.Trim(), userId);
        return new Scope(previous);
    }

    /// <summary>
    /// Each scope remembers the value from before it opened. Scopes must be disposed in reverse
    /// order of opening, or an outer override would be restored while an inner one is still meant
    /// to apply.
    /// </summary>
    sealed class Scope(PeriodOverrideInfo? previous) : IDisposable
    {
        public void Dispose() => Slot.Value = previous;
    }
}
