using System.Data.Common;
using System.Globalization;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Reminders;

/// <summary>
/// One run of the reminder job: find what is due in every enabled reminder, notify
/// whoever should know, and remember what was already told so nothing is sent twice.
///
/// The ledger makes the run idempotent: a document is told about once per cycle, and
/// told again every RepeatDays if it still needs attention. When it stops needing
/// attention its ledger entry is dropped. A run that crashes mid-way simply retries
/// next time: nothing is recorded until the batch is committed.
///
/// Only one run happens at a time. Scheduled runs and the Run now button all go through
/// a Postgres advisory lock, so two processes on one database cannot both deliver.
/// </summary>
public static class ReminderEngine
{
    /// <summary>
    /// The scheduler and Run now both use this same key, so changing it on one side alone lets two
    /// runs overlap.
    /// </summary>
    const long AdvisoryLockKey = 6504703455449466189L;  // any fixed value both sides agree on

    /// <summary>
    /// What reminders have been turned on and how they behave, one row per kind.
    /// An unconfigured kind falls back to its definition: on, with its default lead and
    /// repeat days, to Admin. A deleted row restores exactly that.
    /// </summary>
    public static async Task<IReadOnlyList<ReminderRule>> LoadRulesAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        const string sql = """
            SELECT kind AS Kind, is_enabled AS Enabled, lead_days AS Days, repeat_days AS RepeatDays,
                   notify_roles AS Roles, notify_user_ids AS UserIds
            FROM reminder_rule WHERE company_id = @CompanyId AND NOT is_deleted
            """;
        IEnumerable<RuleRow> stored = await conn.QueryAsync<RuleRow>(
            new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
        // A duplicate kind among live stored rows makes ToDictionary throw, and the whole load
        // fails.
        Dictionary<string, RuleRow> byKind = stored.ToDictionary(r => r.Kind);

        // The defined kinds drive the result. Stored rows for a kind not in ReminderKinds.All are
        // ignored.
        return ReminderKinds.All.Select(def =>
            byKind.TryGetValue(def.Kind, out RuleRow r)
                ? new ReminderRule(def.Kind, r.Enabled, r.Days, r.RepeatDays, r.Roles ?? [], r.UserIds ?? [])
                : new ReminderRule(def.Kind, true, def.DefaultDays, def.DefaultRepeatDays, ["Admin"], []))
            .ToList();
    }

