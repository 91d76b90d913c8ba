/*
 * Serves read-only report queries for post-dated cheques, POS shifts, payslips and master
 * registers. Each handler checks a feature entitlement, validates its query strings, resolves the
 * company from the request scope, then runs one parameterised SQL query on a freshly opened
 * connection from the data source. The cheque, shift and payroll handlers also ask
 * EffectiveBranchCodesAsync for the caller's branch scope on that same connection. They return its
 * denial result unchanged and treat a null code list as no branch filter. Query rows pass through
 * ReportRows and come back as an object with a single rows property. ShapeVatRowsAsync is a
 * separate post-query step that rebuilds VAT amendment rows through AmendTrail and then overlays
 * garage job references.
 */
namespace Talroria.Edge.Api;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Reports;

/// <summary>Read-only report endpoints that have no supporting service.</summary>
internal static partial class ReportsApi
{
    /// <summary>Shared post-query step of the VAT 201 posting amendment trails (both detail reports): collapse each
    /// document's UNAMENDED postings to the latest and annotate from the amendment links.</summary>
    private static async Task<List<Dictionary<string, object>>> ShapeVatRowsAsync(
        NpgsqlConnection conn, Guid companyId,
        List<Dictionary<string, object>> source, bool history, CancellationToken ct)
    {
        // Each source row must carry docId as a Guid, postedAt as a DateTime and rowKey as a
        // string, since the direct casts throw on any other type or on null. Taxable and vat go
        // through Convert.ToDecimal so any numeric column type is accepted. The list keeps source
        // order, which matters because each shaped item later points back into source by index.
        List<AmendTrail.Row> trail = source.Select(r => new AmendTrail.Row(
            (Guid)r["docId"], (DateTime)r["postedAt"], null,
            (string)r["rowKey"], Convert.ToDecimal(r["taxable"]), Convert.ToDecimal(r["vat"]))).ToList();
        // Amendment facts are loaded for every document id in the trail, one batch for the whole
        // result rather than one query per row.
        var facts = await AmendTrail.LoadAsync(conn, trail.Select(r => r.DocId), ct);
        // Shape decides which rows survive, which are marked collapsed and what posting labels
        // they get; the history flag is passed straight through to it.
        List<AmendTrail.Item> items = AmendTrail.Shape(trail, facts, history);
        // Garage references are fetched once for all documents and later read per row through
        // GarageDocRefs.Of, so the loop below makes no further database calls.
        IReadOnlyDictionary<Guid, Garage.GarageDocRefs.Refs> garage =
            await Garage.GarageDocRefs.ForDocsAsync(conn, companyId, trail.Select(r => r.DocId), ct);

        // One output row is built per shaped item, not per source row, so the result length
        // follows Shape and can differ from the input.
        var result = new List<Dictionary<string, object>>(items.Count);
        foreach (AmendTrail.Item item in items)
        {
            // item.Row is an index into source; copying the dictionary keeps the caller's rows
            // unmodified while the copy is trimmed and annotated.
            var out_ = new Dictionary<string, object>(source[item.Row]);
            // The garage lookup must happen before the loop below strips docId, otherwise the key
            // would already be gone.
            Garage.GarageDocRefs.Refs g = Garage.GarageDocRefs.Of(garage, (Guid)out_["docId"]);
            // These three keys only drive the trail shaping and garage lookup, so they are dropped
            // from what the report returns.
            foreach (string k in new[] { "docId", "postedAt", "rowKey" })
            {
                // Removing an absent key simply returns false, so rows that never had one of these
                // keys are not an error.
                out_.Remove(k);
            }

            // Zero a collapsed row's movement: collapsed history/superseded facts display and total zero.
            if (item.Collapsed)
            {
                // Zeroing here means a sum over the returned rows counts only non-collapsed
                // movements. For example, postings of 100 and then 120 for one document total 120,
                // not 220, if the first is collapsed.
                out_["taxable"] = 0m;
                out_["vat"] = 0m;
            }

            // Job number, plate and VIN come from whatever GarageDocRefs.Of returned for this
            // document, so they are set on every row, garage-linked or not.
            out_["jobNo"] = g.JobNo;
            out_["plate"] = g.Plate;
            out_["vin"] = g.Vin;
            // Posting, sequence and number come straight from the shaped item; their meaning is
            // owned by AmendTrail.
            out_["posting"] = item.Posting;
            out_["postingSeq"] = item.Seq;
            out_["postingNo"] = item.No;
            // The previous taxable and VAT figures are exposed only on collapsed rows, beside the
            // zeroed amounts; every other row gets null in both fields.
            out_["wasTaxable"] = item.Collapsed ? item.WasA : null;
            out_["wasVat"] = item.Collapsed ? item.WasB : null;
            result.Add(out_);
        }

        // Rows come back in Shape's item order, not necessarily in the order of the source list.
        return result;
    }

