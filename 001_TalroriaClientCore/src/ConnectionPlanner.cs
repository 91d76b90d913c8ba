/*
 * Chooses how the window starts. The shop server is probed first and, if it answers, used
 * directly. Otherwise, when remote use is allowed and a pairing is stored, the platform is asked
 * for a launch session. Anything else becomes an Offline plan that the pages render. The store is
 * shared state: pairing methods save into it, RemoteAsync clears it when the platform rejects the
 * credential, and a later Load returning null makes the offline page offer a pairing code.
 */
namespace Talroria.ClientCore;

/// <summary>
/// Decides where the window connects: while the shop server answers a health
/// check, the window talks to it directly; only when that fails does a paired
/// PC fall back to a launch session on the platform.
/// </summary>
public sealed class ConnectionPlanner
{
    private readonly ILanProbe _probe;
    private readonly IDesktopRemoteStore _store;
    private readonly IDesktopPlatformApi _platform;
    private readonly string _defaultPlatformUrl;

    public ConnectionPlanner(ILanProbe probe, IDesktopRemoteStore store, IDesktopPlatformApi platform, string defaultPlatformUrl)
    {
        _probe = probe;
        _store = store;
        _platform = platform;
        _defaultPlatformUrl = defaultPlatformUrl;
    }

    /// <summary>Decide how the window should start this time round.</summary>
    public async Task<ConnectionPlan> PlanAsync(string lanBaseUrl, string next, bool allowRemote, CancellationToken ct)
    {
        var lan = lanBaseUrl.TrimEnd('/');
        if (await _probe.IsReachableAsync(lan, ct))
        {
            return ConnectionPlan.Lan(lan + (next == "/" ? "" : next));
        }

        // When remote use is not allowed, a stored pairing is ignored and no pairing form is
        // offered.
        if (!allowRemote)
        {
            return Offline($"Talroria cannot reach the server at {lan}.", paired: false, canPair: false);
        }

        var state = _store.Load();
        // A never-paired PC, or one whose credential was cleared, gets the pairing form.
        if (state is null)
        {
            return Offline(
                $"Talroria cannot reach the server at {lan}. If you are away from the shop, you can connect from here with a pairing code from the shop.",
                paired: false, canPair: true);
        }

        return await RemoteAsync(state, next, ct);
    }

    /// <summary>Redeem a pairing code and connect in one go (first run and re-pair).</summary>
    public async Task<ConnectionPlan> PairAsync(string code, string deviceName, string appVersion, string next, CancellationToken ct)
    {
        // A re-pair goes to the platform of the existing pairing, and a first pairing goes to the
        // default URL.
        var platformUrl = _store.Load()?.PlatformUrl ?? _defaultPlatformUrl;
        PairedPc paired;
        try
        {
            paired = await _platform.RedeemAsync(platformUrl, code.Trim(), _store.DeviceKey(), deviceName, appVersion, ct);
        }
        catch (PlatformApiException ex)
        {
            // A failed redemption leaves the store untouched, and paired reflects whether an older
            // pairing still exists.
            return Offline(Describe(ex), _store.Load() is not null, canPair: true);
        }

        // A non-blank PlatformUrl returned by the platform replaces the one the code was redeemed
        // against.
        var state = new DesktopRemoteState(
            string.IsNullOrWhiteSpace(paired.PlatformUrl) ? platformUrl : paired.PlatformUrl,
            paired.PcId,
            paired.Credential,
            paired.ShopName,
            deviceName,
            DateTimeOffset.UtcNow);
        // The pairing is saved before a session is requested, so a session failure in RemoteAsync
        // does not lose it.
        _store.Save(state);
        return await RemoteAsync(state, next, ct);
    }

    /// <summary>Redeem a code without rebuilding the window around a remote URL.</summary>
    public async Task<PairingOutcome> PairOnlyAsync(string code, string deviceName, string appVersion, CancellationToken ct)
    {
        var platformUrl = _store.Load()?.PlatformUrl ?? _defaultPlatformUrl;
        PairedPc paired;
        try
        {
            paired = await _platform.RedeemAsync(platformUrl, code.Trim(), _store.DeviceKey(), deviceName, appVersion, ct);
        }
        catch (PlatformApiException ex)
        {
            return new PairingOutcome(false, Describe(ex));
        }

        var state = new DesktopRemoteState(
            string.IsNullOrWhiteSpace(paired.PlatformUrl) ? platformUrl : paired.PlatformUrl,
            paired.PcId,
            paired.Credential,
            paired.ShopName,
            deviceName,
            DateTimeOffset.UtcNow);
        _store.Save(state);

        // Pairing is complete at this point. A failed connection test does not
        // undo the saved pairing.
        try
        {
            // The session is used only as a connection test with next "/", and its URL is
            // discarded.
            await _platform.CreateSessionAsync(state, "/", ct);
        }
        catch (PlatformApiException ex)
        {
            return new PairingOutcome(
                true,
                "This PC is paired, but the connection from outside the shop could not be tested: " + ex.Message);
        }

        return new PairingOutcome(
            true,
            "This PC is paired. At the shop it keeps using the shop network; away from the shop it connects through Talroria by itself.");
    }

    public DesktopRemoteState? CurrentPairing() => _store.Load();

    public void Forget() => _store.Clear();

    public Task<bool> IsLanReachableAsync(string lanBaseUrl, CancellationToken ct) =>
        _probe.IsReachableAsync(lanBaseUrl.TrimEnd('/'), ct);

    /// <summary>
    /// Here paired and canPair are always opposites, decided by whether a pairing is stored.
    /// </summary>
    public ConnectionPlan OfflinePlan(string message)
    {
        var state = _store.Load();
        return Offline(message, paired: state is not null, canPair: state is null, shop: state?.ShopName, device: state?.DeviceName);
    }

    private async Task<ConnectionPlan> RemoteAsync(DesktopRemoteState state, string next, CancellationToken ct)
    {
        try
        {
            var session = await _platform.CreateSessionAsync(state, next, ct);
            return new ConnectionPlan(ConnectionMode.Remote, session.OpenUrl, Message: null, Paired: true, false, state.ShopName, state.DeviceName);
        }
        catch (PlatformApiException ex) when (ex.Code == PlatformApiException.CredentialInvalid)
        {
            // A revoked credential is cleared at once, so every later plan treats this PC as
            // unpaired.
            _store.Clear();
            return Offline(
                "This PC is no longer allowed to connect from outside the shop - the shop turned it off. Ask for a new pairing code if you still need it.",
                paired: false, canPair: true);
        }
        catch (PlatformApiException ex)
        {
            // Other platform errors keep the pairing. canPair is false, so the page offers retry
            // and forget but no code box.
            return Offline(Describe(ex), paired: true, canPair: false, state.ShopName, state.DeviceName);
        }
    }

    private static ConnectionPlan Offline(string message, bool paired, bool canPair, string? shop = null, string? device = null) =>
        new(ConnectionMode.Offline, "", message, paired, canPair, shop, device);

    /// <summary>
    /// Only an invalid pairing code gets a rewritten message, and every other code shows the
    /// exception's own message.
    /// </summary>
    private static string Describe(PlatformApiException ex) => ex.Code switch
    {
        "DESKTOP_PAIRING_INVALID" => "That code is not valid, has expired, or was already used. Ask the shop for a new one.",
        _ => ex.Message,
    };
}
