using System.Collections.Concurrent;
using Talroria.Contracts;

namespace Talroria.Edge.Auth;

/// <summary>
/// Failed-login throttle: <see cref="AuthPolicySettingsDto.LockoutThreshold"/> wrong passwords
/// inside <see cref="AuthPolicySettingsDto.LockoutWindowMinutes"/> lock the
/// (username, client-IP) pair for <see cref="AuthPolicySettingsDto.LockoutMinutes"/>. Keyed per
/// IP so a locked desk cannot deny the admin from elsewhere. In-memory by design — resetting on
/// process restart is acceptable for a single-instance edge server.
/// <para>
/// The three numbers are <c>security.auth-policy</c>, read through an <see cref="IAuthPolicyStore"/>
/// on every call — so an admin who tightens the threshold changes the very next attempt, not the
/// next process start. The store's cached snapshot never touches the database here.
/// </para>
/// </summary>
public sealed class LoginThrottle
{
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<AuthPolicySettingsDto> _policy;
    /// <summary>
    /// Entries are keyed by Key(): the trimmed, lower-cased username, a bar, then the IP, or "?"
    /// when there is none.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    /// <param name="clock">Optional clock seam for tests.</param>
    /// <param name="policy">Optional policy seam for tests; when null the shipped defaults
    /// are used.</param>
    public LoginThrottle(Func<DateTimeOffset>? clock = null, Func<AuthPolicySettingsDto>? policy = null)
    {
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        _policy = policy ?? (() => AuthPolicySettingsDto.Defaults);
    }

    /// <summary>The DI seam: live policy from <paramref name="policies"/>, live clock.</summary>
    public LoginThrottle(IAuthPolicyStore policies)
        : this(policy: () => policies.Snapshot)
    {
    }

    /// <summary>Remaining lock time for this username+IP, or null if not locked.</summary>
    public TimeSpan? RetryAfter(string username, string? ip)
    {
        // With no entry there is nothing to lock on, and the pair is not locked.
        if (!_entries.TryGetValue(Key(username, ip), out var e)) return null;
        var now = _now();
        // Failures, WindowStart and LockedUntil change together, so every read and write of them
        // locks the entry itself.
        lock (e)
        {
            // Example: locked until 10:15 and asked at 10:12, this returns three minutes. At
            // exactly 10:15 it returns null.
            if (e.LockedUntil is { } until && until > now) return until - now;
            return null;
        }
    }

    /// <summary>Records a failed attempt; starts a lock when the threshold is reached.</summary>
    public void RecordFailure(string username, string? ip)
    {
        var now = _now();
        // The policy is read once, so the window, lockout length and threshold in this call all
        // come from one snapshot.
        var policy = _policy();
        var window = TimeSpan.FromMinutes(policy.LockoutWindowMinutes);
        var lockout = TimeSpan.FromMinutes(policy.LockoutMinutes);
        // A new entry's window opens at the first failure.
        var key = Key(username, ip);
        while (true)
        {
            var e = _entries.GetOrAdd(key, _ => new Entry { WindowStart = now });
            lock (e)
            {
                // A sweep may have removed this entry before the lock was taken; use the live one.
                if (!_entries.TryGetValue(key, out var live) || !ReferenceEquals(live, e)) continue;
                // An attempt landing after an ended lock starts a fresh window.
                if (e.LockedUntil is { } until ? until <= now : now - e.WindowStart > window)
                { e.Failures = 0; e.LockedUntil = null; e.WindowStart = now; }
                e.Failures++;
                // With a threshold of 5, the fifth failure locks. A further failure during the lock
                // skips the reset, keeps Failures at or above the threshold, and pushes LockedUntil to
                // now plus the full lockout.
                if (e.Failures >= policy.LockoutThreshold)
                    e.LockedUntil = now + lockout;
            }
            break;
        }
        PruneIfLarge(now);
    }