    /// <summary>Post-dated cheques register by status/direction; optional branch scope;
    /// explicit dueDate range.</summary>
    public static async Task<IResult> PdcLedgerAsync(string? from, string? to, string? direction,
        string? status, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement gate runs before any parsing, so an unentitled caller gets the denial
        // even when the query string is also invalid.
        if (ApiErrors.FeatureGate(ent, Feature.ReportsDetail) is { } deny)
        {
            return deny;
        }

        // Both ends of the due-date range are mandatory, and the range is inclusive on both sides
        // through the BETWEEN below.
        if (!TryRequiredDate(from, out DateOnly fromDate))
        {
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        }

        if (!TryRequiredDate(to, out DateOnly toDate))
        {
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        }

        // An empty or absent list yields a zero-length array, which below means no direction
        // filter rather than no rows; any value outside PdcDirections rejects the whole request.
        if (!TryCsvAllowed(direction, PdcDirections, out string[] directions))
        {
            return ApiErrors.Validation("direction contains an unsupported PDC direction.");
        }

        if (!TryCsvAllowed(status, PdcStatuses, out string[] statuses))
        {
            return ApiErrors.Validation("status contains an unsupported PDC status.");
        }

        // The filter list holds only fixed SQL fragments; every request value travels as a bound
        // parameter, so joining them cannot inject user text.
        Guid companyId = await scope.CompanyIdAsync(ct);
        var where = new List<string>
        {
            "pdc.company_id = @CompanyId",
            "NOT pdc.is_deleted",
            "pdc.due_date BETWEEN @From::date AND @To::date",
        };
        // The filter is added only when values were supplied, because ANY over an empty array
        // would match no cheque at all.
        if (directions.Length > 0)
        {
            where.Add("pdc.direction = ANY(@Directions)");
        }

        if (statuses.Length > 0)
        {
            where.Add("pdc.status = ANY(@Statuses)");
        }

        // The connection is opened before the branch check because EffectiveBranchCodesAsync runs
        // its own lookup on it.
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        (string[]? branchCodes, IResult? denied) =
            await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denied is not null)
        {
            return denied;
        }

        // Under branch scope a cheque's branch is its source document's branch, falling back to
        // its clearance document's. A cheque linked to neither yields NULL and is excluded,
        // because NULL IN (...) is never true.
        if (branchCodes is not null)
        {
            where.Add("COALESCE(src.branch_id, clr.branch_id) IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[]))");
        }

