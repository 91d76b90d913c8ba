namespace Talroria.ClientCore;

/// <summary>Can this address actually serve Talroria right now?  Injected so the
/// planner is testable without a network.</summary>
public interface ILanProbe
{
    /// <summary>True only when baseUrl answered a Talroria health check.</summary>
    Task<bool> IsReachableAsync(string baseUrl, CancellationToken ct);
}

/// <summary>Where the paired-PC credential is kept.</summary>
public interface IDesktopRemoteStore
{
    /// <summary>The saved pairing, or null when this PC has never been paired
    /// (or the credential was later revoked and cleared).</summary>
    DesktopRemoteState? Load();

    /// <summary>
    /// The next Load is expected to return this state.
    /// </summary>
    void Save(DesktopRemoteState state);

    /// <summary>
    /// After this Load returns null, so the planner treats the PC as never paired.
    /// </summary>
    void Clear();

    /// <summary>An identifier for this PC, sent to the platform when a pairing
    /// code is redeemed.</summary>
    string DeviceKey();
}
