using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Persistent guard against system-clock rollback for licence expiry. Without an
/// independent witness of "now", rolling the system clock back would make an expired
/// licence or evaluation look current again. This anchor is the highest clock time
/// ever observed; if `UtcNow` falls meaningfully below it, the caller treats the
/// licence as expired instead of trusting the wall clock.
/// </summary>
public sealed class ClockAnchor
{
    // Fixed DPAPI entropy; the LocalMachine scope below decides who can read the file.
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("ANCHOR-ENTROPY-PLACEHOLDER");

    // 24h of slack is well past normal DST / travel clock jitter, while still detecting
    // any deliberate rollback. The anchor never moves backward.
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(24);

    // Read/Advance each run under _gate, so a concurrent Advance can never lower the
    // stored high-water mark.
    private readonly object _gate = new();

    private readonly string _path;
    private readonly bool _isDefaultLocation;
    private readonly ILogger? _log;

    public ClockAnchor(string? path = null, ILogger? logger = null)
    {
        _log = logger;
        // Null, empty and whitespace paths all select the default location.
        _isDefaultLocation = string.IsNullOrWhiteSpace(path);
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroriaGarage", "anchor.bin")
            : path;
    }

    /// <summary>Path of the anchor file: the per-machine default, or the given path.</summary>
    public string FilePath => _path;

    /// <summary>True when no path was given and the default location is used.</summary>
    public bool IsDefaultLocation => _isDefaultLocation;

    /// <summary>Returns the highest "now" time previously recorded, or null if absent.</summary>
    public DateTimeOffset? Read()
    {
        lock (_gate)
        {
            try
            {
                // A missing file means no anchor yet, so rollback checks pass until the first
                // Advance.
                if (!File.Exists(FilePath)) return null;
                byte[] raw = File.ReadAllBytes(FilePath);
                byte[]? plain = Unprotect(raw);
                // Exactly eight bytes (one Int64 tick count) are required; anything else is
                // treated as no anchor.
                if (plain == null || plain.Length != 8) return null;
                long ticks = BitConverter.ToInt64(plain, 0);
                // Out-of-range ticks would make the DateTimeOffset constructor throw, so they read
                // as absent instead.
                if (ticks < DateTimeOffset.MinValue.UtcTicks || ticks > DateTimeOffset.MaxValue.UtcTicks)
                    return null;
                return new DateTimeOffset(ticks, TimeSpan.Zero);
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "Clock anchor unreadable at {Path}; treating as absent", FilePath);
                return null;
            }
        }
    }

    /// <summary>
    /// Records `nowUtc` as the new high-water mark if it is greater than the stored
    /// value. Never throws on write failure.
    /// </summary>
    public void Advance(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            try
            {
                var existing = ReadUnlocked();
                // Equal or earlier times are ignored, so the stored value only ever grows.
                if (existing.HasValue && nowUtc <= existing.Value) return;

                string? dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The ticks are written in the machine's byte order, matching BitConverter.ToInt64
                // in Read.
                byte[] plain = BitConverter.GetBytes(nowUtc.UtcTicks);
                File.WriteAllBytes(FilePath, Protect(plain));
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "Failed to advance clock anchor at {Path}", FilePath);
            }
        }
    }

    /// <summary>True if `nowUtc` is earlier than the highest previously-observed clock
    /// time by more than the rollback tolerance window. This is the rollback signal.</summary>
    public bool IsRolledBack(DateTimeOffset nowUtc)
    {
        var anchor = Read();
        // Example: anchor at 12:00 on day 10 flags rollback only for a clock earlier than 12:00 on
        // day 9.
        return anchor.HasValue && nowUtc < anchor.Value - RollbackTolerance;
    }

    /// <summary>
    /// Caller must already hold _gate; this exists because Advance cannot take the lock again
    /// through Read.
    /// </summary>
    private DateTimeOffset? ReadUnlocked()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            byte[] raw = File.ReadAllBytes(FilePath);
            byte[]? plain = Unprotect(raw);
            if (plain == null || plain.Length != 8) return null;
            long ticks = BitConverter.ToInt64(plain, 0);
            return new DateTimeOffset(ticks, TimeSpan.Zero);
        }
        catch { return null; }
    }

    // DPAPI (LocalMachine) on Windows; elsewhere the anchor is stored as is.
    private byte[] Protect(byte[] plain)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        _log?.LogWarning("DPAPI unavailable on this OS — clock anchor stored PLAINTEXT at {Path}", FilePath);
        return plain;
    }

    private byte[]? Unprotect(byte[] raw)
    {
        // Off Windows the file is plain bytes, so reading mirrors Protect and returns them
        // unchanged.
        if (!OperatingSystem.IsWindows()) return raw;
        try { return ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine); }
        catch (CryptographicException) { return null; }
    }
}
