using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// The automatic closes after a submit, the reopen after a cancel, and the one marker write. The
/// explicit close and reopen endpoints live in <see cref="DocWorkflowPolicy.CloseAsync"/>.
/// </summary>
public static partial class DocWorkflowPolicy
{
    /// <summary>The SQL test for a document that is not closed, under the given table alias.</summary>
    public static string NotClosedSql(string alias) =>
        "NOT COALESCE((" + alias + ".extra->'wf'->>'closed')::boolean, false)";

    /// <summary>
    /// After a document is submitted: closes the remainder of each of its sources that is set to
    /// close it, then runs the days sweep.
    /// </summary>
    public static async Task AfterSubmitAsync(NpgsqlDataSource db, Guid companyId, Guid docId, Guid userId, CancellationToken ct)
    {
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            var policy = await LoadStoredAsync(conn, null, companyId, ct);
            if (policy is null || !policy.Enabled)
            {
                return;
            }
            var src = (await conn.QueryAsync<(Guid Id, string DocType, string? PartyCode, string? PartyType, string? BranchCode)>(
                new CommandDefinition(
                    "SELECT DISTINCT sd.id, sd.doc_type, p.code, p.type, b.code\r\n" +
                    "FROM doc_source_link k\r\n" +
                    "JOIN doc sd ON sd.id = k.source_doc_id AND NOT sd.is_deleted\r\n" +
                    "LEFT JOIN party p ON p.id = sd.party_id\r\n" +
                    "LEFT JOIN branch b ON b.id = sd.branch_id\r\n" +
                    "WHERE k.doc_id = @DocId AND NOT k.is_deleted",
                    new { DocId = docId }, cancellationToken: ct))).ToList();
            foreach (var s in src.Where(s => ClosableTypes.Contains(s.DocType)))
            {
                var dt = new DocFlowResolver(policy, s.PartyCode, s.PartyType, s.BranchCode).DocType(s.DocType);
                if (dt.Backorder == "CLOSE_REMAINDER")
                {
                    await MarkClosedAsync(conn, null, s.Id, userId, "BACKORDER", "auto: backorder not kept", ct, onlyIfOpenBalance: true);
                }
            }
            await SweepAutoCloseAsync(conn, null, companyId, userId, policy, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // losing one run must never un-save a document that already committed
        }
    }

