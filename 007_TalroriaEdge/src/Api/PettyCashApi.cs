/*
 * Runs the petty cash desk's endpoints and the hooks the general document flow calls for petty
 * cash documents. Each float's cash is never stored: it is always read as debit minus credit over
 * the float account's live gl_entry rows, so the ledger is the one source of cash on hand. Counts
 * and staff advances first submit a journal through DocsApi.SubmitJournalForInternalAsync, then
 * write a petty_cash_count or petty_cash_advance row that points at the resulting doc. The
 * internal checks take the caller's connection and optional transaction, so voucher, top-up and
 * journal checks run inside the caller's submit. CheckCancelAsync and AfterCancelAsync use the
 * doc's source tag (PCA, PCA_SETTLE, PCC) to keep those side rows in step when a document is
 * cancelled.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The petty cash book: the floats (petty cash accounts with a custodian, branch and
/// imprest), the top-up into a float, the physical count, and staff cash advances. Every
/// float movement goes through the ledger: money out of a float is a petty cash voucher
/// (PCV), a count difference is a journal against Cash Short &amp; Over, and a staff advance
/// is a debit on Employee Advances (1460), settled later by a journal that credits it.
/// </summary>
internal static class PettyCashApi
{
    /// <summary>
    /// Permission name checked in VoucherCoverWarningsAsync. A holder of it gets a WARN instead of
    /// a BLOCK when a voucher pays out more than the float holds.
    /// </summary>
    public const string OverrideFloatPermission = "pettycash.override-float";

    /// <summary>
    /// The holding account for staff cash advances, created on first use.
    /// </summary>
    private const string EmployeeAdvanceAccount = "1460";

    /// <summary>
    /// The company's base currency decimals, 2 when none is set.
    /// </summary>
    private static async Task<int> BaseDecimalsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // The LEFT JOIN still returns a row with null decimals when the base currency has no
        // currency row. A missing company returns no row at all. Both cases fall back to 2 below.
        var decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            """
            SELECT cur.decimals FROM company c LEFT JOIN currency cur ON cur.code = c.base_currency
            WHERE c.id = @CompanyId
            """, new { CompanyId = companyId }, cancellationToken: ct));
        // The value goes through MoneyMath.NormalizeDecimals before callers see it, so they never
        // get the raw column.
        return MoneyMath.NormalizeDecimals(decimals ?? 2);
    }

    /// <summary>
    /// Returns the account code, creating the account as a system account under the given
    /// parent when the company's chart lacks it.
    /// </summary>
    private static async Task<string> EnsureAccountAsync(
        NpgsqlConnection conn, Guid companyId, string code, string name, string nameAr,
        string root, string accountType, string parentCode, CancellationToken ct)
    {
        // The lookup is by exact code. A soft-deleted account with the same code is ignored, so it
        // does not stop a fresh insert.
        var exists = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT code FROM account WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        // Returning the stored code keeps callers' journal lines on the account exactly as the
        // chart spells it.
        if (exists is not null) return exists;
        // No transaction is passed, so this insert is not tied to the journal submit that follows
        // it. The parent is found by code in a subselect. When the chart has no live account with
        // that code, parent_id is stored as null.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO account (company_id, code, name, name_ar, parent_id, root, is_group, account_type, is_system, is_active)
            VALUES (@CompanyId, @Code, @Name, @NameAr,
                    (SELECT id FROM account WHERE company_id = @CompanyId AND code = @Parent AND NOT is_deleted),
                    @Root, false, @Type, true, true)
            """, new
        {
            CompanyId = companyId,
            Code = code,
            Name = name,
            NameAr = nameAr,
            Root = root,
            Type = accountType,
            Parent = parentCode
        }, cancellationToken: ct));
        return code;
    }

    /// <summary>
    /// A holder whose branch is not among the user's allowed branches cannot operate that
    /// float.
    /// </summary>
    private static IResult? BranchGuard(TalroriaUser? user, Guid? floatBranch)
    {
        // A null user passes, as does a user with access to all branches and a float with no
        // branch. The guard only refuses a restricted user whose allowed branches leave out the
        // float's branch.
        if (user is not null && !user.EffectiveAllBranches
            && floatBranch.HasValue && !user.CanUseBranch(floatBranch.Value))
        {
            return ApiErrors.Forbidden("This petty cash float belongs to a branch you are not assigned to.");
        }
        return null;
    }

    /// <summary>
    /// One row per float found on a queried account: float id and code, the account code as stored,
    /// the float's branch (null when it has none) and its active flag.
    /// </summary>
    internal sealed record FloatAccount(
        Guid FloatId, string FloatCode, string AccountCode, Guid? BranchId, bool IsActive);

    /// <summary>
    /// The petty cash floats that sit on any of the given accounts: an account is a float
    /// exactly when a petty_cash_float row points at it.
    /// </summary>
    internal static async Task<List<FloatAccount>> FloatsForAccountsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        IEnumerable<string> accountCodes, CancellationToken ct)
    {
        // Codes are trimmed and upper-cased, blanks are dropped and duplicates removed, and the
        // SQL compares UPPER(a.code), so the match is case-insensitive. Example: ' 1012 ', '1012'
        // and null collapse to the single code '1012'.
        var codes = accountCodes.Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim().ToUpperInvariant()).Distinct().ToArray();
        // When nothing is left after cleaning, the query is skipped and the empty list reads to
        // callers as "no float involved".
        if (codes.Length == 0) return [];
        // Inactive floats are returned too, which lets callers tell "not a float account" apart
        // from "inactive float". Ordering by float code fixes which branch PickBranch sees first.
        var rows = await conn.QueryAsync<FloatAccount>(new CommandDefinition(
            """
            SELECT f.id AS FloatId, f.code AS FloatCode, a.code AS AccountCode, f.branch_id AS BranchId, f.is_active AS IsActive
            FROM petty_cash_float f JOIN account a ON a.id = f.account_id
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND NOT a.is_deleted AND UPPER(a.code) = ANY(@Codes)
            ORDER BY f.code
            """, new { CompanyId = companyId, Codes = codes }, transaction: tx, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// The petty cash flow's soft checks, for a voucher line set (draft or submit). A float is
    /// overdrawn when its book cash, leaving this voucher out, cannot cover the credits on its
    /// account. A user with the override permission gets a warning instead of a block, and a
    /// confirmed override is written to the audit log.
    /// </summary>
    internal static async Task<IReadOnlyList<SubmitWarningDto>> VoucherCoverWarningsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId,
        TalroriaUser? actor, bool confirmed, CancellationToken ct)
    {
        // The nullable tuple is null when the doc is missing, deleted or belongs to another
        // company. Lines arrive as the JSON text of the doc's stored line array.
        var doc = await conn.QuerySingleOrDefaultAsync<(string? Source, decimal FxRate, string? Lines, string DocNo)?>(
            new CommandDefinition(
                """
                SELECT extra->>'source' AS Source, fx_rate AS FxRate, extra->'lines'::text AS Lines, doc_no AS DocNo
                FROM doc WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
                """, new { DocId = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // Only PCV documents with stored lines are checked. Every other source, or an empty line
        // set, yields no warnings.
        if (doc is null || doc.Value.Source != "PCV" || string.IsNullOrWhiteSpace(doc.Value.Lines))
            return [];

        // Credits are summed per account code under a case-insensitive comparer, so two credit
        // lines on the same float count as one payout.
        var credits = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in JsonNode.Parse(doc.Value.Lines!)!.AsArray())
        {
            // The code comes from each line's accountCode and is trimmed. The credit must be a
            // JSON number to be read as a decimal, and a missing credit counts as 0.
            var code = line?["accountCode"]?.ToString()?.Trim();
            var credit = line?["credit"]?.GetValue<decimal>() ?? 0m;
            // Lines without a code, or without a positive credit, are skipped. Example: with an
            // fx_rate of 2, credits of 40 and 60 on '1012' sum to 200 for that account.
            if (string.IsNullOrEmpty(code) || credit <= 0) continue;
            // Converted at the voucher's rate.
            credits[code] = credits.GetValueOrDefault(code) + credit * doc.Value.FxRate;
        }
        // With no qualifying credit there is nothing to compare against a float, so the float
        // query is skipped.
        if (credits.Count == 0) return [];

        // OnHand is the float account's debit-minus-credit over live GL entries, leaving out
        // entries of this same document. A voucher already posted therefore does not count against
        // itself on resubmit. Account codes are matched exactly against the keys collected above.
        var floats = await conn.QueryAsync<(string Code, string Name, decimal OnHand)>(new CommandDefinition(
            """
            SELECT a.code AS Code, f.name AS Name,
                   COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                             WHERE g.account_id = f.account_id AND g.company_id = @CompanyId AND NOT g.is_deleted AND g.doc_id <> @DocId), 0) AS OnHand
            FROM petty_cash_float f JOIN account a ON a.id = f.account_id
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND a.code = ANY(@Codes)
            """, new { CompanyId = companyId, DocId = docId, Codes = credits.Keys.ToArray() },
            transaction: tx, cancellationToken: ct));

        // Override rights are decided once per call. A null actor never has them, so for such a
        // call every overdrawn float becomes a BLOCK.
        var canOverride = actor is not null && actor.Has(OverrideFloatPermission);
        var found = new List<SubmitWarningDto>();
        foreach (var f in floats.AsList())
        {
            // The lookup compares case-insensitively, like the dictionary's comparer, because the
            // SQL returns the account code as stored.
            var paying = credits.First(c => string.Equals(c.Key, f.Code, StringComparison.OrdinalIgnoreCase)).Value;
            // Paying out exactly the balance is allowed. With 100 on hand, a payout of 100 gives
            // no entry, while a payout of 120 gives a shortfall of 20.
            if (paying <= f.OnHand) continue;
            var over = paying - f.OnHand;
            // The amounts in the message always use two decimals, whatever the company's currency
            // decimals are.
            var detail = $"Petty cash float {f.Name} holds {f.OnHand:N2}, and this voucher pays out {paying:N2}: {over:N2} more than the box has. ";
            if (!canOverride)
            {
                // A BLOCK entry carries the float and its shortfall. This method only returns the
                // list; acting on BLOCK or WARN is left to the caller.
                found.Add(new SubmitWarningDto("PETTY_CASH_OVERDRAWN", "BLOCK",
                    detail + "Top the float up first, or ask a user who may override the float limit."));
                continue;
            }
            found.Add(new SubmitWarningDto("PETTY_CASH_OVERDRAWN", "WARN",
                detail + "You may override this; the override is recorded in the audit log."));
            // The audit row is written only when confirmed is true. An unconfirmed call just
            // reports the WARN.
            if (confirmed)
            {
                // The insert is skipped when an identical override was logged for this company
                // within the last 30 seconds: same doc, same event and the same JSON payload. A
                // later override, or one with different figures, still gets its own row.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
                    SELECT @CompanyId, @UserId, 'pettycash.float.overridden', 'doc', @DocId, @Data::jsonb
                    -- Talroria Garage: a confirmed submit runs this gate twice (the direct submit, then the submit-by-id it ends in), so the same override must not be written twice.
                    WHERE NOT EXISTS (SELECT 1 FROM audit_log a WHERE a.company_id = @CompanyId AND a.event = 'pettycash.float.overridden' AND a.entity_id = @DocId
                                        AND a.data = @Data::jsonb AND a.at > now() - interval '30 seconds')
                    """, new
                {
                    CompanyId = companyId,
                    UserId = actor!.UserId,
                    DocId = docId,
                    Data = JsonSerializer.Serialize(new
                    {
                        floatName = f.Name,
                        account = f.Code,
                        onHand = f.OnHand,
                        voucherAmount = paying,
                        shortBy = over
                    })
                }, transaction: tx, cancellationToken: ct));
            }
        }
        // The list holds at most one entry per credited float account. An empty list means every
        // float covers its payout.
        return found;
    }

    /// <summary>
    /// The petty cash book's own guards for a petty cash voucher: every credit line must sit
    /// on an active petty cash float account. The floats' branch becomes the voucher's branch,
    /// subject to the user's branch access.
    /// </summary>
    internal static async Task<(Guid? BranchId, IResult? Fail)> CheckVoucherAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        IReadOnlyList<Dictionary<string, object?>> lines, TalroriaUser? actor, CancellationToken ct)
    {
        // A line counts as a credit only when its 'credit' entry is a boxed decimal above zero
        // (see LineDecimal). A null account code on such a line fails the float match below.
        var credits = lines.Where(l => LineDecimal(l, "credit") > 0).Select(l => l["accountCode"]?.ToString()).ToList();
        if (credits.Count == 0)
            return (null, ApiErrors.Validation("A petty cash voucher needs a credit line on a petty cash float."));

        // One query fetches the floats for all credited accounts. The loop then checks each credit
        // in order and returns at the first failure.
        var floats = await FloatsForAccountsAsync(conn, tx, companyId, credits, ct);
        foreach (var c in credits)
        {
            // The credit's code is trimmed and compared case-insensitively with the stored account
            // code, matching the cleanup done in FloatsForAccountsAsync.
            var hit = floats.FirstOrDefault(x =>
                string.Equals(x.AccountCode, c?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit is null)
                return (null, ApiErrors.Validation(
                    $"A petty cash voucher is paid out of a petty cash float, but account {c} is not one. Choose the float on the voucher (Accounting > Petty Cash > Floats)."));
            // An inactive float fails even though its account is a float account, so a voucher
            // cannot draw on a switched-off float.
            if (!hit.IsActive)
                return (null, ApiErrors.Validation($"Petty cash float {hit.FloatCode} is inactive."));
        }

        // When the credits touch floats on different branches, only the first non-null branch in
        // float-code order becomes the voucher's branch, and only that branch is guarded.
        return PickBranch(floats, actor);
    }

    /// <summary>
    /// A petty cash top-up must land straight in an active petty cash float account; it is
    /// never held in transit.
    /// </summary>
    internal static async Task<(Guid? BranchId, IResult? Fail)> CheckReplenishmentAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        bool? inTransit, string? toAccountCode, TalroriaUser? actor, CancellationToken ct)
    {
        // Only an explicit true is refused. Null and false both go on to the float check.
        if (inTransit == true)
            return (null, ApiErrors.Validation(
                "A petty cash top-up goes straight into the float. It cannot be held in transit, because nothing ever moves it on from the clearing account."));

        // A null target becomes an empty string. FloatsForAccountsAsync drops it, so the list is
        // empty and the request ends with the "is not one" failure.
        var floats = await FloatsForAccountsAsync(conn, tx, companyId, [toAccountCode ?? ""], ct);
        // CreateFloatAsync refuses a second float on an account, so this lookup normally returns a
        // single row.
        var t = floats.FirstOrDefault();
        if (t is null)
            return (null, ApiErrors.Validation(
                $"A petty cash top-up must go to a petty cash float account; {toAccountCode} is not one."));
        if (!t.IsActive)
            return (null, ApiErrors.Validation($"Petty cash float {t.FloatCode} is inactive."));
        return PickBranch(floats, actor);
    }

    /// <summary>
    /// A journal that touches a float account takes the float's branch.
    /// </summary>
    internal static async Task<(Guid? BranchId, IResult? Fail)> BranchForJournalAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        IReadOnlyList<Dictionary<string, object?>> lines, TalroriaUser? actor, CancellationToken ct)
    {
        // Unlike the voucher check, no line has to be on a float. A journal that touches no float
        // account gets a null branch and no failure.
        var floats = await FloatsForAccountsAsync(
            conn, tx, companyId, lines.Select(l => l["accountCode"]?.ToString()), ct);
        return PickBranch(floats, actor);
    }

    /// <summary>
    /// Returns the first non-null branch among the floats, checked against the actor's access. With
    /// no branched float the result is (null, null). Example: float A with no branch and float B on
    /// branch X give branch X, and a user not allowed X gets the forbidden result instead.
    /// </summary>
    private static (Guid? BranchId, IResult? Fail) PickBranch(List<FloatAccount> floats, TalroriaUser? actor)
    {
        var branch = floats.Select(f => f.BranchId).FirstOrDefault(b => b is not null);
        if (branch is { } b)
        {
            var guard = BranchGuard(actor, b);
            if (guard is not null) return (null, guard);
        }
        return (branch, null);
    }

    /// <summary>
    /// An advance issue cannot be cancelled once settlements have been posted against it.
    /// </summary>
    internal static async Task<IResult?> CheckCancelAsync(
        NpgsqlDataSource db, Guid companyId, Guid docId, string? source, CancellationToken ct)
    {
        // Only advance issues (source PCA) are checked. Every other source passes with null.
        if (source != "PCA") return null;
        // This check opens its own connection, so it only sees committed rows.
        await using var conn = await db.OpenConnectionAsync(ct);
        // An advance counts as settled as soon as its balance is below its amount, so partial and
        // full settlement both block the cancel. The advance is found through its issuing doc id.
        var settled = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM petty_cash_advance
               WHERE company_id = @CompanyId AND issue_doc_id = @DocId AND NOT is_deleted AND balance < amount)
            """, new { CompanyId = companyId, DocId = docId }, cancellationToken: ct));
        return settled
            ? ApiErrors.Conflict("PETTY_CASH_ADVANCE_SETTLED",
                "This advance already has settlements against it. Cancel the settlements first, then cancel the advance.")
            : null;
    }

    /// <summary>
    /// After a cancel: a cancelled advance issue drops the advance, a cancelled count
    /// adjustment drops the count, and a cancelled settlement recomputes the advance's
    /// balance from the settlements still posted.
    /// </summary>
    internal static async Task AfterCancelAsync(
        NpgsqlDataSource db, Guid companyId, Guid docId, string? source, Guid userId, CancellationToken ct)
    {
        // Any other source returns before a connection is opened.
        if (source is not ("PCA" or "PCA_SETTLE" or "PCC")) return;
        await using var conn = await db.OpenConnectionAsync(ct);
        switch (source)
        {
            case "PCA":
                // Soft-deleting the advance drops it from the register and from UpdateFloatAsync's
                // outstanding-advance check.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE petty_cash_advance SET is_deleted = true, updated_by = @UserId
                    WHERE company_id = @CompanyId AND issue_doc_id = @DocId AND NOT is_deleted
                    """,
                    new { CompanyId = companyId, DocId = docId, UserId = userId }, cancellationToken: ct));
                break;
            case "PCC":
                // Soft-deleting the count linked to the cancelled adjustment makes the floats
                // screen fall back to the previous live count.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE petty_cash_count SET is_deleted = true, updated_by = @UserId
                    WHERE company_id = @CompanyId AND adjustment_doc_id = @DocId AND NOT is_deleted
                    """,
                    new { CompanyId = companyId, DocId = docId, UserId = userId }, cancellationToken: ct));
                break;
            case "PCA_SETTLE":
                // The balance is recomputed rather than adjusted: amount minus the net credits to
                // 1460 on every live settlement doc in SUBMITTED or AMENDED status tagged with
                // this advance's id. Example: on an advance of 500, settlements of 200 and 100
                // that both count leave 200. Once the 100 doc leaves those statuses, the balance
                // becomes 300. The advance itself is found through the pettyCashAdvanceId in the
                // cancelled doc's extra.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE petty_cash_advance pa
                    SET balance = pa.amount - COALESCE((
                            SELECT SUM(g.credit - g.debit)
                            FROM doc d
                            JOIN gl_entry g ON g.doc_id = d.id AND NOT g.is_deleted
                            JOIN account a ON a.id = g.account_id AND a.code = '1460'
                            WHERE d.company_id = pa.company_id AND NOT d.is_deleted
                              AND d.status IN ('SUBMITTED', 'AMENDED')
                              AND d.extra->>'source' = 'PCA_SETTLE'
                              AND d.extra->>'pettyCashAdvanceId' = pa.id::text), 0),
                        updated_by = @UserId
                    WHERE pa.company_id = @CompanyId AND NOT pa.is_deleted
                      AND pa.id::text = (SELECT extra->>'pettyCashAdvanceId' FROM doc WHERE id = @DocId)
                    """, new { CompanyId = companyId, DocId = docId, UserId = userId }, cancellationToken: ct));
                break;
        }
    }

    // -------------------------------------------------------------------- Visibility API --

    /// <summary>
    /// The floats screen, with each float's system cash (what the book says is left in the
    /// float account), plus the desk's header figures.
    /// </summary>
    public static async Task<IResult> FloatsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every endpoint starts with the PettyCash feature gate and returns the gate's result
        // unchanged when the feature is not available.
        if (ApiErrors.FeatureGate(ent, Feature.PettyCash) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A restricted user sees floats on their allowed branches plus floats with no branch.
        // Everyone else sees all floats.
        var restricted = user is not null && !user.EffectiveAllBranches;

        await using var conn = await db.OpenConnectionAsync(ct);
        // For each float the query returns cashOnHand (the ledger balance) and unreimbursed
        // (imprest minus that balance). Example: an imprest of 1000 with 640 on hand gives 360. It
        // also returns the latest live count, where the higher row_version breaks ties between
        // counts on the same date.
        var floats = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT f.id AS "id", f.code AS "code", f.name AS "name",
                   a.code AS "accountCode", a.name AS "accountName",
                   COALESCE(e.code, '') AS "custodianCode",
                   COALESCE(e.name, '') AS "custodian",
                   COALESCE(b.code, '') AS "branchCode",
                   COALESCE(b.name, '') AS "branchName",
                   f.imprest_amount AS "imprest",
                   f.replenish_threshold AS "replenishThreshold",
                   COALESCE(bal.cash, 0) AS "cashOnHand",
                   f.imprest_amount - COALESCE(bal.cash, 0) AS "unreimbursed",
                   lc.count_date::text AS "lastCountDate",
                   lc.variance AS "lastVariance",
                   f.is_active AS "isActive"
            FROM petty_cash_float f
            JOIN account a ON a.id = f.account_id
            LEFT JOIN employee e ON e.id = f.custodian_employee_id
            LEFT JOIN branch b ON b.id = f.branch_id
            LEFT JOIN LATERAL (
                SELECT COALESCE(SUM(g.debit - g.credit), 0) AS cash
                FROM gl_entry g
                WHERE g.account_id = f.account_id AND g.company_id = @CompanyId AND NOT g.is_deleted
            ) bal ON true
            LEFT JOIN LATERAL (
                SELECT c.count_date, c.variance
                FROM petty_cash_count c
                WHERE c.float_id = f.id AND NOT c.is_deleted
                ORDER BY c.count_date DESC, c.row_version DESC
                LIMIT 1
            ) lc ON true
            WHERE f.company_id = @CompanyId AND NOT f.is_deleted
              AND (NOT @Restricted OR f.branch_id IS NULL OR f.branch_id = ANY(@AllowedBranchIds))
            ORDER BY f.code
            """, new { CompanyId = companyId, Restricted = restricted, AllowedBranchIds = restricted ? user!.AllowedBranchIds.ToArray() : Array.Empty<Guid>() }, cancellationToken: ct));

        // The desk's header figures: month-to-date input VAT and voucher count from petty cash
        // vouchers, and the draft and not-on-a-float backlogs.
        var header = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT
              COALESCE((SELECT SUM(v.vat) FROM vat_entry v JOIN doc d ON d.id = v.doc_id
                        WHERE d.company_id = @CompanyId AND v.direction = 'INPUT' AND NOT v.is_deleted AND NOT d.is_deleted
                          AND d.extra->>'source' = 'PCV' AND d.status IN ('SUBMITTED', 'AMENDED')
                          AND d.doc_date >= date_trunc('month', talroria_local_today(@CompanyId))), 0) AS "inputVatPeriod",
              COALESCE((SELECT count(*) FROM doc d
                        WHERE d.company_id = @CompanyId AND d.extra->>'source' = 'PCV' AND NOT d.is_deleted
                          AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date >= date_trunc('month', talroria_local_today(@CompanyId))), 0) AS "pcvVouchersPeriod",
              COALESCE((SELECT count(*) FROM doc d
                        WHERE d.company_id = @CompanyId AND d.extra->>'source' = 'PCV' AND NOT d.is_deleted
                          AND d.status = 'DRAFT'), 0) AS "awaitingApproval",
              -- same figure under its honest name: a DRAFT voucher is saved but NOT posted — it is in the
              -- register and not in any ledger, trial balance or report until it is submitted.
              COALESCE((SELECT count(*) FROM doc d
                        WHERE d.company_id = @CompanyId AND d.extra->>'source' = 'PCV' AND NOT d.is_deleted
                          AND d.status = 'DRAFT'), 0) AS "draftVouchers",
              -- history written before vouchers had to come out of a float: posted PCV vouchers that never
              -- touched a float account (they reduced main cash), and top-ups parked in Cash in Transit.
              -- Surfaced so the books can be corrected by amending them (Amend re-posts them correctly).
              COALESCE((SELECT count(*) FROM doc d
                        WHERE d.company_id = @CompanyId AND d.extra->>'source' = 'PCV' AND NOT d.is_deleted
                          AND d.status IN ('SUBMITTED', 'AMENDED')
                          AND NOT EXISTS (SELECT 1 FROM gl_entry g
                                          JOIN petty_cash_float pf ON pf.account_id = g.account_id AND NOT pf.is_deleted
                                          WHERE g.doc_id = d.id AND NOT g.is_deleted AND g.credit > 0)), 0) AS "vouchersNotOnFloat",
              COALESCE((SELECT count(*) FROM doc d
                        WHERE d.company_id = @CompanyId AND d.doc_type = 'CONTRA' AND d.extra->>'source' = 'PCV_REPLENISH'
                          AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
                          AND COALESCE((d.extra->>'inTransit')::boolean, false)), 0) AS "topUpsInTransit"
            """, new { CompanyId = companyId }, cancellationToken: ct));

        // Rows turns Dapper's dynamic rows into dictionaries keyed by the SQL aliases. The header
        // query yields one row, and the summary falls back to an empty dictionary only if it
        // yields none.
        return Results.Ok(new
        {
            floats = Rows(floats),
            summary = Rows(header).FirstOrDefault() ?? new Dictionary<string, object?>()
        });
    }

    /// <summary>
    /// Create one float. Its GL account is the given active Cash account, or, when left out,
    /// a new "Petty Cash - &lt;name&gt;" account on the next free code after the main cash account.
    /// </summary>
    public static async Task<IResult> CreateFloatAsync(
        FloatSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PettyCash) is { } gate) return gate;
        // The code is trimmed and upper-cased before it is validated and stored, so 'pc-main' is
        // saved as 'PC-MAIN'.
        var code = req.Code?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(code))
            return ApiErrors.Validation("code is required.");
        // One leading letter or digit, then up to 19 more letters, digits, '.', '_' or '-', for 20
        // characters at most. Because of the upper-casing, lowercase input still passes.
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, @"^[A-Z0-9][A-Z0-9._-]{0,19}$"))
            return ApiErrors.Validation("code may use letters, digits, '.', '_' and '-' (up to 20 characters).");
        var name = req.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return ApiErrors.Validation("name is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Creating the float, and any new GL account it needs, happens in one transaction. An
        // early return disposes the transaction without a commit, so nothing is kept.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Limits are rounded to the base currency's decimals before they are checked and stored.
        var decimals = await BaseDecimalsAsync(conn, companyId, ct);
        var (limits, limitsFail) = ValidateLimits(req, decimals);
        if (limitsFail is not null) return limitsFail;

        // The duplicate check is case-insensitive and covers live floats only, so a soft-deleted
        // float's code can be reused.
        var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM petty_cash_float WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted)",
            new { CompanyId = companyId, Code = code }, transaction: tx, cancellationToken: ct));
        if (taken)
            return ApiErrors.Validation($"a float with code '{code}' already exists.");

        // A blank custodian code leaves the float without a custodian. A non-blank code must name
        // an active employee.
        var (custodianId, custodianFail) = await ResolveCustodianAsync(conn, tx, companyId, req.CustodianCode, ct);
        if (custodianFail is not null) return custodianFail;
        // The branch is always resolved here. With a blank code, ResolveBranchAsync picks the
        // first active branch the user may use, so a float created here always has a branch.
        var (branchId, branchFail) = await ResolveBranchAsync(conn, tx, companyId, req.BranchCode, user, ct);
        if (branchFail is not null) return branchFail;

        Guid accountId;
        string accountCode;
        // Two paths fill accountId and accountCode: an existing account the caller named, or a new
        // account placed after the main cash account.
        if (!string.IsNullOrWhiteSpace(req.AccountCode))
        {
            var acc = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string Type, bool IsGroup, bool IsActive)?>(
                new CommandDefinition(
                    """
                    SELECT id, code, account_type, is_group, is_active FROM account
                    WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted
                    """, new { CompanyId = companyId, Code = req.AccountCode.Trim().ToUpperInvariant() }, transaction: tx, cancellationToken: ct));
            if (acc is null)
                return ApiErrors.Validation($"account '{req.AccountCode}' was not found.");
            // Only a live, active, non-group account of type Cash qualifies.
            if (acc.Value.IsGroup || !acc.Value.IsActive || acc.Value.Type != "Cash")
                return ApiErrors.Validation($"account {acc.Value.Code} must be an active Cash-type account (not a group) to hold a petty cash float.");
            // One account per float: an account that a live float already uses is refused.
            var taken2 = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM petty_cash_float WHERE company_id = @CompanyId AND account_id = @Id AND NOT is_deleted)",
                new { CompanyId = companyId, Id = acc.Value.Id }, transaction: tx, cancellationToken: ct));
            if (taken2)
                return ApiErrors.Validation($"account {acc.Value.Code} already belongs to another float.");
            // An account used by a payment mode is refused too, so a float's balance is not mixed
            // with that payment mode's takings.
            var owner = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT code FROM payment_mode WHERE company_id = @CompanyId AND account_id = @Id AND NOT is_deleted LIMIT 1",
                new { CompanyId = companyId, Id = acc.Value.Id }, transaction: tx, cancellationToken: ct));
            if (owner is not null)
                return ApiErrors.Validation($"account {acc.Value.Code} is the till account of payment mode {owner}; a float needs an account of its own.");
            accountId = acc.Value.Id;
            accountCode = acc.Value.Code;
        }
        else
        {
            // No account is excluded at this point, because the float's account does not exist
            // yet.
            var mainCode = await MainCashCodeAsync(conn, tx, companyId, exceptAccountId: null, ct);
            if (mainCode is null)
                return ApiErrors.Validation(
                    "Your chart has no main Cash account (for example 1000 Cash in Hand). Keep one that is not a petty cash float, then create the float.");
            // Next free code after the main cash account.
            (int start, bool _) = int.TryParse(mainCode, out var mainNo) ? (Math.Max(1011, mainNo + 1), true) : (1011, false);
            // The search starts one above the main cash code, but never below 1011, and tries 90
            // codes in a row. A non-numeric main code starts at 1011. Example: main cash 1000
            // tries 1011 to 1100, and main cash 1050 tries 1051 to 1140.
            string? free = null;
            for (var n = start; n < start + 90 && free is null; n++)
            {
                var candidate = n.ToString();
                // The existence check includes soft-deleted accounts, so a deleted account's code
                // is not reused.
                var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM account WHERE company_id = @CompanyId AND code = @Code)",
                    new { CompanyId = companyId, Code = candidate }, transaction: tx, cancellationToken: ct));
                if (!exists) free = candidate;
            }
            if (free is null)
                return ApiErrors.Validation("no free account code was found for the float; create the Cash account first and pick it.");
            // The new account is an active, non-system Cash asset named after the float, placed
            // under the live account with code '1'. Its parent is null when no such account
            // exists.
            accountId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO account (company_id, code, name, parent_id, root, is_group, account_type, is_system, is_active)
                VALUES (@CompanyId, @Code, @Name,
                        (SELECT id FROM account WHERE company_id = @CompanyId AND code = '1' AND NOT is_deleted),
                        'ASSET', false, 'Cash', false, true)
                RETURNING id
                """, new { CompanyId = companyId, Code = free, Name = "Petty Cash - " + name }, transaction: tx, cancellationToken: ct));
            accountCode = free;
        }

        // Several screens pick the lowest-code Cash account as main cash, so a float account
        // must sort after it.
        var mainNow = await MainCashCodeAsync(conn, tx, companyId, exceptAccountId: accountId, ct);
        // The float's own account and all live float accounts are excluded. A chart whose only
        // Cash account is the one just chosen therefore fails here.
        if (mainNow is null)
            return ApiErrors.Validation(
                "Your chart has no main Cash account besides this one. Keep a Cash account (for example 1000 Cash in Hand) that is not a petty cash float.");
        // Codes compare as ordinal strings, not as numbers. With main cash 1000, '1012' passes,
        // while '0999' and '100' sort before it and are refused.
        if (string.CompareOrdinal(accountCode, mainNow) < 0)
            return ApiErrors.Validation(
                $"The float's account code {accountCode} sorts before your main cash account {mainNow}; several screens pick the lowest-code Cash account, so choose a code after {mainNow}.");

        // IsActive defaults to true when the request leaves it null. The limits are stored as
        // rounded by ValidateLimits.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO petty_cash_float
              (company_id, code, name, account_id, custodian_employee_id, branch_id, imprest_amount, replenish_threshold, is_active, updated_by)
            VALUES (@CompanyId, @Code, @Name, @AccountId, @CustodianId, @BranchId, @Imprest, @Threshold, COALESCE(@IsActive, true), @UserId)
            RETURNING id
            """, new
        {
            CompanyId = companyId,
            Code = code,
            Name = name,
            AccountId = accountId,
            CustodianId = custodianId,
            BranchId = branchId,
            Imprest = limits.Imprest,
            Threshold = limits.Threshold,
            req.IsActive,
            UserId = userId
        }, transaction: tx, cancellationToken: ct));
        // The commit covers the account insert and the float insert together.
        await tx.CommitAsync(ct);
        return Results.Ok(new { id, code, name, accountCode });
    }

    /// <summary>
    /// Edits a float in place: name, custodian, branch, limits and active flag. Code and GL account
    /// stay fixed. Omitted fields keep their stored values, and switching a float off is refused
    /// while it still holds cash or has open advances.
    /// </summary>
    public static async Task<IResult> UpdateFloatAsync(
        Guid id, FloatSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PettyCash) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The current float is read inside the transaction, so the merge below starts from the
        // stored values.
        var cur = await conn.QuerySingleOrDefaultAsync<(string Code, string Name, string AccountCode, Guid AccountId,
            Guid? Custodian, Guid? Branch, decimal Imprest, decimal? Threshold, bool IsActive)?>(
            new CommandDefinition(
                """
                SELECT f.code, f.name, a.code, a.id, f.custodian_employee_id, f.branch_id, f.imprest_amount, f.replenish_threshold, f.is_active
                FROM petty_cash_float f JOIN account a ON a.id = f.account_id
                WHERE f.id = @Id AND f.company_id = @CompanyId AND NOT f.is_deleted
                """, new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (cur is null)
            return ApiErrors.NotFound($"petty cash float {id} not found.");
        // The guard checks the float's current branch before any change. A user therefore cannot
        // edit a float outside their branches, not even to move it into one of theirs.
        if (BranchGuard(user, cur.Value.Branch) is { } fenced) return fenced;
        // A code or account that equals the current one in any letter case counts as no change.
        // Only a different value is refused.
        if (!string.IsNullOrWhiteSpace(req.Code) && !string.Equals(req.Code.Trim(), cur.Value.Code, StringComparison.OrdinalIgnoreCase))
            return ApiErrors.Validation("the float code cannot be changed once it exists.");
        if (!string.IsNullOrWhiteSpace(req.AccountCode) && !string.Equals(req.AccountCode.Trim(), cur.Value.AccountCode, StringComparison.OrdinalIgnoreCase))
            return ApiErrors.Validation("the float's GL account cannot be changed once it exists.");

        var decimals = await BaseDecimalsAsync(conn, companyId, ct);
        // Missing limits fall back to the stored ones before validation, so a partial update still
        // checks the pair as a whole. Example: a stored imprest of 500 with a new threshold of 600
        // is refused.
        var imprestIn = req.ImprestAmount ?? cur.Value.Imprest;
        var thresholdIn = req.ReplenishThreshold ?? cur.Value.Threshold;
        // A request carrying only the merged limits lets ValidateLimits run without the other
        // fields.
        var (limits, limitsFail) = ValidateLimits(
            new FloatSaveRequest(null, null, null, null, null, imprestIn, thresholdIn, null), decimals);
        if (limitsFail is not null) return limitsFail;

        // A blank name keeps the current name.
        var name = string.IsNullOrWhiteSpace(req.Name) ? cur.Value.Name : req.Name.Trim();
        var custodianId = cur.Value.Custodian;
        // A null custodian code keeps the current custodian. An empty or blank code clears it,
        // because ResolveCustodianAsync returns (null, null) for blanks.
        if (req.CustodianCode is not null)
        {
            var (resolved, fail) = await ResolveCustodianAsync(conn, tx, companyId, req.CustodianCode, ct);
            if (fail is not null) return fail;
            custodianId = resolved;
        }
        var branchId = cur.Value.Branch;
        // Unlike the custodian, a blank branch code keeps the current branch. The branch can be
        // changed here but not cleared, and a new branch must be one the user may use.
        if (!string.IsNullOrWhiteSpace(req.BranchCode))
        {
            var (resolved, fail) = await ResolveBranchAsync(conn, tx, companyId, req.BranchCode, user, ct);
            if (fail is not null) return fail;
            branchId = resolved;
        }
        var active = req.IsActive ?? cur.Value.IsActive;

        // A float with cash left in it, or advances still outstanding, cannot simply be
        // switched off — the cash and the advances would be stranded.
        if (cur.Value.IsActive && !active)
        {
            // These checks run only when the float goes from active to inactive. Reactivating a
            // float, or saving one that is already inactive, skips them.
            var systemCash = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(SUM(debit - credit), 0) FROM gl_entry WHERE company_id = @CompanyId AND account_id = @AccountId AND NOT is_deleted",
                new { CompanyId = companyId, AccountId = cur.Value.AccountId }, transaction: tx, cancellationToken: ct));
            // The ledger balance is rounded to the currency's decimals before it is tested against
            // zero.
            if (MoneyMath.Round(systemCash, decimals) != 0m)
                return ApiErrors.Validation("this float still holds cash; count it and return the cash to main cash before switching it off.");
            // Any live advance drawn on this float with a positive balance blocks the switch.
            var outstanding = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                """
                SELECT EXISTS (SELECT 1 FROM petty_cash_advance pa
                               WHERE pa.company_id = @CompanyId AND pa.float_id = @Id AND NOT pa.is_deleted AND pa.balance > 0)
                """, new { CompanyId = companyId, Id = id }, transaction: tx, cancellationToken: ct));
            if (outstanding)
                return ApiErrors.Validation("this float has staff advances outstanding; settle them before switching it off.");
        }

        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE petty_cash_float
            SET name = @Name, custodian_employee_id = @CustodianId, branch_id = @BranchId,
                imprest_amount = @Imprest, replenish_threshold = @Threshold, is_active = @Active, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId
            """, new
        {
            Name = name,
            CustodianId = custodianId,
            BranchId = branchId,
            Imprest = limits.Imprest,
            Threshold = limits.Threshold,
            Active = active,
            UserId = userId,
            Id = id,
            CompanyId = companyId
        }, transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        // The response echoes the stored code and account code, since neither can change.
        return Results.Ok(new { id, code = cur.Value.Code, name, accountCode = cur.Value.AccountCode });
    }

    /// <summary>
    /// Rounds and checks the pair. A missing imprest counts as 0, and a missing threshold stays
    /// null. The threshold may not exceed the imprest, but only when the imprest is above zero.
    /// Example: imprest 1000 with threshold 1200 fails, while imprest 0 with threshold 1200 passes.
    /// </summary>
    private static ((decimal Imprest, decimal? Threshold) Limits, IResult? Fail) ValidateLimits(FloatSaveRequest req, int decimals)
    {
        var imprest = MoneyMath.Round(req.ImprestAmount ?? 0m, decimals);
        if (imprest < 0)
            return (default, ApiErrors.Validation("imprestAmount cannot be negative."));
        decimal? threshold = req.ReplenishThreshold is { } t ? MoneyMath.Round(t, decimals) : null;
        // A null threshold makes this lifted comparison false, so only a real negative value
        // fails.
        if (threshold < 0)
            return (default, ApiErrors.Validation("replenishThreshold cannot be negative."));
        if (threshold is { } top && imprest > 0 && top > imprest)
            return (default, ApiErrors.Validation("replenishThreshold cannot be more than the imprest amount."));
        return ((imprest, threshold), null);
    }

    /// <summary>
    /// Returns (null, null) for a blank code. Otherwise it returns the id of the active, live
    /// employee matched case-insensitively, or a validation failure when there is none.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Fail)> ResolveCustodianAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string? code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return (null, null);
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM employee WHERE company_id = @CompanyId AND UPPER(code) = @Code AND is_active AND NOT is_deleted",
            new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, transaction: tx, cancellationToken: ct));
        return id is null
            ? (null, ApiErrors.Validation($"custodian '{code}' is not an active employee."))
            : (id, null);
    }

    /// <summary>
    /// A blank code picks the first active branch, by code, among those the user may use. A given
    /// code must match case-insensitively and also be allowed. The failure message differs between
    /// the two cases.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Fail)> ResolveBranchAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string? code, TalroriaUser? user, CancellationToken ct)
    {
        var restricted = user is not null && !user.EffectiveAllBranches;
        // The ::text cast lets PostgreSQL type the @Code parameter when it is sent as null.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM branch
            WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
              AND (@Code::text IS NULL OR UPPER(code) = @Code::text)
              AND (NOT @Restricted OR id = ANY(@Allowed))
            ORDER BY code LIMIT 1
            """, new
        {
            CompanyId = companyId,
            Code = string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant(),
            Restricted = restricted,
            Allowed = restricted ? user!.AllowedBranchIds.ToArray() : Array.Empty<Guid>()
        }, transaction: tx, cancellationToken: ct));
        return id is null
            ? (null, ApiErrors.Validation(string.IsNullOrWhiteSpace(code)
                ? "no active branch is available for this user."
                : $"branch '{code}' was not found or is not yours."))
            : (id, null);
    }

    /// <summary>
    /// Used both to check that a main cash account exists and to compare a new float's account with
    /// it. exceptAccountId leaves out the account being assigned to the float.
    /// </summary>
    private static Task<string?> MainCashCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid? exceptAccountId, CancellationToken ct)
    {
        // The lowest-code active Cash account that is not a petty cash float.
        return conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT a.code FROM account a
            WHERE a.company_id = @CompanyId AND a.account_type = 'Cash' AND NOT a.is_group AND a.is_active AND NOT a.is_deleted
              AND (@Except::uuid IS NULL OR a.id <> @Except::uuid)
              AND NOT EXISTS (SELECT 1 FROM petty_cash_float f WHERE f.account_id = a.id AND NOT f.is_deleted)
            ORDER BY a.code LIMIT 1
            """, new { CompanyId = companyId, Except = exceptAccountId }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>The count history, newest first, across all floats (or one float by code).</summary>
    public static async Task<IResult> CountsAsync(
        string? floatCode, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A blank float code lists counts across all floats. Otherwise the code is upper-cased and
        // matched against the upper-cased float code.
        if (ApiErrors.FeatureGate(ent, Feature.PettyCash) is { } gate) return gate;
        var code = string.IsNullOrWhiteSpace(floatCode) ? null : floatCode.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Capped at the 200 newest counts, ordered by date and then row_version, the same order
        // the floats screen uses to pick the last count. Deleted counts, such as those whose
        // adjustment was cancelled, are left out.
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT c.count_date::text AS "date", f.code AS "floatCode", f.name AS "floatName",
                   COALESCE(e.name, '') AS "custodian",
                   c.system_amount AS "system", c.physical_amount AS "physical", c.variance AS "variance",
                   COALESCE(d.doc_no, '') AS "docNo", COALESCE(c.notes, '') AS "notes"
            FROM petty_cash_count c
            JOIN petty_cash_float f ON f.id = c.float_id
            LEFT JOIN employee e ON e.id = c.counted_by
            LEFT JOIN doc d ON d.id = c.adjustment_doc_id
            WHERE c.company_id = @CompanyId AND NOT c.is_deleted
              AND (@Code IS NULL OR UPPER(f.code) = @Code)
            ORDER BY c.count_date DESC, c.row_version DESC
            LIMIT 200
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        return Results.Ok(new { counts = Rows(rows) });
    }

    /// <summary>
    /// The physical count itself: system cash derived by the backend, and the variance
    /// journalled against Cash Short &amp; Over when it is not zero.
    /// </summary>
    public static async Task<IResult> CashCountAsync(
        CashCountRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PettyCash) is { } gate) return gate;
        var floatCode = req.FloatCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(floatCode))
            return ApiErrors.Validation("floatCode is required.");
        // The physical amount must be present and not negative. Zero is a valid count of an empty
        // box.
        if (req.PhysicalAmount is not { } physRaw || physRaw < 0)
            return ApiErrors.Validation("physicalAmount must be zero or positive.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The float lookup also sums the float account's ledger balance, which becomes the count's
        // system amount.
        var fl = await conn.QuerySingleOrDefaultAsync<FloatRow?>(new CommandDefinition(
            """
            SELECT f.id AS FloatId, a.code AS AccountCode, f.custodian_employee_id AS CustodianId,
                   f.branch_id AS BranchId, f.is_active AS IsActive,
                   COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g
                             WHERE g.account_id = f.account_id AND g.company_id = @CompanyId AND NOT g.is_deleted), 0) AS SystemCash
            FROM petty_cash_float f JOIN account a ON a.id = f.account_id
            WHERE f.company_id = @CompanyId AND UPPER(f.code) = @Code AND NOT f.is_deleted
            """, new { CompanyId = companyId, Code = floatCode }, cancellationToken: ct));
        if (fl is null)
            return ApiErrors.Validation($"petty cash float '{req.FloatCode}' not found.");
        if (!fl.IsActive)
            return ApiErrors.Validation($"petty cash float '{req.FloatCode}' is inactive.");
        // The branch guard runs after the float is found, so an unknown code reports "not found"
        // before any branch check.
        var user = await scope.UserAsync(ct);
        if (BranchGuard(user, fl.BranchId) is { } fenced) return fenced;

        var decimals = await BaseDecimalsAsync(conn, companyId, ct);
        // Both sides are rounded to the base currency's decimals before the difference is taken.
        // Example with 2 decimals: system 250.00 and counted 243.50 give a variance of -6.50,
        // which is SHORT.
        var system = MoneyMath.Round(fl.SystemCash, decimals);
        var physical = MoneyMath.Round(physRaw, decimals);
        var variance = MoneyMath.Round(physical - system, decimals);

        Guid? adjDocId = null;
        string? docNo = null;
        // A zero variance posts no journal. The count is still recorded, with no adjustment
        // document.
        if (variance != 0m)
        {
            // The difference is journalled against Cash Short & Over.
            var offsetCode = await EnsureAccountAsync(conn, companyId, "5910",
                "Cash Short & Over", "عجز وزيادة النقدية", "EXPENSE",
                "Expense", "6", ct);
            // The journal uses the absolute variance. Its sign only decides which side the float
            // account goes on.
            var magnitude = Math.Abs(variance);
            // With blank notes, the narration carries the system, counted and variance figures at
            // the currency's decimals. Given notes replace that text entirely.
            var line = string.IsNullOrWhiteSpace(req.Notes)
                ? $"Petty cash count {floatCode}: system {system.ToString($"F{decimals}")}, counted {physical.ToString($"F{decimals}")}, variance {variance.ToString($"F{decimals}")}"
                : req.Notes.Trim();
            // Over (more counted than booked) debits the float and credits 5910. Short debits 5910
            // and credits the float. In the example above, 6.50 is debited to 5910 and credited to
            // the float, which brings its ledger balance to 243.50.
            List<DocSubmitLine> jLines = variance > 0
                ?
                [
                    new() { AccountCode = fl.AccountCode, Debit = magnitude, Credit = 0m, Narration = line },
                    new() { AccountCode = offsetCode, Debit = 0m, Credit = magnitude, Narration = line }
                ]
                :
                [
                    new() { AccountCode = offsetCode, Debit = magnitude, Credit = 0m, Narration = line },
                    new() { AccountCode = fl.AccountCode, Debit = 0m, Credit = magnitude, Narration = line }
                ];
            // Source PCC tags the journal, so AfterCancelAsync can find and drop this count when
            // the journal is cancelled.
            var request = new DocSubmitRequest
            {
                Lines = jLines,
                Date = req.Date,
                Notes = line,
                Source = "PCC"
            };
            // The journal is submitted as an EXP document. A failure returns before the count row
            // is written.
            var (sub, subFail) = await DocsApi.SubmitJournalForInternalAsync(
                "EXP", request, companyId, userId, db, posting, ct);
            if (subFail is not null) return subFail;
            adjDocId = sub!.DocId;
            docNo = sub.DocNo;
        }

        // The count row is written after the journal, with no transaction spanning both, and links
        // to the adjustment doc when one was posted. counted_by takes the float's custodian, not
        // the requesting user, and a null date falls back to the company's local today.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO petty_cash_count
              (company_id, float_id, count_date, system_amount, physical_amount, variance, adjustment_doc_id, counted_by, notes, updated_by)
            VALUES
              (@CompanyId, @FloatId, COALESCE(@Date::date, talroria_local_today(@CompanyId)), @System, @Physical, @Variance, @AdjDocId, @CustodianId, @Notes, @UserId)
            """, new
        {
            CompanyId = companyId,
            FloatId = fl.FloatId,
            req.Date,
            System = system,
            Physical = physical,
            Variance = variance,
            AdjDocId = adjDocId,
            CustodianId = fl.CustodianId,
            Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(),
            UserId = userId
        }, cancellationToken: ct));

        // The status follows the sign of the variance: positive is OVER, negative is SHORT and
        // zero is BALANCED.
        return Results.Ok(new
        {
            floatCode,
            system,
            physical,
            variance,
            status = variance == 0m ? "BALANCED" : variance > 0 ? "OVER" : "SHORT",
            docNo,
            adjusted = adjDocId.HasValue
        });
    }

    // ---------------------------------------------------------------- Staff advances API --

    /// <summary>
    /// The staff advance register: every advance with its remaining balance, newest first,
    /// optionally only the ones still open (balance &gt; 0).
    /// </summary>
    public static async Task<IResult> AdvancesAsync(
        bool? openOnly, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PettyCash) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Status comes from the balance: zero or below is SETTLED, below the amount is PARTIAL,
        // anything else is OUTSTANDING. Advances of deleted employees drop out of the list, and a
        // deleted issue doc leaves DocNo null. The list holds at most 300 rows.
        var rows = await conn.QueryAsync<PettyCashAdvanceDto>(new CommandDefinition(
            """
            SELECT pa.id AS Id,
                   f.code AS FloatCode, f.name AS FloatName,
                   e.code AS EmployeeCode, e.name AS EmployeeName,
                   to_char(pa.advance_date, 'YYYY-MM-DD') AS AdvanceDate,
                   pa.amount AS Amount, pa.balance AS Balance, pa.purpose AS Purpose,
                   d.doc_no AS DocNo,
                   CASE WHEN pa.balance <= 0 THEN 'SETTLED'
                        WHEN pa.balance < pa.amount THEN 'PARTIAL'
                        ELSE 'OUTSTANDING' END AS Status
            FROM petty_cash_advance pa
            JOIN petty_cash_float f ON f.id = pa.float_id
            JOIN employee e ON e.id = pa.employee_id AND NOT e.is_deleted
            LEFT JOIN doc d ON d.id = pa.issue_doc_id AND NOT d.is_deleted
            WHERE pa.company_id = @CompanyId AND NOT pa.is_deleted
              AND (@OpenOnly = false OR pa.balance > 0)
            ORDER BY pa.advance_date DESC, e.code
            LIMIT 300
            """, new { CompanyId = companyId, OpenOnly = openOnly ?? false }, cancellationToken: ct));
        var list = rows.AsList();
        // The summary adds up amount and balance over the returned rows only. Under the 300-row
        // cap or openOnly, it describes what is listed, not the whole register.
        var summary = new EmployeeAdvanceSummaryDto(
            list.Sum(r => r.Amount), list.Sum(r => r.Balance), list.Count);
        return Results.Ok(new PettyCashAdvanceListDto(summary, list));
    }

    /// <summary>
    /// Issue a staff cash advance: a journal debiting Employee Advances and crediting the
    /// float's account, recorded as an outstanding advance against the employee.
    /// </summary>
    public static async Task<IResult> IssueAdvanceAsync(
        PettyCashAdvanceIssueRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PettyCash) is { } gate) return gate;
        var floatCode = req.FloatCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(floatCode))
            return ApiErrors.Validation("floatCode is required.");
        var employeeCode = req.EmployeeCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(employeeCode))
            return ApiErrors.Validation("employeeCode is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var decimals = await BaseDecimalsAsync(conn, companyId, ct);
        // The amount is rounded to the currency's decimals before the positive test, and the
        // rounded value is the one posted and stored.
        var amount = MoneyMath.Round(req.Amount, decimals);
        if (amount <= 0)
            return ApiErrors.Validation("amount must be greater than zero.");

        // The float's account code is read here to become the credit side of the journal.
        var fl = await conn.QuerySingleOrDefaultAsync<(Guid FloatId, string AccountCode, Guid? BranchId, bool IsActive)?>(
            new CommandDefinition(
                """
                SELECT f.id, a.code, f.branch_id, f.is_active
                FROM petty_cash_float f JOIN account a ON a.id = f.account_id
                WHERE f.company_id = @CompanyId AND UPPER(f.code) = @Code AND NOT f.is_deleted
                """, new { CompanyId = companyId, Code = floatCode }, cancellationToken: ct));
        if (fl is null)
            return ApiErrors.Validation($"petty cash float '{req.FloatCode}' not found.");
        if (!fl.Value.IsActive)
            return ApiErrors.Validation($"petty cash float '{req.FloatCode}' is inactive.");
        // The active and branch checks run before the employee lookup and before any account is
        // created.
        var user = await scope.UserAsync(ct);
        if (BranchGuard(user, fl.Value.BranchId) is { } fenced) return fenced;

        // Employees are matched case-insensitively and must be active and not deleted.
        var emp = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string Name)?>(
            new CommandDefinition(
                "SELECT id, code, name FROM employee WHERE company_id = @CompanyId AND UPPER(code) = @Code AND is_active AND NOT is_deleted",
                new { CompanyId = companyId, Code = employeeCode }, cancellationToken: ct));
        if (emp is null)
            return ApiErrors.Validation($"employee '{req.EmployeeCode}' is not active.");

        // A given purpose is appended after a dash to the narration used for the document and both
        // lines.
        var narration = $"Staff advance to {emp.Value.Code} {emp.Value.Name}" +
                        (string.IsNullOrWhiteSpace(req.Purpose) ? "" : $" — {req.Purpose.Trim()}");
        // Creating 1460 ahead of the journal means the debit line names an account that exists. An
        // existing live 1460 is left untouched.
        await EnsureAccountAsync(conn, companyId, EmployeeAdvanceAccount,
            "Employee Advances", "Employee Advances", "ASSET", "EmployeeAdvance", "1", ct);

        // Employee Advances is debited and the float credited by the same amount, so the cash
        // leaves the float as an amount the employee owes.
        List<DocSubmitLine> jLines =
        [
            new()
            {
                AccountCode = EmployeeAdvanceAccount, Debit = amount, Credit = 0m, Narration = narration
            },
            new()
            {
                AccountCode = fl.Value.AccountCode, Debit = 0m, Credit = amount, Narration = narration
            }
        ];
        // Source PCA marks the journal, so CheckCancelAsync and AfterCancelAsync treat it as an
        // advance issue.
        var request = new DocSubmitRequest
        {
            Lines = jLines,
            Date = req.Date,
            Notes = narration,
            Source = "PCA"
        };
        var (result, fail) = await DocsApi.SubmitJournalForInternalAsync(
            "EXP", request, companyId, userId, db, posting, ct);
        if (fail is not null) return fail;

        // The balance starts equal to the amount. A settlement lowers it, and a cancelled
        // settlement recomputes it. The issue doc id links the advance to its journal for cancel
        // handling.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO petty_cash_advance
              (company_id, float_id, employee_id, advance_date, amount, balance, purpose, issue_doc_id, updated_by)
            VALUES
              (@CompanyId, @FloatId, @EmployeeId, COALESCE(@Date::date, talroria_local_today(@CompanyId)), @Amount, @Amount, @Purpose, @DocId, @UserId)
            RETURNING id
            """, new
        {
            CompanyId = companyId,
            FloatId = fl.Value.FloatId,
            EmployeeId = emp.Value.Id,
            req.Date,
            Amount = amount,
            Purpose = string.IsNullOrWhiteSpace(req.Purpose) ? null : req.Purpose.Trim(),
            DocId = result!.DocId,
            UserId = userId
        }, cancellationToken: ct));

        return Results.Ok(new PettyCashAdvanceIssueResult(id, result.DocId, result.DocNo));
    }

    /// <summary>
    /// Settle an advance: a journal debiting the expense lines (each optionally on a job
    /// center) and crediting Employee Advances with their total, tagged with the advance;
    /// the advance's balance drops by the total settled.
    /// </summary>
    public static async Task<IResult> SettleAdvanceAsync(
        Guid id, PettyCashSettleRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PettyCash) is { } gate) return gate;
        // A settlement needs at least one expense line. A null list is refused the same way as an
        // empty one.
        if (req.Lines is null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one settlement line is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The advance row stays locked until the balance update below commits, so settlements of
        // the same advance run one at a time and each one checks the balance the last one left.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Loads the remaining balance, the employee for the narration and the float's branch for
        // the access check.
        var adv = await conn.QuerySingleOrDefaultAsync<(Guid Id, decimal Balance, string EmployeeName, string EmployeeCode, Guid? Branch)?>(
            new CommandDefinition(
                """
                SELECT pa.id, pa.balance, e.name, e.code, f.branch_id
                FROM petty_cash_advance pa
                JOIN employee e ON e.id = pa.employee_id
                JOIN petty_cash_float f ON f.id = pa.float_id
                WHERE pa.id = @Id AND pa.company_id = @CompanyId AND NOT pa.is_deleted
                FOR UPDATE OF pa
                """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (adv is null)
            return ApiErrors.NotFound($"petty cash advance {id} not found.");
        // A balance of zero or below counts as fully settled and takes no more settlements.
        if (adv.Value.Balance <= 0)
            return ApiErrors.Validation("this advance is already fully settled.");
        var user = await scope.UserAsync(ct);
        if (BranchGuard(user, adv.Value.Branch) is { } fenced) return fenced;

        var decimals = await BaseDecimalsAsync(conn, companyId, ct);
        decimal total = 0m;
        var jLines = new List<DocSubmitLine>();
        foreach (var sl in req.Lines)
        {
            // Lines are checked in turn, and the first bad one ends the request before anything is
            // posted. Account codes are trimmed and upper-cased.
            var acc = sl.AccountCode?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(acc))
                return ApiErrors.Validation("each settlement line needs an accountCode.");
            var amount = MoneyMath.Round(sl.Amount, decimals);
            if (amount <= 0)
                return ApiErrors.Validation("each settlement line amount must be greater than zero.");
            total += amount;
            // Job center codes are normalized before the lookup, so ' north east ' becomes
            // 'NORTH-EAST'. A code that normalizes to nothing counts as absent.
            var center = NormalizeJobCenterCode(sl.JobCenterCode);
            if (center is not null)
            {
                // The normalized code must match an active, live job center exactly.
                var centerOk = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    """
                    SELECT EXISTS (SELECT 1 FROM job_center
                                   WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted)
                    """, new { CompanyId = companyId, Code = center }, cancellationToken: ct));
                if (!centerOk)
                    return ApiErrors.Validation($"jobCenterCode '{center}' is not an active job center.");
            }
            jLines.Add(new DocSubmitLine
            {
                AccountCode = acc,
                Debit = amount,
                Credit = 0m,
                Narration = NullIfBlank(sl.Narration),
                JobCenterCode = center
            });
        }
        // The total of the rounded lines is rounded again and must not exceed the remaining
        // balance. Example: on a balance of 300, lines of 120 and 150 give 270 and leave 30, while
        // lines of 200 and 150 give 350 and are refused.
        total = MoneyMath.Round(total, decimals);
        if (total > adv.Value.Balance)
            return ApiErrors.Validation(
                $"settlement total {total.ToString($"F{decimals}")} exceeds the advance's remaining balance {adv.Value.Balance.ToString($"F{decimals}")}.");

        // Given notes replace the default narration. The credit line and the document use this
        // narration, while each debit line keeps its own.
        var narration = NullIfBlank(req.Notes) ??
                        $"Settle advance — {adv.Value.EmployeeCode} {adv.Value.EmployeeName}";
        // A single credit to Employee Advances for the total balances the journal against the
        // expense debits.
        jLines.Add(new DocSubmitLine
        {
            AccountCode = EmployeeAdvanceAccount, Debit = 0m, Credit = total, Narration = narration
        });
        // PettyCashAdvanceId ties the journal to this advance. AfterCancelAsync reads it back from
        // the doc's extra to recompute the balance when this settlement is cancelled.
        var request = new DocSubmitRequest
        {
            Lines = jLines,
            Date = req.Date,
            Notes = narration,
            Source = "PCA_SETTLE",
            PettyCashAdvanceId = id.ToString()
        };
        var (result, fail) = await DocsApi.SubmitJournalForInternalAsync(
            "EXP", request, companyId, userId, db, posting, ct);
        if (fail is not null) return fail;

        // The balance is reduced in SQL from the stored value, and the value after the update is
        // returned for the response.
        var newBalance = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            UPDATE petty_cash_advance
            SET balance = balance - @Total, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId
            RETURNING balance
            """, new { Id = id, CompanyId = companyId, Total = total, UserId = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(CancellationToken.None);

        // The advance is reported as fully settled when the new balance is zero or below.
        return Results.Ok(new PettyCashSettleResult(
            id, result!.DocId, result.DocNo, total, MoneyMath.Round(newBalance, decimals), newBalance <= 0));
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Upper-cases the code, turns every character that is not a letter, digit or dash into a dash,
    /// trims dashes from both ends and collapses runs of dashes. Example: 'a/b  c' becomes 'A-B-C',
    /// and '---' becomes empty and so null.
    /// </summary>
    private static string? NormalizeJobCenterCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var chars = value.Trim().ToUpperInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-')
            .ToArray();
        var normalized = new string(chars).Trim('-');
        // The loop repeats because one Replace pass can leave new pairs: three dashes become two
        // after one pass and one after the next.
        while (normalized.Contains("--", StringComparison.Ordinal))
            normalized = normalized.Replace("--", "-", StringComparison.Ordinal);
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Copies each Dapper row into a new dictionary keyed by the SQL column aliases.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(IEnumerable<dynamic> rows)
    {
        var list = new List<Dictionary<string, object?>>();
        // Dapper's non-generic rows can be cast to IDictionary<string, object?>, and the foreach
        // relies on that cast for every row.
        foreach (IDictionary<string, object?> r in rows)
            list.Add(r.ToDictionary(kv => kv.Key, kv => kv.Value));
        return list;
    }

    /// <summary>
    /// Returns the value only when it is already a boxed decimal. A missing key, null, an int or a
    /// string gives 0, so CheckVoucherAsync does not treat such a line as a credit.
    /// </summary>
    internal static decimal LineDecimal(Dictionary<string, object?> l, string k) =>
        l.TryGetValue(k, out var v) && v is decimal d ? d : 0m;

    /// <summary>A float with its limits, open or being edited (holder fields stay optional).</summary>
    public sealed record FloatSaveRequest(
        string? Code = null,
        string? Name = null,
        string? AccountCode = null,
        string? CustodianCode = null,
        string? BranchCode = null,
        decimal? ImprestAmount = null,
        decimal? ReplenishThreshold = null,
        bool? IsActive = null);

    /// <summary>
    /// The cash count's float lookup. Its property names match the SQL aliases that Dapper maps
    /// onto them.
    /// </summary>
    private sealed record FloatRow
    {
        public Guid FloatId { get; init; }
        public string AccountCode { get; init; } = "";
        public Guid? CustodianId { get; init; }
        public Guid? BranchId { get; init; }
        public bool IsActive { get; init; }
        /// <summary>
        /// Debit minus credit over the float account's live GL entries, or zero when it has none.
        /// </summary>
        public decimal SystemCash { get; init; }
    }

    /// <summary>
    /// The count request. Date is a string that is cast to date in SQL, and a null date means the
    /// company's local today for the count row.
    /// </summary>
    public sealed record CashCountRequest(
        string? FloatCode = null,
        decimal? PhysicalAmount = null,
        string? Date = null,
        string? Notes = null);
}