    /// <summary>
    /// Password-guessing attempts still allowed before this username+IP is locked
    /// (<see cref="AuthPolicySettingsDto.LockoutThreshold"/> minus current failures),
    /// floored at 0; null when no failures are recorded or the window has ended.
    /// A locked pair reports 0.
    /// </summary>
    public int? AttemptsLeft(string username, string? ip)
    {
        if (!_entries.TryGetValue(Key(username, ip), out var e)) return null;
        var now = _now();
        var policy = _policy();
        lock (e)
        {
            if (e.LockedUntil is { } until && until > now) return 0;
            // An expired window reports null, but the entry is kept. The next failure resets it
            // through RecordFailure.
            if (now - e.WindowStart > TimeSpan.FromMinutes(policy.LockoutWindowMinutes)) return null;
            return Math.Max(0, policy.LockoutThreshold - e.Failures);
        }
    }

    /// <summary>
    /// Caps an existing lock so it ends no later than <paramref name="max"/> from now. Never
    /// LENGTHENS a lock: when the remaining lock is already shorter than <paramref name="max"/>
    /// it is left untouched. A username+IP pair with no entry (no failures ever recorded) is a no-op.
    /// </summary>
    public void CapLock(string username, string? ip, TimeSpan max)
    {
        if (!_entries.TryGetValue(Key(username, ip), out var e)) return;
        // The cap is measured from the time of the call, before the lock is taken.
        var cap = _now() + max;
        lock (e)
        {
            if (e.LockedUntil is { } until && until > cap)
                e.LockedUntil = cap;
        }
    }

    /// <summary>Clears the counter after a successful login (threshold is consecutive failures).</summary>
    public void RecordSuccess(string username, string? ip)
        => _entries.TryRemove(Key(username, ip), out _);

    // Every (username, client-IP) counter for `username`, on any device, so a preloaded
    // lockout is not inherited by the next attempt.
    public void ClearUser(string username)
    {
        // The trailing bar stops the prefix "al" from matching keys for "alice". Username
        // normalization matches Key().
        var prefix = username.Trim().ToLowerInvariant() + "|";
        foreach (var k in _entries.Keys)
            if (k.StartsWith(prefix, StringComparison.Ordinal))
                _entries.TryRemove(k, out _);
    }

    /// <summary>
    /// The (username, address) pairs locked out right now, with the lock's end; an entry without an
    /// address (the "?" bucket) reports a null address. Read for the admin lockout screen.
    /// </summary>
    public IEnumerable<(string Username, string? Address, DateTimeOffset LockedUntil)> ActiveLocks()
    {
        var now = _now();
        foreach (var (key, entry) in _entries)
        {
            DateTimeOffset? until;
            lock (entry) until = entry.LockedUntil;
            if (until is not { } u || u <= now) continue;
            var bar = key.IndexOf('|');
            var address = key[(bar + 1)..];
            yield return (key[..bar], address == "?" ? null : address, u);
        }
    }

    /// <summary>
    /// A null IP and an empty IP share the "?" bucket.
    /// </summary>
    private static string Key(string username, string? ip)
        => username.Trim().ToLowerInvariant() + "|" + (string.IsNullOrEmpty(ip) ? "?" : ip);

    /// <summary>
    /// Entries pile up one per distinct (username, IP), so an unauthenticated attacker cycling
    /// source IPs would grow this without bound. To keep the hot path cheap for legitimate
    /// traffic, a sweep runs only after the map crosses a generous bound.
    /// </summary>
    private const int PruneThreshold = 1024;

    private void PruneIfLarge(DateTimeOffset now)
    {
        // Below 1024 entries no sweep runs, so the usual failure costs one dictionary lookup.
        if (_entries.Count < PruneThreshold) return;
        // Once the window has ended an entry contributes nothing: AttemptsLeft already treats it
        // as null and the next failure restarts it. So it is dead weight, not protection.
        var window = TimeSpan.FromMinutes(_policy().LockoutWindowMinutes);
        foreach (var (key, entry) in _entries)
        {
            // An entry that is still locked is always kept. Removal needs both an ended lock, or
            // no lock, and an ended window.
            lock (entry)
            {
                var dead = entry.LockedUntil is not { } until || until <= now;
                if (dead && now - entry.WindowStart > window)
                    _entries.TryRemove(new KeyValuePair<string, Entry>(key, entry));
            }
        }
    }

    private sealed class Entry
    {
        /// <summary>
        /// These are plain fields; callers must hold the entry's lock while using them.
        /// </summary>
        public int Failures;
        public DateTimeOffset WindowStart;
        public DateTimeOffset? LockedUntil;
    }
}
