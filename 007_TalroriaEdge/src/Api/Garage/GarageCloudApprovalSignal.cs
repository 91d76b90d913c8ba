/*
 * Uses a one-slot semaphore that starts empty: Kick fills the slot and WaitAsync empties it.
 */
namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Wakes the cloud approval loop early. Several kicks before a wait collapse into one.
/// </summary>
internal static class GarageCloudApprovalSignal
{
    private static readonly SemaphoreSlim Gate = new(0, 1);

    public static void Kick()
    {
        try
        {
            // Releasing a full slot throws SemaphoreFullException, which is swallowed, so repeated
            // kicks add nothing.
            Gate.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Returns true when a kick is pending or arrives within the timeout and false on timeout;
    /// cancellation throws.
    /// </summary>
    public static Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
        => Gate.WaitAsync(timeout, ct);
}
