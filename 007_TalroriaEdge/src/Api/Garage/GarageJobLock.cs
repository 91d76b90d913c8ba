using System.Globalization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The cross-session advisory lock that serializes an amend with the invoice it stamps: an amend
/// checks-then-declines on its source line's invoice, so without serialization two technicians
/// amending two tolerant lines of the same estimate race past each other and both stamp the invoice
/// even though the combined qty exceeds what was invoiced. Keyed by the amended JOB doc id via
/// <c>hashtextextended</c> (bigint, so no int4 collision roulette); a <b>session</b> lock
/// (<c>pg_advisory_lock</c> / released on close, not <c>_xact_lock</c>) so it outlives the amend's own
/// transaction and is held through the document-lock wait; the lock itself is fast and advisory: a
/// 10s <c>lock_timeout</c> bounds the wait, and on timeout the amend still proceeds unguarded: the
/// lock only closes the read-then-stamp window.
/// <para/>
/// The lock key is the AMENDED JOB doc id, so an amend and the invoice it stamps must look up the SAME
/// job doc (the lock key is where the race is closed). The ticket link makes that invariant the
/// normal case: a delivery note raised with a job card records the job doc in <c>doc.garage_job_id</c>,
/// so the amend lands on that job doc. On a legacy link (a pre-ticket invoice on its own billing doc,
/// <c>doc.garage_job_id</c> NULL) the delivery note is amended on its own doc, the estimate-era shape.
/// Either way, two sessions that read a different job doc for the same invoice would lock different keys
/// and race again: <see cref="JobOfAsync"/> keeps the link reads in one place.
/// </summary>
internal static class GarageJobLock
{
    /// <summary>
    /// The same key expression is repeated inline in every lock and unlock query below; a change to
    /// the prefix or seed must be made in all of them, or a lock and its unlock would hash to
    /// different keys.
    /// </summary>
    private const string Key = "hashtextextended('talroria-garage-job:' || @JobId::text, 0)";

