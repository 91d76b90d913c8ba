namespace Talroria.ClientCore;

/// <summary>The platform's public remote API, with every call a PC is allowed to make.</summary>
public interface IDesktopPlatformApi
{
    /// <summary>
    /// Exchanges a pairing code for a PC record; deviceKey should be the store's DeviceKey so
    /// re-pairing this PC presents the same identity.
    /// </summary>
    Task<PairedPc> RedeemAsync(string platformUrl, string code, string deviceKey, string deviceName, string appVersion, CancellationToken ct);

    /// <summary>
    /// Authenticates with the stored credential; next is passed to the platform unchanged.
    /// </summary>
    Task<RemoteSession> CreateSessionAsync(DesktopRemoteState state, string next, CancellationToken ct);
}

/// <summary>Encrypted persistence for the paired remote PC.</summary>
public interface IDesktopRemoteStore
{
    DesktopRemoteState? Load();

    void Save(DesktopRemoteState state);

    void Clear();

    string DeviceKey();
}
