namespace Talroria.ClientCore;

/// <summary>How the window should start: straight to the shop server, through
/// the platform, or on the offline page.</summary>
public sealed record ConnectionPlan(
    ConnectionMode Mode,
    string Url,
    string? Message,
    bool Paired,
    bool CanPair,
    string? ShopName = null,
    string? DeviceName = null)
{
    /// <summary>
    /// Only the direct mode needs no message and no pairing details, so the other fields are left
    /// empty.
    /// </summary>
    public static ConnectionPlan Lan(string url) =>
        new(ConnectionMode.Lan, url, null, false, false, null, null);
}

/// <summary>The result of pairing without reconnecting: whether the pairing
/// was saved, and what to tell the user.</summary>
public sealed record PairingOutcome(bool Paired, string Message);