    /// <summary>The distinct source document ids this document was consumed from, for the void path.</summary>
    public static async Task<List<Guid>> SourceDocsOfAsync(NpgsqlDataSource db, Guid docId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        return (await conn.QueryAsync<Guid>(new CommandDefinition(
                "SELECT DISTINCT source_doc_id FROM doc_source_link WHERE doc_id = @DocId AND NOT is_deleted",
                new { DocId = docId }, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// After a target is cancelled, reopens its sources that were closed as a backorder, where
    /// quantity is still open and no other live document was made from them. A close the user
    /// asked for by hand is never taken back.
    /// </summary>
    public static async Task ReopenBackorderAfterCancelAsync(
        NpgsqlDataSource db, IReadOnlyList<Guid> sourceDocIds, Guid userId, CancellationToken ct)
    {
        if (sourceDocIds.Count == 0)
        {
            return;
        }
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc\r\n" +
                "SET extra = CASE WHEN (extra->'wf') - ARRAY['closed','closedAt','closedBy','reason','mode'] = '{}'::jsonb THEN extra - 'wf'\r\n" +
                "                 ELSE jsonb_set(extra, '{wf}', (extra->'wf') - ARRAY['closed','closedAt','closedBy','reason','mode']) END,\r\n" +
                "    updated_by = @UserId\r\n" +
                "WHERE id = ANY(@Ids) AND NOT is_deleted AND status IN ('SUBMITTED','AMENDED')\r\n" +
                "  AND COALESCE((extra->'wf'->>'closed')::boolean, false) AND extra->'wf'->>'mode' = 'BACKORDER'\r\n" +
                "  AND EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = doc.id AND NOT l.is_deleted AND l.qty - l.consumed_qty > 0.0001)\r\n" +
                "  AND NOT EXISTS (SELECT 1 FROM doc_source_link k JOIN doc t ON t.id = k.doc_id AND NOT t.is_deleted AND t.status <> 'CANCELLED'\r\n" +
                "                  WHERE k.source_doc_id = doc.id AND NOT k.is_deleted)",
                new { Ids = sourceDocIds.ToArray(), UserId = userId }, cancellationToken: ct));
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Closes the open documents whose type is set to close after a number of days without
    /// movement. At most 500 documents are looked at in one run.
    /// </summary>
    public static async Task<int> SweepAutoCloseAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid userId, DocFlowPolicyDto? policy, CancellationToken ct)
    {
        policy ??= await LoadStoredAsync(conn, tx, companyId, ct);
        if (policy is null || !policy.Enabled)
        {
            return 0;
        }
        var types = policy.DocTypes.Where(kv => kv.Value.CloseAuto == "AFTER_DAYS").Select(kv => kv.Key).ToList();
        if (policy.Overrides.Any(o => o.DocTypes?.Values.Any(v => v.CloseAuto == "AFTER_DAYS") == true))
        {
            // an override could be the only place a days rule lives, so every closable type is
            // looked at and each is read under its own effective rule below
            types = [.. ClosableTypes];
        }
        if (types.Count == 0)
        {
            return 0;
        }
        if (types.Contains("*"))
        {
            types = [.. ClosableTypes];
        }
        var rows = (await conn.QueryAsync<(Guid Id, string DocType, string? PartyCode, string? PartyType, string? BranchCode, int Age)>(new CommandDefinition(
            @"SELECT d.id, d.doc_type, p.code, p.type, b.code,
       (CURRENT_DATE - GREATEST(d.doc_date, COALESCE((SELECT max(c.updated_at)::date FROM doc_line_consumption c
                                     WHERE c.source_doc_id = d.id AND NOT c.is_deleted), d.doc_date)))::int AS age
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN branch b ON b.id = d.branch_id
WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED')
  AND d.doc_type = ANY(@Types)
  AND NOT COALESCE((d.extra->'wf'->>'closed')::boolean, false)
  AND EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted AND l.qty - l.consumed_qty > 0.0001)
LIMIT 500",
            new { CompanyId = companyId, Types = types.ToArray() }, tx, cancellationToken: ct))).AsList();
        int closed = 0;
        foreach (var row in rows)
        {
            var d = new DocFlowResolver(policy, row.PartyCode, row.PartyType, row.BranchCode).DocType(row.DocType);
            if (d.CloseAuto == "AFTER_DAYS" && d.CloseAfterDays > 0 && row.Age >= d.CloseAfterDays)
            {
                if (await MarkClosedAsync(conn, tx, row.Id, userId, "AUTO_DAYS", $"auto: no movement for {d.CloseAfterDays} days", ct, onlyIfOpenBalance: true))
                {
                    closed++;
                }
            }
        }
        return closed;
    }

    /// <summary>The one marker write. Judges nothing; the callers do.</summary>
    static async Task<bool> MarkClosedAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid docId, Guid userId, string mode, string reason,
        CancellationToken ct, bool onlyIfOpenBalance)
    {
        string json = JsonSerializer.Serialize(new
        {
            closed = true,
            closedAt = DateTime.UtcNow.ToString("o"),
            closedBy = userId,
            reason,
            mode,
        }, JsonOpts);
        return await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{wf}', COALESCE(extra->'wf', '{}'::jsonb) || @Wf::jsonb, true), updated_by = @UserId\r\n" +
            "WHERE id = @Id AND NOT is_deleted AND status IN ('SUBMITTED','AMENDED')\r\n" +
            "  AND NOT COALESCE((extra->'wf'->>'closed')::boolean, false)\r\n" +
            "  AND (NOT @OnlyOpen OR EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = doc.id AND NOT l.is_deleted AND l.qty - l.consumed_qty > 0.0001))",
            new { Wf = json, Id = docId, UserId = userId, OnlyOpen = onlyIfOpenBalance }, tx, cancellationToken: ct)) > 0;
    }
}
