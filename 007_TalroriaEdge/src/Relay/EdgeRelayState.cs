/*
 * Holds the relay's current status as a record that is replaced through with-expressions under one
 * lock, so readers of Snapshot get one whole state. Configure copies option values in without
 * touching State. The connection methods move State between "disabled", "waiting", "connecting",
 * "connected", "disconnected" and "error" and keep the timestamps and last error in step. The
 * counters track messages received and forwarded.
 */
namespace Talroria.Edge.Relay;

/// <summary>
/// Thread-safe relay state.
/// </summary>
public sealed class EdgeRelayState
{
    private readonly object _gate = new();
    private EdgeRelayStatusDto _status = EdgeRelayStatusDto.Disabled("Relay is disabled.");

    public EdgeRelayStatusDto Snapshot
    {
        // Taking the lock makes sure a reader sees the latest status reference written by another
        // thread.
        get { lock (_gate) return _status; }
    }

    /// <summary>
    /// Copies the configured options into the status without changing the connection state.
    /// </summary>
    public void Configure(EdgeRelayOptions options)
    {
        lock (_gate) _status = _status with
        {
            Enabled = options.Enabled,
            PlatformApiBaseUrl = options.PlatformApiBaseUrl.ToString(),
            LocalBaseUrl = options.LocalBaseUrl.ToString(),
            Audience = options.Audience,
            DeviceFingerprint = options.DeviceFingerprint,
            AllowedPathPrefixes = options.AllowedPathPrefixes,
        };
    }

    /// <summary>
    /// Unlike Waiting, this also clears Enabled, so the status reports the relay as switched off.
    /// </summary>
    public void Disabled(string reason) => Mutate(s => s with
    {
        Enabled = false,
        State = "disabled",
        LastError = reason,
        ConnectedAt = null,
    });

    public void Waiting(string reason) => Mutate(s => s with
    {
        State = "waiting",
        LastError = reason,
        ConnectedAt = null,
    });

    public void Connecting() => Mutate(s => s with
    {
        State = "connecting",
        LastError = null,
        ConnectedAt = null,
    });

    /// <summary>
    /// Clears DisconnectedAt and LastError, so a fresh connection shows no leftover failure.
    /// </summary>
    public void Connected(string relayUrl, DateTimeOffset tokenExpiresAt) => Mutate(s => s with
    {
        State = "connected",
        RelayUrl = relayUrl,
        TokenExpiresAt = tokenExpiresAt,
        ConnectedAt = DateTimeOffset.UtcNow,
        DisconnectedAt = null,
        LastError = null,
    });

    /// <summary>
    /// A null reason keeps the previous LastError, so an earlier error message survives a plain
    /// disconnect.
    /// </summary>
    public void Disconnected(string? reason = null) => Mutate(s => s with
    {
        State = "disconnected",
        ConnectedAt = null,
        DisconnectedAt = DateTimeOffset.UtcNow,
        LastError = reason ?? s.LastError,
    });

    public void Error(string error) => Mutate(s => s with
    {
        State = "error",
        LastError = error,
        DisconnectedAt = DateTimeOffset.UtcNow,
        ConnectedAt = null,
    });

    /// <summary>
    /// Increments happen inside the lock, so concurrent calls never lose a count.
    /// </summary>
    public void Received() => Mutate(s => s with { MessagesReceived = s.MessagesReceived + 1 });
    public void Forwarded(long latencyMs) => Mutate(s => s with
    {
        MessagesForwarded = s.MessagesForwarded + 1,
        LastLatencyMs = latencyMs,
    });

    /// <summary>
    /// Every state change goes through this method, and update runs while the lock is held, so it
    /// should stay quick.
    /// </summary>
    private void Mutate(Func<EdgeRelayStatusDto, EdgeRelayStatusDto> update)
    {
        lock (_gate)
        {
            _status = update(_status);
        }
    }
}
