using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The job card's edit lock: the settled state wins (Delivered, or Invoiced with a live tax invoice, locks always;
/// Work done locks when the setting is not false), unless the latest history row is a reopen stamp, which records
/// who unlocked it, when, and why. The setting is read from the job's own company.
/// </summary>
public static class GarageJobEditLock
{
    /// <summary>
    /// PostingException code when a posting targets a locked job card.
    /// </summary>
    public const string Code = "JOB_LOCKED";

    /// <summary>
    /// The key the workshop settings live under in <c>app_setting</c>.
    /// </summary>
    public const string SettingKey = "garage.workshop";
    /// <summary>
    /// The SQL in ReadAsync spells this JSON member and SettingKey as literals. Changing the
    /// constants alone does not change what is read.
    /// </summary>
    public const string SettingMember = "lockAfterWorkCompleted";

    /// <summary>The note a reopen writes begins with this, so the stamp can be recognized without another column.</summary>
    public const string ReopenNotePrefix = "Reopened for editing: ";

    /// <summary>
    /// Mirrors the service's state codes (<c>JobCardService</c>).
    /// </summary>
    public const string WorkDone = "WORK_DONE", Invoiced = "INVOICED", Delivered = "DELIVERED";

    /// <summary>
    /// Whether the stored setting keeps the lock on: anything but "false" does, including no setting at all.
    /// </summary>
    public static bool SettingOn(string? stored) =>
        !string.Equals(stored?.Trim(), "false", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the lock: the SQL finds the settled state and the latest history row; this does the rest.</summary>
    public static async Task<State> ReadAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        // SinceAt considers only real moves into the current state, where from and to differ.
        // Reopen stamps go from and to the same state, so they never shift the "since" date. The
        // lateral join takes the single newest history row, and id breaks ties on equal acted_at.
        // HasLiveInvoice counts only SI documents that are SUBMITTED or AMENDED.
        const string sql = """
            SELECT d.doc_no AS DocNo, d.workflow_state AS WorkflowState, ws.name AS WorkflowStateName,
                   (SELECT s.value->>'lockAfterWorkCompleted' FROM app_setting s
                    WHERE s.company_id = d.company_id AND s.key = 'garage.workshop' AND NOT s.is_deleted) AS Setting,
                   (SELECT max(h.acted_at) FROM doc_workflow_history h
                    WHERE h.doc_id = d.id AND NOT h.is_deleted AND h.to_state = d.workflow_state
                      AND h.from_state IS DISTINCT FROM h.to_state) AS SinceAt,
                   l.note AS LastNote, l.from_state AS LastFrom, l.to_state AS LastTo, l.transition_id AS LastTransition,
                   l.acted_at AS LastAt, u.full_name AS LastActor,
                   EXISTS (SELECT 1 FROM doc si WHERE si.company_id = d.company_id AND si.garage_job_id = d.id AND si.doc_type = 'SI'
                             AND si.status IN ('SUBMITTED', 'AMENDED') AND NOT si.is_deleted) AS HasLiveInvoice
            FROM doc d
            LEFT JOIN workflow_definition wd ON wd.company_id = d.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
            LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = d.workflow_state AND NOT ws.is_deleted
            LEFT JOIN LATERAL (SELECT h.note, h.from_state, h.to_state, h.transition_id, h.acted_at, h.actor_user_id
                               FROM doc_workflow_history h WHERE h.doc_id = d.id AND NOT h.is_deleted
                               ORDER BY h.acted_at DESC, h.id DESC LIMIT 1) l ON TRUE
            LEFT JOIN app_user u ON u.id = l.actor_user_id
            WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
            """;
        // A job that is missing, deleted, of another company or not a JC yields null here.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(sql, new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));
        // With no row or no workflow state there is nothing to lock, so the result is unlocked and
        // carries whatever state code there is.
        if (row?.WorkflowState is not { } settled)
        {
            return new State(false, null, row?.WorkflowState, false, null, null, null);
        }

        // Invoiced locks only while a live invoice exists. Work done locks unless the company
        // setting is explicitly "false".
        var locked = settled == Delivered
            || (settled == Invoiced && row.HasLiveInvoice)
            || (settled == WorkDone && SettingOn(row.Setting));
        // An unlocked job never reports a reopen, even if its latest history row is a stamp.
        if (!locked)
        {
            return new State(false, null, settled, false, null, null, null);
        }

        // Reopened: the latest row is a stamp (no transition, from and to the settled state, a note that begins with the prefix);
        // the stamp records who reopened and when.
        var reopened = row.LastTransition is null && row.LastFrom == settled
            && row.LastTo == settled && (row.LastNote ?? "").StartsWith(ReopenNotePrefix, StringComparison.Ordinal);
        // Only the newest history row is checked. Any later history entry ends the reopen, and the
        // settled state locks the job again.
        if (reopened)
        {
            // The note is the text after the prefix. The stored timestamp is labelled UTC without
            // conversion and written in round-trip ("o") form.
            return new State(
                false, null, settled, true, row.LastNote![ReopenNotePrefix.Length..], row.LastActor,
                row.LastAt is { } at ? DateTime.SpecifyKind(at, DateTimeKind.Utc).ToString("o") : null);
        }

        // The date uses the invariant culture in dd-MMM-yyyy form. When there is no qualifying
        // transition, the reason simply omits "since".
        var since = row.SinceAt is { } sa
            ? " since " + sa.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : "";
        // Falls back to the raw state code when the active JC workflow defines no name for it.
        var state = row.WorkflowStateName ?? settled;
        return new State(
            true,
            $"Job card {BaseNo(row.DocNo)} is locked: it is {state}{since}. A manager can reopen it with a reason to change its lines, "
            + "extra work or materials.",
            settled, false, null, null, null);
    }

    /// <summary>
    /// Throws <see cref="TalroriaPostingException"/> with the lock's reason when the job card is locked.
    /// </summary>
    public static async Task EnsureEditableAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        // Passing tx lets the read see rows written earlier in the same transaction.
        var state = await ReadAsync(conn, tx, companyId, jobId, ct);
        if (state.Locked)
        {
            // The exception carries the readable reason built by ReadAsync, under the JOB_LOCKED
            // code.
            throw new TalroriaPostingException(Code, state.Reason);
        }
    }

    /// <summary>
    /// Strips a trailing "/A" followed by digits, so an amendment numbered X/A2 is reported as job
    /// card X.
    /// </summary>
    private static string BaseNo(string docNo) =>
        System.Text.RegularExpressions.Regex.Replace(docNo, @"/A\d+$", "");

    /// <summary>The lock as an API needs it: whether it holds, why, and who reopened the job, when and with what note.</summary>
    public sealed record State(
        bool Locked,
        string? Reason,
        string? StateCode,
        bool Reopened,
        string? ReopenNote,
        string? ReopenedBy,
        string? ReopenedAt);

    /// <summary>
    /// Property names must match the SQL column aliases, since Dapper maps by name.
    /// </summary>
    private sealed class Row
    {
        public string DocNo { get; set; } = "";
        public string? WorkflowState { get; set; }
        public string? WorkflowStateName { get; set; }
        public string? Setting { get; set; }
        public DateTime? SinceAt { get; set; }
        public string? LastNote { get; set; }
        public string? LastFrom { get; set; }
        public string? LastTo { get; set; }
        public Guid? LastTransition { get; set; }
        public DateTime? LastAt { get; set; }
        public string? LastActor { get; set; }
        public bool HasLiveInvoice { get; set; }
    }
}
