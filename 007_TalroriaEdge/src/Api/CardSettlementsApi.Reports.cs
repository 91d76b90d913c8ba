/*
 * Serves the read-only card settlement endpoints: the unsettled pool, a single settlement's
 * detail, the settlement list, and the ageing, fee, variance and clearing reports. Every endpoint
 * first runs Gate on the entitlements, resolves the company from the request scope and opens a
 * connection that it disposes when it returns. The list, detail, fee and variance endpoints have
 * PostgreSQL build the whole JSON document and pass the text through Json. The unsettled and
 * ageing endpoints shape rows from PoolAsync in C#. The unsettled, ageing and clearing endpoints
 * return NotEnabled when the company's settings are switched off.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// Card settlement reconciliation endpoints behind the /reconcile/card page.
public static partial class CardSettlementsApi
{
    /// <summary>
    /// Lists the payments that PoolAsync reports as free for a new settlement. modeId goes to
    /// PoolAsync unchanged, and the cutover date comes from the company settings.
    /// </summary>
    public static async Task<IResult> UnsettledAsync(Guid? modeId, string? asOf, bool? all,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate yields an IResult only when access is refused, so a refused caller gets that result
        // before any database work.
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The settings must be loaded before the Enabled check. The second tuple element is not
        // needed here.
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        // The base currency code and its decimals are passed only to PoolAsync.
        var (cur, dec) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);

        var (rows, fcy) = await PoolAsync(conn, companyId, modeId, settings.CutoverDate,
            PoolScope.FreeForNewSettlement, cur, dec, ct);

        // This lookup does not filter on is_deleted, so a row whose mode was soft-deleted still
        // gets that mode's code.
        var modeCodes = (await conn.QueryAsync<(Guid Id, string Code)>(new CommandDefinition(
            "SELECT id, code FROM payment_mode WHERE company_id = @CompanyId",
            new { CompanyId = companyId }, cancellationToken: ct)))
            .ToDictionary(x => x.Id, x => x.Code);
        // daysOld counts from the server's local date. A receipt dated three days before today
        // gets daysOld 3, and one dated today gets 0.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var result = rows.Select(r => new
        {
            paymentId = r.PaymentId, docId = r.DocId, docNo = r.DocNo, docType = r.DocType,
            date = r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            refNo = r.RefNo, customer = r.PartyName, booked = r.Booked,
            daysOld = today.DayNumber - r.Date.DayNumber,
            modeCode = modeCodes.GetValueOrDefault(r.ModeId),
        }).ToList();
        // total is the sum of Booked over every pool row. fcy comes from PoolAsync and is returned
        // as it is.
        return Results.Ok(new { rows = result, total = rows.Sum(r => r.Booked), fcy });
    }

    public static async Task<IResult> GetOneAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Unlike the unsettled endpoint, the detail endpoint does not check whether settlements
        // are enabled.
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null result covers every case where the query finds no row, and each of those cases
        // becomes a 404.
        var json = await LoadDetailJsonAsync(conn, companyId, id, ct);
        return json is null
            ? ApiErrors.NotFound($"Card settlement {id} not found.")
            : Json(json);
    }

    /// The raw-JSON detail builder used by GET /api/card-settlements/{id}. Null when the settlement is absent,
    /// another company's, or deleted. bankReconciled/bankGlEntryId look through the settlement's GL voucher;
    /// unmatchedLines counts the live SALE/REFUND lines that are not matched.
    internal static async Task<string?> LoadDetailJsonAsync(NpgsqlConnection conn, Guid companyId, Guid id,
        CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        // The inner join on payment_mode means a settlement without a matching mode row returns no
        // row. The left join on doc keeps unposted settlements, which then have a null journalNo.
        // bankGlEntryId takes the lowest entry_no among the non-reversal debit entries on the
        // settlement's bank GL account. lines uses the same live and not-deleted filter as
        // unmatchedLines, but it includes every kind. COALESCE turns the result into an empty
        // array when there are no lines.
        const string sql = """
SELECT jsonb_build_object(
  'id', cs.id, 'settlementNo', cs.settlement_no, 'status', cs.status, 'source', cs.source,
  'paymentModeId', cs.payment_mode_id, 'paymentModeCode', pm.code, 'paymentModeName', pm.name, 'profileId', cs.profile_id,
  'acquirerPartyId', cs.acquirer_party_id, 'bankGlCode', cs.bank_gl_code, 'clearingGlCode', cs.clearing_gl_code,
  'statementRef', cs.statement_ref, 'statementDate', cs.statement_date, 'valueDate', cs.value_date,
  'periodFrom', cs.period_from, 'periodTo', cs.period_to, 'currency', cs.currency,
  'gross', cs.gross_amount, 'refund', cs.refund_amount, 'fee', cs.fee_amount, 'feeVat', cs.fee_vat_amount,
  'chargeback', cs.chargeback_amount, 'otherDeduction', cs.other_deduction_amount, 'net', cs.net_amount,
  'expectedFee', cs.expected_fee, 'feeVariance', cs.fee_variance, 'differenceAmount', cs.difference_amount,
  'differenceAccount', cs.difference_account, 'differenceReason', cs.difference_reason, 'varianceReason', cs.variance_reason, 'acquirerInvoiceNo', cs.acquirer_invoice_no,
  'vatClaimed', cs.vat_claimed, 'docId', cs.doc_id, 'journalNo', jd.doc_no, 'postedAt', cs.posted_at,
  'cancelledAt', cs.cancelled_at, 'cancelReason', cs.cancel_reason, 'notes', cs.notes, 'createdAt', cs.created_at,
  'bankReconciled', EXISTS (SELECT 1 FROM bank_recon_entry b JOIN gl_entry g ON g.id = b.gl_entry_id
                             WHERE g.doc_id = cs.doc_id AND NOT b.is_deleted AND NOT g.is_deleted),
  'bankGlEntryId', (SELECT g.id FROM gl_entry g JOIN account a ON a.id = g.account_id
                     WHERE g.doc_id = cs.doc_id AND a.code = cs.bank_gl_code AND g.debit > 0 AND NOT g.is_reversal AND NOT g.is_deleted ORDER BY g.entry_no LIMIT 1),
  'unmatchedLines', (SELECT count(*) FROM card_settlement_line l WHERE l.settlement_id = cs.id AND l.is_live AND NOT l.is_deleted AND l.kind IN ('SALE','REFUND')
                      AND l.match_status NOT IN ('MATCHED_AUTO','MATCHED_MANUAL')),
  'lines', (SELECT COALESCE(jsonb_agg(jsonb_build_object(
      'id', l.id, 'lineNo', l.line_no, 'kind', l.kind, 'txnDate', l.txn_date, 'authCode', l.auth_code, 'batchNo', l.batch_no,
      'terminalId', l.terminal_id, 'scheme', l.card_scheme, 'cardType', l.card_type, 'origin', l.origin,
      'gross', l.gross, 'fee', l.fee, 'feeVat', l.fee_vat, 'net', l.net, 'expectedFee', l.expected_fee,
      'docPaymentId', l.doc_payment_id, 'docId', l.doc_id, 'docNo', l.doc_no_snapshot, 'bookedAmount', l.booked_amount,
      'matchStatus', l.match_status, 'matchRule', l.match_rule, 'suggested', l.raw->'suggested') ORDER BY l.line_no), '[]'::jsonb)
      FROM card_settlement_line l WHERE l.settlement_id = cs.id AND l.is_live AND NOT l.is_deleted)
)::text
FROM card_settlement cs
JOIN payment_mode pm ON pm.id = cs.payment_mode_id
LEFT JOIN doc jd ON jd.id = cs.doc_id
WHERE cs.id = @Id AND cs.company_id = @CompanyId AND NOT cs.is_deleted
""";
        // The optional transaction lets a caller that is already inside a transaction read rows it
        // has written but not yet committed.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
    }

    /// The /reconcile/card list: settlement documents, filters on status / payment mode / statement date range,
    /// summary columns only (the per-line detail lives in the detail endpoint above).
    public static async Task<IResult> ListAsync(string? status, Guid? modeId, string? from, string? to, int? limit,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The list has no settings Enabled check, so it answers even when the feature is off.
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The inner query orders and limits the rows. jsonb_agg then orders them again, because
        // aggregating over a subquery does not keep its row order. The dates render as ISO text,
        // so sorting them as text is also chronological. Each null parameter turns its filter off.
        // The explicit casts let PostgreSQL type a parameter that is sent as null.
        const string sql = """
SELECT COALESCE(jsonb_agg(row ORDER BY (row->>'statementDate') DESC, (row->>'settlementNo') DESC), '[]'::jsonb)::text FROM (
  SELECT jsonb_build_object(
    'id', cs.id, 'settlementNo', cs.settlement_no, 'status', cs.status, 'source', cs.source, 'paymentModeCode', pm.code,
    'statementRef', cs.statement_ref, 'statementDate', cs.statement_date, 'valueDate', cs.value_date,
    'gross', cs.gross_amount, 'refund', cs.refund_amount, 'fee', cs.fee_amount, 'feeVat', cs.fee_vat_amount, 'net', cs.net_amount,
    'chargeback', cs.chargeback_amount, 'expectedFee', cs.expected_fee, 'feeVariance', cs.fee_variance, 'differenceAmount', cs.difference_amount,
    'journalNo', jd.doc_no, 'docId', cs.doc_id,
    'bankReconciled', EXISTS (SELECT 1 FROM bank_recon_entry b JOIN gl_entry g ON g.id = b.gl_entry_id WHERE g.doc_id = cs.doc_id AND NOT b.is_deleted AND NOT g.is_deleted)
  ) AS row
  FROM card_settlement cs
  JOIN payment_mode pm ON pm.id = cs.payment_mode_id
  LEFT JOIN doc jd ON jd.id = cs.doc_id
  WHERE cs.company_id = @CompanyId AND NOT cs.is_deleted
    AND (@Status::text IS NULL OR cs.status = @Status)
    AND (@ModeId::uuid IS NULL OR cs.payment_mode_id = @ModeId)
    AND (@From::date IS NULL OR cs.statement_date >= @From::date)
    AND (@To::date IS NULL OR cs.statement_date <= @To::date)
  ORDER BY cs.statement_date DESC, cs.settlement_no DESC
  LIMIT @Limit) x
""";
        // The status is trimmed and upper-cased, so " posted" matches POSTED. from and to stay
        // strings and are cast to date in SQL, where a malformed value fails the cast. The limit
        // works as follows: null gives 200, 0 gives 1 and 5000 gives 1000.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant(),
            ModeId = modeId,
            From = string.IsNullOrWhiteSpace(from) ? null : from,
            To = string.IsNullOrWhiteSpace(to) ? null : to,
            Limit = Math.Clamp(limit ?? 200, 1, 1000),
        }, cancellationToken: ct));
        return Json(json);
    }

    /// The lag report: for every payment mode with a profile, the card receipts not yet covered by a
    /// posted settlement, aged against the profile's lag days into lateness buckets.
    public static async Task<IResult> AgeingReportAsync(string? asOf, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        var (cur, dec) = await SystemJournal.BaseCurrencyAsync(conn, companyId, ct);
        // A missing or malformed asOf falls back to the server's local date. Only the exact
        // yyyy-MM-dd form is accepted.
        var day = DateOnly.TryParseExact(asOf, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : DateOnly.FromDateTime(DateTime.Today);

        // Soft-deleted modes are left out of this report.
        var modes = await conn.QueryAsync<(Guid Id, string Code, string Name)>(new CommandDefinition(
            "SELECT id, code, name FROM payment_mode WHERE company_id = @CompanyId AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));
        var result = new List<object>();
        var detail = new List<object>();
        foreach (var mode in modes)
        {
            // A mode with no profile for its code is skipped entirely and does not appear in modes
            // or rows.
            var profile = settings.ProfileForMode(mode.Code);
            if (profile is null) continue;
            // The as-of day is passed as upTo, and the pool scope here is
            // UnsettledByPostedSettlement, not the free-for-new-settlement scope used by the
            // unsettled list.
            var (rows, _) = await PoolAsync(conn, companyId, mode.Id, settings.CutoverDate,
                PoolScope.UnsettledByPostedSettlement, cur, dec, ct,
                upTo: day);
            // The bucket indexes follow the order of the labels array in the response.
            var buckets = new decimal[5]; // on time, +1..3, +4..7, +8..14, 15+
            foreach (var r in rows)
            {
                // The days are counted from the receipt date to the as-of day. For example, with
                // LagDays 2, a receipt that is 6 days old has late 4 and lands in bucket 2 (4-7
                // days). A receipt that is 2 days old has late 0 and lands in bucket 0.
                var age = day.DayNumber - r.Date.DayNumber;
                var late = age - profile.LagDays; // <= 0 means within normal lag
                var bucket = late <= 0 ? 0 : late <= 3 ? 1 : late <= 7 ? 2 : late <= 14 ? 3 : 4;
                buckets[bucket] += r.Booked;
                // The detail rows from all modes are collected into one flat list, and each row is
                // tagged with its mode code. lateDays is clamped at zero, while daysOld keeps the
                // raw age.
                detail.Add(new
                {
                    modeCode = mode.Code, paymentId = r.PaymentId, docId = r.DocId, docNo = r.DocNo,
                    date = r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), refNo = r.RefNo,
                    booked = r.Booked, daysOld = age, lateDays = Math.Max(0, late), bucket,
                });
            }
            // count and total cover the same rows as buckets, so the five bucket amounts add up to
            // total.
            result.Add(new
            {
                modeCode = mode.Code, modeName = mode.Name, lagDays = profile.LagDays, count = rows.Count,
                total = rows.Sum(r => r.Booked),
                buckets,
            });
        }
        // The labels are given in bucket order, so a client can index them with each row's bucket
        // number.
        return Results.Ok(new
        {
            asOf = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            labels = new[] { "Within normal lag", "1-3 days late", "4-7 days late", "8-14 days late", "15+ days late" },
            modes = result, rows = detail,
        });
    }

    /// Monthly fee report: posted settlements grouped by statement month, payment mode and acquirer.
    public static async Task<IResult> FeesReportAsync(string? from, string? to, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only POSTED settlements are counted, and they are grouped by statement month, mode code
        // and acquirer name. A missing acquirer groups as an empty string. feeVariance is
        // recomputed from the summed amounts rather than read from the stored column. As an
        // example, gross 1000, refund 100 and fee 18 give an effectiveRatePct of 2.0000. When
        // gross minus refund is zero or less, the rate is 0, so the query never divides by zero.
        const string sql = """
SELECT COALESCE(jsonb_agg(jsonb_build_object(
  'month', x.month, 'modeCode', x.code, 'acquirer', x.acquirer, 'settlements', x.n,
  'gross', x.gross, 'refund', x.refund, 'fee', x.fee, 'feeVat', x.fee_vat, 'net', x.net,
  'expectedFee', x.expected, 'feeVariance', x.fee - x.expected,
  'effectiveRatePct', CASE WHEN x.gross - x.refund > 0 THEN round(x.fee * 100 / (x.gross - x.refund), 4) ELSE 0 END
) ORDER BY x.month DESC, x.code), '[]'::jsonb)::text
FROM (
  SELECT to_char(cs.statement_date, 'YYYY-MM') AS month, pm.code, COALESCE(pa.name, '') AS acquirer, count(*) AS n,
         sum(cs.gross_amount) AS gross, sum(cs.refund_amount) AS refund, sum(cs.fee_amount) AS fee, sum(cs.fee_vat_amount) AS fee_vat,
         sum(cs.net_amount) AS net, sum(cs.expected_fee) AS expected
  FROM card_settlement cs
  JOIN payment_mode pm ON pm.id = cs.payment_mode_id
  LEFT JOIN party pa ON pa.id = cs.acquirer_party_id
  WHERE cs.company_id = @CompanyId AND cs.status = 'POSTED' AND NOT cs.is_deleted
    AND (@From::date IS NULL OR cs.statement_date >= @From::date) AND (@To::date IS NULL OR cs.statement_date <= @To::date)
  GROUP BY 1, 2, 3) x
""";
        // Blank from or to values become null and disable that bound, just as in the list
        // endpoint.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql,
            new { CompanyId = companyId, From = string.IsNullOrWhiteSpace(from) ? null : from, To = string.IsNullOrWhiteSpace(to) ? null : to },
            cancellationToken: ct));
        return Json(json);
    }

    /// Merchant-fee variance: matched or posted settlements whose fee differs from the expected fee or that
    /// carry a difference amount, flagged as outside when beyond the configured tolerance.
    public static async Task<IResult> VarianceReportAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The settings are read only for the fee tolerances, and this report does not check
        // Enabled.
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        // A row is outside when its absolute fee variance exceeds FeeAbs and also exceeds FeePct
        // percent of the expected fee, or when any difference amount exists. With FeeAbs 1, FeePct
        // 5 and expected fee 100, a variance of 6 is outside because 600 > 500. A variance of 4 is
        // inside because 400 is not over 500. When the expected fee is 0, only the absolute test
        // applies. Outside rows sort first.
        const string sql = """
SELECT COALESCE(jsonb_agg(row ORDER BY (row->>'outside')::boolean DESC, (row->>'statementDate') DESC), '[]'::jsonb)::text FROM (
  SELECT jsonb_build_object('id', cs.id, 'settlementNo', cs.settlement_no, 'status', cs.status, 'paymentModeCode', pm.code, 'statementDate', cs.statement_date,
    'fee', cs.fee_amount, 'expectedFee', cs.expected_fee, 'feeVariance', cs.fee_variance, 'differenceAmount', cs.difference_amount,
    'varianceReason', cs.variance_reason, 'differenceReason', cs.difference_reason,
    'outside', (abs(cs.fee_variance) > @FeeAbs AND (cs.expected_fee = 0 OR abs(cs.fee_variance) * 100 > cs.expected_fee * @FeePct)) OR cs.difference_amount <> 0) AS row
  FROM card_settlement cs JOIN payment_mode pm ON pm.id = cs.payment_mode_id
  WHERE cs.company_id = @CompanyId AND cs.status IN ('MATCHED','POSTED') AND NOT cs.is_deleted AND (cs.fee_variance <> 0 OR cs.difference_amount <> 0)) x
""";
        // The SQL classifies with the configured fee tolerances.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql,
            new { CompanyId = companyId, settings.Tolerance.FeeAbs, settings.Tolerance.FeePct }, cancellationToken: ct));
        // The raw JSON text is passed straight through, and an empty match gives [].
        return Json(json);
    }

    /// Clearing tie-out: the clearing ties per payment mode, together with the cutover date.
    public static async Task<IResult> ClearingReportAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        // The cutover is null in the response when the settings have no cutover date.
        var cutoverText = settings.CutoverDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // ClearingTiesAsync receives only the company, so the ties do not depend on the cutover
        // shown next to them.
        var ties = await ClearingTiesAsync(conn, companyId, ct);
        return Results.Ok(new { cutover = cutoverText, ties });
    }
}
