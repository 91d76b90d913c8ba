namespace Talroria.ClientCore;

/// <summary>Checks whether a local network endpoint at the given base URL is reachable.</summary>
public interface ILanProbe
{
    /// <summary>
    /// Reports reachability as a bool instead of throwing on network errors.
    /// </summary>
    Task<bool> IsReachableAsync(string baseUrl, CancellationToken ct);
}