    /// <summary>How long an amend waits for the session lock before proceeding unguarded.</summary>
    internal static TimeSpan AmendLockTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Serializes competing carries of the same estimate INSIDE one transaction; the same key space
    /// as the session lock, but <c>_xact_</c> so it releases at commit.
    /// </summary>
    internal static Task LockAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid jobId, CancellationToken ct) =>
        conn.ExecuteAsync(
            new CommandDefinition("SELECT pg_advisory_xact_lock(hashtextextended('talroria-garage-job:' || @JobId::text, 0))",
                new { JobId = jobId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// The job doc an amend's lock and its estimate/invoice-side re-reads key on: the amended doc
    /// itself when it is a JC (estimate-first flow or the job doc), or the job doc its AWV/SI/PFI is
    /// linked to via <c>doc.garage_job_id</c> (estimate-era invoices leave it NULL). Null if the doc
    /// is missing (the caller's amend raises its 404 shortly after). ONE place that reading the link
    /// lives, so the amend lock, the estimate-side re-read, and the invoice-side re-read cannot drift
    /// apart and race.
    /// </summary>
    internal static Task<Guid?> JobOfAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition("""
                SELECT CASE doc_type WHEN 'JC' THEN id WHEN 'AWV' THEN garage_job_id WHEN 'SI' THEN garage_job_id WHEN 'PFI' THEN garage_job_id END
                FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """,
                new { Id = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Locks an amend against its job doc (resolved by <see cref="JobOfAsync"/> under the caller's
    /// pre-transaction read connection). Nothing to amend (no job found) → unlocked, the amend proceeds
    /// and its own load inside raises the proper 404.
    /// </summary>
    internal static async Task<(IAsyncDisposable? Lock, bool TimedOut)> AmendLockAsync(
        NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
    {
        // The link is read with no transaction, on the same connection the session lock will sit
        // on, so the lock key is known before any lock is taken.
        var jobId = await JobOfAsync(conn, null, companyId, docId, ct);
        // A missing doc, or a doc type outside the CASE, yields null here; the amend then runs
        // without a lock rather than failing early.
        if (jobId is null) return (null, false);
        return await SessionLockAsync(conn, jobId.Value, ct);
    }

    /// <summary>
    /// Locks an invoice's stamp against its job (an SI/PFI's <c>garage_job_id</c>, the job doc its
    /// delivery note was raised from; an estimate-era invoice has none: null lock). The delivery-note
    /// path locks here so its stamp writes serialize with an amend's estimate carry on the SAME key
    /// space (<see cref="AmendLockAsync"/> reads the link the same way), so two amends of DIFFERENT
    /// estimates under the same job raised + stamped concurrently cannot double-invoice.
    /// </summary>
    internal static async Task<(IAsyncDisposable? Lock, bool TimedOut)> InvoiceLockAsync(
        NpgsqlConnection conn, Guid docId, CancellationToken ct)
    {
        // Unlike JobOfAsync, this read is not scoped by company and only SI/PFI rows match, so any
        // other doc type or a NULL garage_job_id gives no lock.
        var jobId = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(
                "SELECT garage_job_id FROM doc WHERE id = @Id AND doc_type IN ('SI', 'PFI') AND NOT is_deleted",
                new { Id = docId }, cancellationToken: ct));
        // An estimate-era invoice has no job link and is stamped unguarded, as documented above.
        if (jobId is null) return (null, false);
        return await SessionLockAsync(conn, jobId.Value, ct);
    }

    /// <summary>
    /// A session-level lock, taken inside a short transaction (the timeout is transaction-local via
    /// <c>set_config(..., true)</c>, so a pooled connection is not left degraded). The transaction ends
    /// at once; the session lock on the connection persists, and the returned handle releases it on
    /// dispose, before the caller returns the connection to the pool. The wait is bounded by
    /// <see cref="AmendLockTimeout"/>; Postgres reports SQLSTATE <c>55P03</c> on the lock_timeout,
    /// which comes back as TimedOut.
    /// </summary>
    private static async Task<(IAsyncDisposable? Lock, bool TimedOut)> SessionLockAsync(
        NpgsqlConnection conn, Guid jobId, CancellationToken ct)
    {
        // The transaction exists only so set_config(..., true) scopes lock_timeout to it;
        // pg_advisory_lock is session-level and survives the commit.
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // Milliseconds are formatted with the invariant culture because set_config takes text;
            // 10 s gives "10000".
            await conn.ExecuteAsync(
                new CommandDefinition("SELECT set_config('lock_timeout', @Ms, true)",
                    new { Ms = ((long)AmendLockTimeout.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) },
                    transaction: tx, cancellationToken: ct));
            // Blocks until the key is free or lock_timeout fires; a cancelled token surfaces as an
            // exception, not as TimedOut.
            await conn.ExecuteAsync(
                new CommandDefinition("SELECT pg_advisory_lock(hashtextextended('talroria-garage-job:' || @JobId::text, 0))",
                    new { JobId = jobId }, transaction: tx, cancellationToken: ct));
        }
        catch (PostgresException e) when (e.SqlState == "55P03") // lock_timeout
        {
            // On timeout no lock is held, so there is nothing to release and the handle is null.
            return (null, true); // Npgsql disposes the aborted transaction; the refusal proceeds unguarded
        }
        // The lock is already held at this point; if the commit throws, no handle is returned to
        // release it, and it stays until the session ends.
        await tx.CommitAsync(ct); // commit failure propagates
        // The handle keeps the connection and job id so the unlock hashes the identical key on the
        // same session that took it.
        return (new SessionLock(conn, jobId), false);
    }

    /// <summary>
    /// Advisory session locks belong to one backend, so disposal must run on the same connection,
    /// before it returns to the pool.
    /// </summary>
    private sealed class SessionLock(NpgsqlConnection conn, Guid jobId) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            try
            {
                // Runs outside any transaction and without a cancellation token, so a cancelled
                // request still attempts the release.
                await conn.ExecuteAsync(
                    new CommandDefinition("SELECT pg_advisory_unlock(hashtextextended('talroria-garage-job:' || @JobId::text, 0))",
                        new { JobId = jobId }));
            }
            catch (Exception)
            {
                // disposal must not escape (a using-statement unwind): the amend's rollback/commit already resolved, and the session lock is released when its connection is disposed
            }
        }
    }
}
