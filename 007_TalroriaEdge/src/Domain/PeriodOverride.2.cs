namespace Talroria.Edge.Domain;

/// <summary>
/// The audit package for a write that crosses a period boundary: a closed financial period or
/// a physical stock lock.
/// </summary>
/// <remarks>
/// Only the inputs an operator supplies are carried.
/// </remarks>
public sealed record PeriodOverrideInfo(string Reason, Guid? UserId);

/// <summary>Per-operation passport to write inside a closed period or past a physical stock lock.</summary>
public static class PeriodOverride
{
  /// <summary>The override in force for the current async flow, or null when there is none.</summary>
  public static PeriodOverrideInfo? Current => Slot.Value;

  /// <summary>Opens an override for the current async flow; disposing restores the previous one.</summary>
  public static IDisposable Begin(string reason, Guid? userId)
  {
    // Kept so disposal puts back an outer override, letting Begin calls nest when disposed in
    // reverse order.
    var previous = Slot.Value;
    // The reason is stored trimmed; a null reason throws here before the slot is changed.
    Slot.Value = new PeriodOverrideInfo(reason.Trim(), userId);
    return new Scope(previous);
  }

  // AsyncLocal on purpose: every nested await along the way still sees the same record.
  private static readonly System.Threading.AsyncLocal<PeriodOverrideInfo?> Slot = new();

  private sealed class Scope(PeriodOverrideInfo? previous) : System.IDisposable
  {
    /// <summary>
    /// Setting the slot inside an awaited child method does not flow back to the caller's flow.
    /// </summary>
    public void Dispose() => Slot.Value = previous;
  }
}