        // Left joins keep cheques that lack a party or either linked document, with COALESCE
        // turning the missing codes and names into empty strings. Dates and timestamps are cast to
        // text so they reach the client as strings.
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT pdc.direction AS \"direction\", pdc.status AS \"status\", pdc.due_date::text AS \"dueDate\",\r\n" +
            "       pdc.cheque_no AS \"chequeNo\", COALESCE(p.code, '') AS \"partyCode\",\r\n" +
            "       COALESCE(p.name, '') AS \"partyName\", COALESCE(pdc.bank, '') AS \"bank\",\r\n" +
            "       pdc.amount AS \"amount\", COALESCE(src.doc_type, '') AS \"sourceDocType\",\r\n" +
            "       COALESCE(src.doc_no, '') AS \"sourceDocNo\",\r\n" +
            "       COALESCE(clr.doc_type, '') AS \"clearanceDocType\",\r\n" +
            "       COALESCE(clr.doc_no, '') AS \"clearanceDocNo\", pdc.deposited_at::text AS \"depositedAt\",\r\n" +
            "       pdc.cleared_at::text AS \"clearedAt\",\r\n" +
            "       pdc.bounced_at::text AS \"bouncedAt\", pdc.cancelled_at::text AS \"cancelledAt\",\r\n" +
            "       COALESCE(pdc.notes, '') AS \"notes\"\r\n" +
            "FROM pdc\r\n" +
            "LEFT JOIN party p ON p.id = pdc.party_id\r\n" +
            "LEFT JOIN doc src ON src.id = pdc.doc_id\r\n" +
            "LEFT JOIN doc clr ON clr.id = pdc.clearance_doc_id\r\n" +
            "WHERE " + string.Join(" AND ", where) + "\r\n" +
            "ORDER BY pdc.due_date, pdc.direction, pdc.cheque_no",
            new
            {
                CompanyId = companyId,
                From = Iso(fromDate),
                To = Iso(toDate),
                Directions = directions,
                Statuses = statuses,
                BranchCodes = branchCodes,
            }, cancellationToken: ct));
        // Rows are ordered by due date, then direction, then cheque number, so cheques due on the
        // same day stay grouped by direction.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>POS shift/Z register and derived cash drawer. COALESCE defensible for computed or
    /// user-entered shift fields: missing totals and teller counts are true zero/blank at this boundary.</summary>
    public static async Task<IResult> PosShiftsReportAsync(string? from, string? to, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // POS shifts use their own feature flag, not the detail-report one used by the cheque and
        // payroll reports.
        if (ApiErrors.FeatureGate(ent, Feature.PosReports) is { } deny)
        {
            return deny;
        }

        if (!TryRequiredDate(from, out DateOnly fromDate))
        {
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        }

        if (!TryRequiredDate(to, out DateOnly toDate))
        {
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        }

        // There is no further validation after the dates; an open shift is included and reported
        // with status OPEN.
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        (string[]? branchCodes, IResult? denied) =
            await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        // A denial here ends the request before any shift is read. A null code list passes the
        // SQL's IS NULL test and returns every branch of the company.
        if (denied is not null)
        {
            return denied;
        }

        // Each lateral subquery aggregates without GROUP BY, so it always yields exactly one row
        // and ON true keeps every shift. SUM over no rows is NULL, hence the COALESCEs. Net
        // figures are derived in SQL: gross 1000 and returns 150 give netSales 850, and cash 600
        // with cash refunds 50 give netCash 550. Shifts are selected by the calendar day they
        // opened and listed newest first. Under branch scope a shift with no branch_id is
        // excluded.
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT s.terminal AS \"terminal\", s.opened_at::text AS \"openedAt\", s.closed_at::text AS \"closedAt\",\r\n" +
            "       CASE WHEN s.closed_at IS NULL THEN 'OPEN' ELSE 'CLOSED' END AS \"status\",\r\n" +
            "       s.opening_float AS \"openingFloat\", COALESCE(s.declared_cash, 0) AS \"declaredCash\",\r\n" +
            "       COALESCE(s.counted_cash, 0) AS \"countedCash\", COALESCE(s.over_short, 0) AS \"overShort\",\r\n" +
            "       COALESCE(sa.sale_count, 0) AS \"saleCount\", COALESCE(sa.gross_sales, 0) AS \"grossSales\",\r\n" +
            "       COALESCE(rt.return_count, 0) AS \"returnCount\", COALESCE(rt.returns_total, 0) AS \"returnsTotal\",\r\n" +
            "       COALESCE(sa.gross_sales, 0) - COALESCE(rt.returns_total, 0) AS \"netSales\",\r\n" +
            "       COALESCE(tn.cash_total, 0) AS \"cashTotal\", COALESCE(rt.cash_refunds, 0) AS \"cashRefunds\",\r\n" +
            "       COALESCE(tn.cash_total, 0) - COALESCE(rt.cash_refunds, 0) AS \"netCash\",\r\n" +
            "       COALESCE(tn.card_total, 0) AS \"cardTotal\", COALESCE(tn.bank_total, 0) AS \"bankTotal\"\r\n" +
            "FROM pos_shift s\r\n" +
            "-- The same posted documents the Z report counts (PosApi.AggregateShiftAsync): POS sales in SUBMITTED/AMENDED only, so\r\n" +
            "-- a cancelled (or the cancelled original of an amended) sale drops out; tenders summed on their own so a split tender\r\n" +
            "-- cannot count its sale twice; POS refunds (SR stamped with the shift, posAction RETURN) reported beside the sales.\r\n" +
            "LEFT JOIN LATERAL (\r\n" +
            "    SELECT COUNT(*) AS sale_count, SUM(d.grand_total) AS gross_sales\r\n" +
            "    FROM doc d\r\n" +
            "    WHERE d.company_id = s.company_id AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED', 'AMENDED')\r\n" +
            "      AND NOT d.is_deleted AND d.extra->>'shiftId' = s.id::text\r\n" +
            ") sa ON true\r\n" +
            "LEFT JOIN LATERAL (\r\n" +
            "    SELECT SUM(CASE WHEN pay.mode = 'CASH' THEN pay.amount ELSE 0 END) AS cash_total,\r\n" +
            "           SUM(CASE WHEN pay.mode = 'CARD' THEN pay.amount ELSE 0 END) AS card_total,\r\n" +
            "           SUM(CASE WHEN pay.mode = 'BANK' THEN pay.amount ELSE 0 END) AS bank_total\r\n" +
            "    FROM doc_payment pay\r\n" +
            "    JOIN doc d ON d.id = pay.doc_id\r\n" +
            "    WHERE d.company_id = s.company_id AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED', 'AMENDED')\r\n" +
            "      AND NOT d.is_deleted AND NOT pay.is_deleted AND d.extra->>'shiftId' = s.id::text\r\n" +
            ") tn ON true\r\n" +
            "LEFT JOIN LATERAL (\r\n" +
            "    SELECT COUNT(*) AS return_count, SUM(d.grand_total) AS returns_total,\r\n" +
            "           SUM((SELECT SUM(pay.amount) FROM doc_payment pay\r\n" +
            "                WHERE pay.doc_id = d.id AND NOT pay.is_deleted AND pay.mode = 'CASH')) AS cash_refunds\r\n" +
            "    FROM doc d\r\n" +
            "    WHERE d.company_id = s.company_id AND d.doc_type = 'SR' AND d.status IN ('SUBMITTED', 'AMENDED')\r\n" +
            "      AND NOT d.is_deleted AND d.extra->>'shiftId' = s.id::text AND d.extra->>'posAction' = 'RETURN'\r\n" +
            ") rt ON true\r\n" +
            "WHERE s.company_id = @CompanyId AND NOT s.is_deleted\r\n" +
            "  AND s.opened_at::date BETWEEN @From::date AND @To::date\r\n" +
            "  AND (@BranchCodes::text[] IS NULL\r\n" +
            "       OR s.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))\r\n" +
            "ORDER BY s.opened_at DESC, s.terminal",
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchCodes = branchCodes },
            cancellationToken: ct));
        // Counts and totals arrive as zeros rather than nulls, so the client can sum columns
        // without null checks.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>Payroll payslips with the WPS handoff file's person fields; optional one-period/entity filter.</summary>
    public static async Task<IResult> PayrollReportAsync(string? period, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Payroll reuses the detail-report feature, so one entitlement controls both it and the
        // cheque ledger.
        if (ApiErrors.FeatureGate(ent, Feature.ReportsDetail) is { } deny)
        {
            return deny;
        }

        // A null, empty or whitespace period means all periods; otherwise it is trimmed, must be
        // seven characters long with a dash at index four, and is then matched against run.period
        // by plain string equality.
        string? p = string.IsNullOrWhiteSpace(period) ? null : period.Trim();
        if (p is not null && (p.Length != 7 || p[4] != '-'))
        {
            return ApiErrors.Validation("period must be YYYY-MM.");
        }

        // The company is resolved before the connection opens; a missing period never reaches the
        // SQL as text and is sent as a null parameter instead.
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        (string[]? branchCodes, IResult? denied) =
            await EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (denied is not null)
        {
            return denied;
        }

        // Runs without a branch still appear with an empty branchCode when unscoped. Under branch
        // scope their NULL b.code fails ANY, so they drop out. Deleted payslips and employees are
        // removed in the joins. Ordering by period text descending lists the latest periods first,
        // because YYYY-MM strings sort in time order.
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT r.period AS \"period\", r.status AS \"status\", COALESCE(b.code, '') AS \"branchCode\",\r\n" +
            "       e.code AS \"employeeCode\", e.name AS \"employeeName\", COALESCE(e.iban, '') AS \"iban\",\r\n" +
            "       ps.gross AS \"gross\", ps.deductions AS \"deductions\", ps.net AS \"net\",\r\n" +
            "       ps.wps_included AS \"wpsIncluded\"\r\n" +
            "FROM payroll_run r\r\n" +
            "JOIN payslip ps ON ps.run_id = r.id AND NOT ps.is_deleted\r\n" +
            "JOIN employee e ON e.id = ps.employee_id AND NOT e.is_deleted\r\n" +
            "LEFT JOIN branch b ON b.id = r.branch_id\r\n" +
            "WHERE r.company_id = @CompanyId AND NOT r.is_deleted\r\n" +
            "  AND (@Period IS NULL OR r.period = @Period)\r\n" +
            "  AND (@BranchCodes::text[] IS NULL OR b.code = ANY(@BranchCodes::text[]))\r\n" +
            "ORDER BY r.period DESC, e.code",
            new { CompanyId = companyId, Period = p, BranchCodes = branchCodes }, cancellationToken: ct));
        // Each row is one payslip, repeating its run's period, status and branch on every employee
        // line.
        return Results.Ok(new { rows = ReportRows(rows) });
    }

    /// <summary>One master register per entity (items/parties/accounts/warehouses/tax-codes/payment-modes/employees
    /// and the smaller lookup masters); `active` is the read-side name for `is_active`.</summary>
    public static async Task<IResult> MasterListAsync(string? entity, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Master registers use their own ReportsMaster feature and are never branch-scoped;
        // EffectiveBranchCodesAsync is not called here.
        if (ApiErrors.FeatureGate(ent, Feature.ReportsMaster) is { } deny)
        {
            return deny;
        }

        // The entity name is trimmed and lower-cased, so any casing or surrounding spaces selects
        // the same register.
        string? key = entity?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(key))
        {
            return ApiErrors.Validation("entity is required.");
        }

        // Each key maps to a fixed query text, and only CompanyId is bound. The tax-codes and uoms
        // queries have no company condition, so they list every non-deleted row in those tables.
        // Payment modes use an inner join, so a mode whose account_id matches no account is left
        // out.
        Guid companyId = await scope.CompanyIdAsync(ct);
        string sql = key switch
        {
            "items" => "SELECT i.code AS \"code\", i.name AS \"name\", COALESCE(g.name, '') AS \"groupName\",\r\n" +
                       "       COALESCE(b.name, '') AS \"brandName\", COALESCE(c.name, '') AS \"categoryName\",\r\n" +
                       "       COALESCE(u.code, '') AS \"baseUom\", i.item_type AS \"type\", i.is_active AS \"active\"\r\n" +
                       "FROM item i\r\n" +
                       "LEFT JOIN item_group g ON g.id = i.group_id\r\n" +
                       "LEFT JOIN item_brand b ON b.id = i.brand_id\r\n" +
                       "LEFT JOIN item_category c ON c.id = i.category_id\r\n" +
                       "LEFT JOIN uom u ON u.id = i.base_uom\r\n" +
                       "WHERE i.company_id = @CompanyId AND NOT i.is_deleted\r\n" +
                       "ORDER BY i.code",
            "parties" => "SELECT kind AS \"kind\", code AS \"code\", name AS \"name\", COALESCE(trn, '') AS \"trn\",\r\n" +
                         "       type AS \"type\", COALESCE(phone, '') AS \"phone\", COALESCE(email, '') AS \"email\",\r\n" +
                         "       credit_limit AS \"creditLimit\", credit_days AS \"creditDays\", is_active AS \"active\"\r\n" +
                         "FROM party WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY kind, code",
            "accounts" => "SELECT code AS \"code\", name AS \"name\", root AS \"root\", COALESCE(account_type, '') AS \"accountType\",\r\n" +
                          "       is_group AS \"isGroup\", is_system AS \"system\", is_active AS \"active\"\r\n" +
                          "FROM account WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "warehouses" => "SELECT w.code AS \"code\", w.name AS \"name\", COALESCE(b.code, '') AS \"branchCode\",\r\n" +
                            "       w.type AS \"type\", w.allow_negative AS \"allowNegative\", w.rack_enabled AS \"rackEnabled\", w.is_active AS \"active\"\r\n" +
                            "FROM warehouse w LEFT JOIN branch b ON b.id = w.branch_id\r\n" +
                            "WHERE w.company_id = @CompanyId AND NOT w.is_deleted ORDER BY w.code",
            "tax-codes" => "SELECT code AS \"code\", name AS \"name\", rate AS \"rate\", kind AS \"kind\",\r\n" +
                           "       vat_box_sale AS \"saleBox\", vat_box_purchase AS \"purchaseBox\", is_active AS \"active\"\r\n" +
                           "FROM tax_code WHERE NOT is_deleted ORDER BY code",
            "payment-modes" => "SELECT pm.code AS \"code\", pm.name AS \"name\", pm.kind AS \"kind\", a.code AS \"accountCode\",\r\n" +
                               "       pm.opens_drawer AS \"opensDrawer\", pm.requires_ref AS \"requiresRef\", pm.is_active AS \"active\"\r\n" +
                               "FROM payment_mode pm JOIN account a ON a.id = pm.account_id\r\n" +
                               "WHERE pm.company_id = @CompanyId AND NOT pm.is_deleted ORDER BY pm.display_order, pm.code",
            "employees" => "SELECT e.code AS \"code\", e.name AS \"name\", COALESCE(d.name, '') AS \"department\",\r\n" +
                           "       COALESCE(des.title, '') AS \"designation\", COALESCE(e.emirates_id, '') AS \"emiratesId\",\r\n" +
                           "       COALESCE(e.iban, '') AS \"iban\", e.basic AS \"basic\", e.is_active AS \"active\"\r\n" +
                           "FROM employee e\r\n" +
                           "LEFT JOIN department d ON d.id = e.department_id\r\n" +
                           "LEFT JOIN designation des ON des.id = e.designation_id\r\n" +
                           "WHERE e.company_id = @CompanyId AND NOT e.is_deleted ORDER BY e.code",
            "groups" => "SELECT code AS \"code\", name AS \"name\", is_active AS \"active\"\r\n" +
                        "FROM item_group WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "brands" => "SELECT code AS \"code\", name AS \"name\", is_active AS \"active\"\r\n" +
                        "FROM item_brand WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "categories" => "SELECT code AS \"code\", name AS \"name\", display_order AS \"displayOrder\", show_in_pos AS \"showInPos\", is_active AS \"active\"\r\n" +
                            "FROM item_category WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY display_order, code",
            "uoms" => "SELECT code AS \"code\", name AS \"name\", allow_decimals AS \"allowDecimals\", decimals AS \"decimals\", is_active AS \"active\"\r\n" +
                      "FROM uom WHERE NOT is_deleted ORDER BY code",
            "departments" => "SELECT code AS \"code\", name AS \"name\", is_active AS \"active\"\r\n" +
                             "FROM department WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "designations" => "SELECT code AS \"code\", title AS \"name\", COALESCE(department, '') AS \"department\",\r\n" +
                              "       COALESCE(grade, '') AS \"grade\", salary_min AS \"salaryMin\", salary_max AS \"salaryMax\", is_active AS \"active\"\r\n" +
                              "FROM designation WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "cost-centers" => "SELECT code AS \"code\", name AS \"name\", is_active AS \"active\"\r\n" +
                              "FROM cost_center WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "job-centers" => "SELECT code AS \"code\", name AS \"name\", is_active AS \"active\"\r\n" +
                             "FROM job_center WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "project-centers" => "SELECT code AS \"code\", name AS \"name\", is_active AS \"active\"\r\n" +
                                 "FROM project_center WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY code",
            "payment-terms" => "SELECT code AS \"code\", name AS \"name\", days AS \"days\", is_default AS \"default\", is_active AS \"active\"\r\n" +
                               "FROM payment_term WHERE company_id = @CompanyId AND NOT is_deleted ORDER BY days, code",
            _ => "",
        };
        // The empty string is only the switch's fallback for an unknown entity, and it is turned
        // into a validation error before any connection is opened.
        if (sql == "")
        {
            return ApiErrors.Validation("unsupported master entity.");
        }

        // The company id is passed to every query, including the two that never reference it.
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { CompanyId = companyId },
            cancellationToken: ct));
        // Each register keeps its own ORDER BY, such as display order before code for categories
        // and payment modes, and days before code for payment terms.
        return Results.Ok(new { rows = ReportRows(rows) });
    }
}
