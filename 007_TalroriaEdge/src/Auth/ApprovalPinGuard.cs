using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Talroria.Contracts;

namespace Talroria.Edge.Auth;

/// <summary>
/// Guards the Approval PIN check: each wrong PIN is counted, and the user is locked out for five minutes after
/// five wrong ones. The count is kept in memory (lost on service restart) and keyed by user id, so signing in
/// again does not reset it.
/// </summary>
public sealed class ApprovalPinGuard
{
    /// <summary>Wrong-PIN attempts allowed before a lockout. The fifth consecutive wrong attempt triggers the lockout.</summary>
    public const int MaxFailures = 5;

    /// <summary>How long an exhausted attempt stays blocked.</summary>
    public static readonly TimeSpan LockFor = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<Guid, Entry> _entries = new();
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Creates the guard. <paramref name="clock"/> is injectable so tests can advance time past the lockout without sleeping;
    /// production uses UTC now.
    /// </summary>
    public ApprovalPinGuard(Func<DateTimeOffset>? clock = null)
    {
        _now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns null when the PIN matches (caller proceeds); otherwise a ready-to-return JSON error
    /// (APPROVAL_PIN_LOCKED, APPROVAL_PIN_NOT_SET, APPROVAL_PIN_REQUIRED or APPROVAL_PIN_INVALID).
    /// </summary>
    public async Task<IResult?> CheckAsync(NpgsqlConnection conn, Guid userId, string? pin, CancellationToken ct)
    {
        var now = _now();
        // The entry is created on first use and never removed, so there is one per user id that
        // ever checked a PIN.
        var entry = _entries.GetOrAdd(userId, _ => new Entry());
        lock (entry)
        {
            // While locked, the stored hash is not even read, so attempts during a lockout are
            // neither counted nor verified. Remaining time is rounded up with a minimum of 1, so
            // 10 seconds left reads "1 minute(s)".
            if (entry.LockedUntil is { } until && until > now)
            {
                return Json(
                    "APPROVAL_PIN_LOCKED",
                    StatusCodes.Status429TooManyRequests,
                    $"Too many wrong approval PINs. Approvals are locked for you; try again in {Math.Max(1, (int)Math.Ceiling((until - now).TotalMinutes))} minute(s).");
            }

            // An expired lockout starts a fresh count of five, rather than locking again on the
            // next single wrong PIN.
            if (entry.LockedUntil is not null)
            {
                entry.LockedUntil = null;
                entry.Failures = 0;
            }
        }

        // Deleted users return no row, so they get APPROVAL_PIN_NOT_SET like users without a PIN.
        var stored = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition("SELECT approval_pin_hash FROM app_user WHERE id = @Id AND NOT is_deleted", new { Id = userId }, cancellationToken: ct));
        if (string.IsNullOrEmpty(stored))
        {
            return Json("APPROVAL_PIN_NOT_SET", StatusCodes.Status403Forbidden, "You have no Approval PIN yet. Set one in Settings > Users (your own user), then try again.");
        }

        if (string.IsNullOrWhiteSpace(pin))
        {
            // No attempt was made: nothing to count, nothing to reset.
            return Json("APPROVAL_PIN_REQUIRED", StatusCodes.Status422UnprocessableEntity, "Type your Approval PIN to confirm.");
        }

        // Surrounding whitespace is trimmed before verifying, so " 1234 " matches a PIN set as
        // "1234".
        bool locked;
        lock (entry)
        {
            // The lockout is checked again, and verification and counting run under the same lock,
            // so concurrent wrong attempts cannot pass the lockout before earlier ones are counted.
            var current = _now();
            if (entry.LockedUntil is { } lockedUntil && lockedUntil > current)
            {
                return Json(
                    "APPROVAL_PIN_LOCKED",
                    StatusCodes.Status429TooManyRequests,
                    $"Too many wrong approval PINs. Approvals are locked for you; try again in {Math.Max(1, (int)Math.Ceiling((lockedUntil - current).TotalMinutes))} minute(s).");
            }

            if (PasswordHasher.Verify(pin.Trim(), stored))
            {
                entry.Failures = 0;
                entry.LockedUntil = null;
                return null;
            }

            entry.Failures++;
            locked = entry.Failures >= MaxFailures;
            if (locked)
            {
                // The clock is read again here because the database call and hash check took time
                // since the earlier read.
                entry.LockedUntil = _now() + LockFor;
            }
        }

        return locked
            ? Json("APPROVAL_PIN_LOCKED", StatusCodes.Status429TooManyRequests, $"Wrong approval PIN. Approvals are now locked for you for {(int)LockFor.TotalMinutes} minutes.")
            : Json("APPROVAL_PIN_INVALID", StatusCodes.Status403Forbidden, "That Approval PIN is not correct.");
    }

    private static IResult Json(string code, int status, string message)
        => Results.Json(new ApiError(code, message, null, null), statusCode: status);

    /// <summary>Mutable per-user state. Protected by locking the instance itself.</summary>
    private sealed class Entry
    {
        public int Failures;
        public DateTimeOffset? LockedUntil;
    }
}