    /// <summary>Run every enabled reminder once. Called by the scheduler and by Run now.</summary>
    public static async Task<ReminderRunResult> RunAsync(
        NpgsqlDataSource db, Guid companyId, DateOnly today, ILogger? log, CancellationToken ct)
    {
        // One run per database at a time. The lock is session-scoped, so it is held on
        // a connection that is kept open for the whole run and released in the finally.
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // pg_try_advisory_lock does not wait. A second caller gets false straight away and returns
        // "skipped" instead of queuing behind the running job.
        bool gotLock = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT pg_try_advisory_lock(@Key)", new { Key = AdvisoryLockKey }, cancellationToken: ct));
        if (!gotLock)
            return new ReminderRunResult(false, "Another reminder run is in progress.", [], 0);

        try
        {
            // If the company has no base currency, detectors get this fallback.
            string ccy = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId },
                cancellationToken: ct)) ?? "AED";
            IReadOnlyList<ReminderRule> rules = await LoadRulesAsync(conn, companyId, ct);

            var results = new List<ReminderKindResult>();
            // Disabled kinds are skipped entirely, so their ledger is left as it was.
            foreach (ReminderRule rule in rules.Where(r => r.Enabled))
            {
                ReminderKinds.Def def = ReminderKinds.Find(rule.Kind);
                try
                {
                    List<ReminderFinding> findings = await ReminderDetectors.DetectAsync(
                        conn, companyId, rule.Kind, rule.Days, today, ccy, ct);
                    results.Add(await DeliverAsync(conn, companyId, def, rule, findings, today, ct));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One reminder failing must not stop the others delivering.
                    log?.LogWarning(ex, "Reminder {Kind} failed; the other reminders still run.", rule.Kind);
                    // A failed kind is reported with zero counts and the exception message.
                    results.Add(new ReminderKindResult(rule.Kind, 0, 0, 0, ex.Message));
                }
            }
            // Personal reminders are delivered even when some kinds failed.
            int personal = await DeliverPersonalAsync(conn, companyId, today, ct);
            return new ReminderRunResult(true, null, results, personal);
        }
        finally
        {
            try
            {
                // This uses CancellationToken.None so a cancelled run still releases the session
                // lock. Otherwise the lock would stay held as long as the connection lived.
                await conn.ExecuteAsync(new CommandDefinition(
                    "SELECT pg_advisory_unlock(@Key)", new { Key = AdvisoryLockKey },
                    cancellationToken: CancellationToken.None));
            }
            catch { /* the connection is closing anyway */ }
        }
    }

    static async Task<ReminderKindResult> DeliverAsync(NpgsqlConnection conn, Guid companyId,
        ReminderKinds.Def def, ReminderRule rule, List<ReminderFinding> findings,
        DateOnly today, CancellationToken ct)
    {
        List<Recipient> recipients = await ResolveRecipientsAsync(conn, companyId, rule, ct);
        // This ISO form is what the @Today::date casts expect, whatever the server culture.
        string todayIso = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // There is one transaction per kind, so a failing kind rolls back its own ledger and
        // notification changes only.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        const string ledgerSql = """
            SELECT entity_key AS Key, last_sent_on::text AS LastSent
            FROM reminder_sent WHERE company_id = @CompanyId AND kind = @Kind AND NOT is_deleted
            """;
        IEnumerable<LedgerRow> ledgerRows = await conn.QueryAsync<LedgerRow>(new CommandDefinition(
            ledgerSql, new { CompanyId = companyId, Kind = def.Kind }, transaction: tx, cancellationToken: ct));
        // The ::text cast of a date yields yyyy-MM-dd, which the invariant parse accepts.
        Dictionary<string, DateOnly> ledger = ledgerRows.ToDictionary(
            r => r.Key, r => DateOnly.Parse(r.LastSent, CultureInfo.InvariantCulture));

        // Keys are compared ordinally, so keys differing only in case are separate items.
        HashSet<string> current = findings.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);

        // Resolved: the document stopped needing attention (approved, paid, used
        // up, replaced). Forgetting it lets the same document be told about again if it
        // ever falls due once more, rather than only hearing about the trouble once.
        string[] resolved = ledger.Keys.Where(k => !current.Contains(k)).ToArray();
        if (resolved.Length > 0)
        {
            // The ledger rows are soft deleted, not removed. The insert below revives them if the
            // same key shows up again.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE reminder_sent SET is_deleted = true
                WHERE company_id = @CompanyId AND kind = @Kind AND entity_key = ANY(@Keys) AND NOT is_deleted
                """, new { CompanyId = companyId, Kind = def.Kind, Keys = resolved },
                transaction: tx, cancellationToken: ct));
        }

        // What is due: new, or overdue to be remembered again.
        var due = findings.Where(f =>
        {
            // Worked example: last sent on the 10th with RepeatDays 7. The item is due again on
            // the 17th (17 - 10 = 7), but not on the 16th.
            if (!ledger.TryGetValue(f.Key, out DateOnly sent)) return true;     // first time
            // At least RepeatDays since the last telling; zero means never again.
            return rule.RepeatDays > 0 && today.DayNumber - sent.DayNumber >= rule.RepeatDays;
        }).ToList();

        // Only keys that reached at least one recipient are recorded. A finding nobody may see
        // stays out of the ledger, so it still counts as new on the next run.
        var told = new HashSet<string>(StringComparer.Ordinal);
        int deliveries = 0;

        foreach (Recipient person in recipients)
        {
            // Branch scoping on delivery, not just on the management screens: a branch
            // manager is not told about another branch's stock.
            List<ReminderFinding> forThem = due.Where(f => person.CanSee(def.NeedsPermission, f.BranchId)).ToList();
            // A recipient with nothing visible gets no notification and adds nothing to the
            // ledger.
            if (forThem.Count == 0) continue;

            // Keys are collected before the sends. Every send and the ledger write commit together
            // or not at all.
            foreach (ReminderFinding f in forThem) told.Add(f.Key);

            // One notification per item keeps each message about one thing; past ten, a
            // single summary is the kinder experience.
            if (forThem.Count <= 10)
            {
                foreach (ReminderFinding f in forThem)
                {
                    await ReplaceAsync(conn, tx, companyId, person.UserId, def.Kind, f.Title, f.Body,
                        f.Route, f.DocId, ct);
                    deliveries++;
                }
            }
            else
            {
                // Worked example: 14 items give one notification naming the first 5 titles and
                // saying "14 items need attention".
                string names = string.Join("; ", forThem.Take(5).Select(f => f.Title));
                await ReplaceAsync(conn, tx, companyId, person.UserId, def.Kind,
                    $"{def.Label}: several to look at",
                    $"{forThem.Count} items need attention, for example: {names}. Open the list to see them all.",
                    def.Route, null, ct);
                deliveries++;
            }
        }

        if (told.Count > 0)
        {
            // This revives a soft-deleted ledger row as a fresh cycle. sent_count goes back to 1
            // and first_sent_on becomes today. A live row just gets its count bumped and
            // last_sent_on moved to today.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO reminder_sent (company_id, kind, entity_key, first_sent_on, last_sent_on)
                SELECT @CompanyId, @Kind, k, @Today::date, @Today::date FROM unnest(@Keys::text[]) AS k
                ON CONFLICT (company_id, kind, entity_key) DO UPDATE
                  SET last_sent_on = @Today::date,
                      sent_count = CASE WHEN reminder_sent.is_deleted THEN 1 ELSE reminder_sent.sent_count + 1 END,
                      first_sent_on = CASE WHEN reminder_sent.is_deleted THEN @Today::date ELSE reminder_sent.first_sent_on END,
                      is_deleted = false
                """, new { CompanyId = companyId, Kind = def.Kind, Today = todayIso, Keys = told.ToArray() },
                transaction: tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
        return new ReminderKindResult(def.Kind, findings.Count, told.Count, deliveries, null);
    }

    /// <summary>
    /// One notification per item, not one per recheck. A document is told about again
    /// every RepeatDays, and that should replace the last notification rather than sit
    /// beside it. The notification row is soft deleted rather than removed so
    /// notification history keeps everything.
    /// </summary>
    static async Task ReplaceAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string kind, string title, string body, string route, Guid? docId, CancellationToken ct)
    {
        // Matching is on title, so a per-item message replaces only the earlier one with the same
        // title. The summary title is fixed per kind, so a new summary replaces the last summary.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE notification SET is_deleted = true
            WHERE company_id = @CompanyId AND user_id = @UserId AND kind = @Kind AND title = @Title AND NOT is_deleted
            """, new { CompanyId = companyId, UserId = userId, Kind = kind, Title = title },
            transaction: tx, cancellationToken: ct));
        await Notifier.NotifyAsync(conn, tx, companyId, [userId], kind, title, body, route, docId, ct);
    }

    /// <summary>
    /// The user's own reminders whose date has arrived: one notification each, then
    /// marked so the next run does not say it again.
    /// </summary>
    static async Task<int> DeliverPersonalAsync(NpgsqlConnection conn, Guid companyId,
        DateOnly today, CancellationToken ct)
    {
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);
        const string sql = """
            SELECT r.id AS Id, r.user_id AS UserId, r.note AS Note, r.remind_on::text AS RemindOn
            FROM personal_reminder r JOIN app_user u ON u.id = r.user_id
            WHERE r.company_id = @CompanyId AND NOT r.is_deleted AND NOT r.is_done AND r.notified_at IS NULL
              AND r.remind_on <= @Today::date AND u.is_active AND NOT u.is_deleted
            ORDER BY r.remind_on, r.created_at
            FOR UPDATE OF r SKIP LOCKED
            """;
        IEnumerable<PersonalRow> rows = await conn.QueryAsync<PersonalRow>(new CommandDefinition(
            sql, new { CompanyId = companyId, Today = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            transaction: tx, cancellationToken: ct));
        List<PersonalRow> due = rows.AsList();

        foreach (PersonalRow r in due)
        {
            // Worked example: a 100-character note gets an 80-character title plus "...", and the
            // full note goes in the body. A short note is the whole title, and the body just names
            // the date.
            string title = r.Note.Length > 80 ? r.Note[..80] + "..." : r.Note;
            await Notifier.NotifyAsync(conn, tx, companyId, [r.UserId], "reminder.personal",
                "Reminder: " + title,
                r.Note.Length > 80 ? r.Note : "Your reminder for " + r.RemindOn + ".",
                "/notifications", null, ct);
            // notified_at is set in the same transaction as the notification. If the commit fails,
            // both are lost together and the reminder is delivered next run.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE personal_reminder SET notified_at = now() WHERE id = @Id",
                new { r.Id }, transaction: tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
        return due.Count;
    }

    // --------------------------------------------------------------- recipients

    /// <summary>
    /// Everyone the rule notifies. Roles and people are a union; an Admin sees every finding.
    /// </summary>
    internal sealed class Recipient
    {
        public Guid UserId { get; set; }
        public bool IsAdmin { get; set; }
        public string[] Perms { get; set; } = [];
        public Guid[] Branches { get; set; } = [];

        /// <summary>Whether this person should hear about a finding in this area.</summary>
        public bool CanSee(string permission, Guid? branchId)
        {
            // An Admin sees every finding regardless of permission or branch.
            if (IsAdmin) return true;
            if (!Perms.Contains(permission)) return false;
            // No branch rows means access to every branch. A finding with no branch reaches only
            // Admins and unrestricted users.
            if (Branches.Length == 0) return true;
            return branchId is { } b && Branches.Contains(b);
        }
    }

    static async Task<List<Recipient>> ResolveRecipientsAsync(NpgsqlConnection conn, Guid companyId,
        ReminderRule rule, CancellationToken ct)
    {
        // With no roles and no users, nobody is notified. Resolved entries are still dropped, but
        // no new ledger rows are written.
        if (rule.Roles.Length == 0 && rule.UserIds.Length == 0)
            return [];

        // IsAdmin and Perms are gathered over all of the user's live roles in the company, not
        // only the roles that picked them. Permissions from every role are unioned.
        const string sql = """
            WITH picked AS (
                SELECT DISTINCT u.id
                FROM app_user u
                JOIN user_role ur ON ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
                JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
                WHERE NOT u.is_deleted AND u.is_active AND (r.name = ANY(@Roles) OR u.id = ANY(@Users))
            )
            SELECT u.id AS UserId,
                   COALESCE(BOOL_OR(r.name = 'Admin'), false) AS IsAdmin,
                   COALESCE(array_agg(DISTINCT rp.perm_key) FILTER (WHERE rp.perm_key IS NOT NULL AND rp.allowed AND NOT rp.is_deleted),
                            ARRAY[]::text[]) AS Perms,
                   COALESCE((SELECT array_agg(ub.branch_id) FROM user_branch ub
                             WHERE ub.user_id = u.id AND ub.company_id = @CompanyId AND NOT ub.is_deleted), ARRAY[]::uuid[]) AS Branches
            FROM picked p
            JOIN app_user u ON u.id = p.id
            JOIN user_role ur ON ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
            JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
            LEFT JOIN role_permission rp ON rp.role_id = r.id
            GROUP BY u.id
            """;
        IEnumerable<Recipient> rows = await conn.QueryAsync<Recipient>(new CommandDefinition(sql,
            new { CompanyId = companyId, Roles = rule.Roles, Users = rule.UserIds }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>The rule as stored.</summary>
    private sealed class RuleRow
    {
        public string Kind { get; set; } = "";
        public bool Enabled { get; set; }
        public int Days { get; set; }
        public int RepeatDays { get; set; }
        public string[]? Roles { get; set; }
        public Guid[]? UserIds { get; set; }
    }

    /// <summary>One row of the sent ledger: which item under a reminder, and when it was last told about.</summary>
    private sealed class LedgerRow
    {
        public string Key { get; set; } = "";
        public string LastSent { get; set; } = "";
    }

    private sealed class PersonalRow
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Note { get; set; } = "";
        public string RemindOn { get; set; } = "";
    }
}

/// <summary>What one full run did, for the audit log and the Run now response.</summary>
public sealed record ReminderRunResult(
    bool Ran,
    string? Skipped,
    IReadOnlyList<ReminderKindResult> Kinds,
    int PersonalDelivered);
