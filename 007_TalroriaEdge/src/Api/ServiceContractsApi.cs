/*
 * Serves the billing side of service contracts: a per-contract schedule, a company-wide queue of
 * runs now due, and the release of a billed period. The schedule and the queue both load contracts
 * and their services, expand them into runs through RunsOf, skip runs already recorded in
 * sc_billing by kind and period start, and price the rest through BuildRunLinesAsync with a
 * claimed set that is fresh per contract and shared across its scheduled runs. After the scheduled
 * runs, each adds at most one pending LATE run found by LateRunAsync. BillingDueAsync wraps the
 * queue in an HTTP result with a grand total. BillingReleaseAsync soft-deletes a billing record,
 * its draft invoice and its visit links in one transaction.
 */
using System.Globalization;
using System.Text.Json;
using Npgsql;
using Dapper;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using Dom = Talroria.Edge.Domain.ServiceContractSchedule;

namespace Talroria.Edge.Api;

// Service contracts — the billing side: the schedule, the due queue, generation, and release of an
// undelivered period.

public static partial class ServiceContractsApi
{
    /// <summary>
    /// Projects each line to its quantity and rate and hands the sum to the domain schedule, so
    /// every amount shown here comes from that one function.
    /// </summary>
    private static decimal LinesTotal(IEnumerable<BillLine> lines) =>
        Dom.LinesTotal(lines.Select(l => (l.Qty, l.Rate)));

    // The contract's whole schedule — every run from signature to the end of the term, so next year's
    // invoice is plannable now: each full period is BILLED (linked through sc_billing),
    // DUE (the run is re-derived, exactly as the generator will), or UPCOMING.
    private static async Task<List<Dictionary<string, object?>>> BillingPlanAsync(NpgsqlConnection conn,
        Guid companyId, Guid contractId, DateOnly asOf, CancellationToken ct)
    {
        // When no contract comes back for this company and id, the plan is an empty list rather
        // than an error.
        var contract = (await LoadBillContractsAsync(conn, companyId, contractId, ct)).FirstOrDefault();
        var result = new List<Dictionary<string, object?>>();
        if (contract is null) return result;
        // The left join keeps a billing whose doc row is gone, with its doc fields null; dates are
        // cast to text so they compare directly with Iso strings, and the code below reads the
        // columns under camelCase keys such as periodFrom and docId.
        var billed = await RowsAsync(conn, """
            SELECT b.id, b.kind, b.period_from::text AS period_from, b.period_to::text AS period_to,
                   b.invoice_date::text AS invoice_date, b.visits_done, b.amount, b.doc_id,
                   d.doc_no, d.status AS doc_status, d.is_deleted AS doc_deleted, d.grand_total
            FROM sc_billing b LEFT JOIN doc d ON d.id = b.doc_id
            WHERE b.contract_id = @K AND NOT b.is_deleted ORDER BY b.period_from
            """, new { K = contractId }, ct);
        var services = await LoadBillServicesAsync(conn, contract, ct);
        // One set for the whole plan, passed to each scheduled run's line build in run order, so
        // anything an earlier run adds to it is visible to the runs after it.
        var claimed = new HashSet<Guid>();
        var runs = RunsOf(contract, services);
        foreach (var run in runs)
        {
            var p = run.Period;
            // A run counts as billed only when a billing row has the same period start and the
            // same kind; the search is linear over all billing rows for each run.
            var b = billed.FirstOrDefault(x => (string)x["periodFrom"]! == Iso(p.From) && (string)x["kind"]! == run.Kind);
            var row = new Dictionary<string, object?>
            {
                ["index"] = p.Index + 1,
                ["from"] = Iso(p.From),
                ["to"] = Iso(p.To),
                ["invoiceDate"] = Iso(run.InvoiceDate),
                ["clipped"] = p.Clipped,
                ["closing"] = run.Closing,
                ["late"] = false,
            };
            // A billed run shows the recorded billing amount and doc fields, not a recomputation,
            // so later rate changes do not alter it.
            if (b is not null)
            {
                row["state"] = "BILLED";
                row["billingId"] = b["id"];
                row["docId"] = b["docId"];
                row["docNo"] = b["docNo"];
                row["docStatus"] = b["docStatus"];
                row["amount"] = b["amount"];
                row["grandTotal"] = b["grandTotal"];
                row["visitsDone"] = b["visitsDone"];
            }
            else
            {
                // DUE needs a billable contract and an invoice date on or before asOf; every other
                // unbilled run is UPCOMING, including all runs of a non-billable contract.
                row["state"] = contract.Billable && run.InvoiceDate <= asOf ? "DUE" : "UPCOMING";
                // Lines are taken for due runs, the first three periods (indexes 0 to 2) and the
                // closing run; for example, an upcoming fifth period that is not closing has take
                // false, and it gets an amount only when some service has FIXED basis, otherwise
                // the row carries no amount key.
                var take = (row["state"] as string) == "DUE" || p.Index < 3 || run.Closing;
                if (take || services.Any(s => s.Basis == "FIXED"))
                    row["amount"] = LinesTotal(await BuildRunLinesAsync(conn, contract, run, services, ct, take, null, false, claimed));
            }
            result.Add(row);
        }

        // Backlog billings of an *ended* period — the one run the schedule has no range for.
        var n = result.Count;
        // Billed LATE rows never match a scheduled run above, so they are appended here with
        // indexes continuing after the last scheduled row.
        foreach (var b in billed.Where(x => (string)x["kind"]! == "LATE"))
            result.Add(new Dictionary<string, object?>
            {
                ["index"] = ++n,
                ["from"] = b["periodFrom"],
                ["to"] = b["periodTo"],
                ["invoiceDate"] = b["invoiceDate"],
                ["clipped"] = false,
                ["closing"] = false,
                ["late"] = true,
                ["state"] = "BILLED",
                ["billingId"] = b["id"],
                ["docId"] = b["docId"],
                ["docNo"] = b["docNo"],
                ["docStatus"] = b["docStatus"],
                ["amount"] = b["amount"],
                ["grandTotal"] = b["grandTotal"],
                ["visitsDone"] = b["visitsDone"],
            });
        // Period starts are parsed back from their text form with the invariant culture so the set
        // holds the same (kind, date) pairs LateRunAsync checks against.
        var billedKeys = billed
            .Select(x => ((string)x["kind"]!, DateOnly.Parse((string)x["periodFrom"]!, CultureInfo.InvariantCulture)))
            .ToHashSet();
        var contractMoney = contract.Billable;
        // Only billable contracts look for a pending late run; its from and to are the visit
        // range, its key is kept separately, and its invoice date is asOf itself.
        if (contractMoney && await LateRunAsync(conn, contract, services, runs, billedKeys, asOf, ct) is { } late)
            result.Add(new Dictionary<string, object?>
            {
                ["index"] = ++n,
                ["from"] = Iso(late.VisitFrom),
                ["to"] = Iso(late.VisitTo),
                ["invoiceDate"] = Iso(asOf),
                ["clipped"] = false,
                ["closing"] = false,
                ["late"] = true,
                ["key"] = Iso(late.Key),
                ["visitDates"] = LateDates(late),
                ["state"] = "DUE",
                ["amount"] = LinesTotal(await BuildRunLinesAsync(conn, contract, late, services, ct, take: true)),
            });
        // Order is scheduled runs as RunsOf yields them, then billed LATE rows, then at most one
        // pending late run.
        return result;
    }

    // The due queue — every billable contract's pending runs up to [asOf], each with the amount that
    // generating it now would produce. Runs that resolve to no lines (no agreed rates, no visits yet)
    // still show: "nothing to bill" is a state the PM has to see, not an absence.
    private static async Task<List<Dictionary<string, object?>>> DueBillingsAsync(NpgsqlConnection conn,
        Guid companyId, DateOnly asOf, Guid? contractId, CancellationToken ct, Guid[]? branches = null)
    {
        var due = new List<Dictionary<string, object?>>();
        var contracts = await LoadBillContractsAsync(conn, companyId, contractId, ct, branches: branches);
        // Nothing to scan means an empty queue; the billing and party queries are skipped.
        if (contracts.Count == 0) return due;
        // What's already billed, per contract — the key is the run, so a rerun (or a disappeared doc)
        // recomputes rather than double-bills.
        var billedAll = (await conn.QueryAsync<(Guid contractId, string kind, DateOnly periodFrom)>(new CommandDefinition(
            "SELECT contract_id, kind, period_from FROM sc_billing WHERE company_id = @C AND NOT is_deleted",
            new { C = companyId }, cancellationToken: ct))).ToHashSet();
        // Names for the whole company are loaded once; a party missing from the map gives a null
        // partyName instead of failing.
        var names = (await conn.QueryAsync<(Guid id, string name)>(new CommandDefinition("SELECT id, name FROM party WHERE company_id = @C",
            new { C = companyId }, cancellationToken: ct))).ToDictionary(x => x.id, x => x.name);
        foreach (var c in contracts)
        {
            // A non-billable contract contributes nothing, not even a late run.
            if (!c.Billable) continue;
            var services = await LoadBillServicesAsync(conn, c, ct);
            var claimed = new HashSet<Guid>();
            var runs = RunsOf(c, services);
            foreach (var run in runs)
            {
                if (run.InvoiceDate > asOf) continue;     // not due yet
                // Billed runs are matched on the run's Key together with its kind and contract,
                // against the company-wide set loaded above.
                if (billedAll.Contains((c.Id, run.Kind, run.Key))) continue;
                // Every due run is built with take true, so the amount is what generation would
                // produce now.
                var lines = await BuildRunLinesAsync(conn, c, run, services, ct, true, null, false, claimed);
                due.Add(new Dictionary<string, object?>
                {
                    ["contractId"] = c.Id,
                    ["contractNo"] = c.No,
                    ["branchId"] = c.BranchId,
                    ["partyId"] = c.PartyId,
                    ["partyCode"] = c.PartyCode,
                    ["partyName"] = names.GetValueOrDefault(c.PartyId),
                    ["from"] = Iso(run.Period.From),
                    ["to"] = Iso(run.Period.To),
                    ["invoiceDate"] = Iso(run.InvoiceDate),
                    ["clipped"] = run.Period.Clipped,
                    ["closing"] = run.Closing,
                    ["late"] = false,
                    ["basis"] = c.Basis,
                    ["invoiceMode"] = c.Mode,
                    ["lines"] = lines.Count,
                    ["amount"] = LinesTotal(lines),
                    ["nothingToBill"] = lines.Count == 0,
                });
            }
            // Narrows the company-wide set to this contract's (kind, period start) pairs, the
            // shape LateRunAsync expects.
            var billedMine = billedAll.Where(b => b.contractId == c.Id)
                .Select(b => (b.kind, b.periodFrom)).ToHashSet();
            if (await LateRunAsync(conn, c, services, runs, billedMine, asOf, ct) is { } late)
            {
                // The late run is priced without the claimed set used for the scheduled runs.
                var lines = await BuildRunLinesAsync(conn, c, late, services, ct, take: true);
                due.Add(new Dictionary<string, object?>
                {
                    ["contractId"] = c.Id,
                    ["contractNo"] = c.No,
                    ["branchId"] = c.BranchId,
                    ["partyId"] = c.PartyId,
                    ["partyCode"] = c.PartyCode,
                    ["partyName"] = names.GetValueOrDefault(c.PartyId),
                    ["from"] = Iso(late.Key),
                    ["to"] = Iso(late.Period.To),
                    ["invoiceDate"] = Iso(asOf),
                    ["clipped"] = false,
                    ["closing"] = false,
                    ["late"] = true,
                    ["visitDates"] = LateDates(late),
                    ["basis"] = c.Basis,
                    ["invoiceMode"] = c.Mode,
                    ["lines"] = lines.Count,
                    ["amount"] = LinesTotal(lines),
                    ["nothingToBill"] = lines.Count == 0,
                });
            }
        }
        return due;
    }

    public static async Task<IResult> BillingDueAsync(string? asOf, Guid? contractId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement gate runs before any parsing or database work.
        if (Gate(ent) is { } bad) return bad;
        var date = Today();
        // Date defaults to today; a blank asOf keeps it, a non-blank one must parse or the request
        // fails with a validation error.
        if (Blank(asOf) is { } a && !TryDate(a, out date)) return ApiErrors.Validation("asOf must be yyyy-MM-dd.");
        var companyId = await scope.CompanyIdAsync(ct);
        var br = await ReadBranchesAsync(scope, ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var due = await DueBillingsAsync(conn, companyId, date, contractId, ct, br);
        // Each row's amount is a decimal from LinesTotal, so the cast holds; rows with nothing to
        // bill add zero.
        return Results.Ok(new { asOf = Iso(date), billings = due, amount = due.Sum(d => (decimal)d["amount"]!) });
    }

    /// <summary>
    /// The last argument to the core generator is null for this entry point.
    /// </summary>
    public static Task<IResult> BillingGenerateAsync(ScBillingGenerateRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor? users, IPostingEngine posting, CancellationToken ct) =>
        BillingGenerateCoreAsync(req, ent, db, scope, users, posting, ct, null);

    // Release — only an undelivered period: a live invoice is cancelled or credited first.
    public static async Task<IResult> BillingReleaseAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } bad) return bad;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var b = await conn.QuerySingleOrDefaultAsync<(Guid? docId, string? docStatus, bool? docDeleted)?>(new CommandDefinition("""
            SELECT b.doc_id, d.status, d.is_deleted FROM sc_billing b LEFT JOIN doc d ON d.id = b.doc_id
            WHERE b.id = @Id AND b.company_id = @C AND NOT b.is_deleted
            """, new { Id = id, C = companyId }, cancellationToken: ct));
        // Unknown ids, other companies' records and already released records all give the same
        // not-found result.
        if (b is null) return ApiErrors.NotFound("billing record not found.");
        // A doc is live when it exists, is not deleted and is neither CANCELLED nor DRAFT; a null
        // docDeleted from the left join means the doc row is gone and does not block. For example,
        // a POSTED invoice returns the INVOICE_LIVE conflict.
        if (b.Value.docId is not null && b.Value.docDeleted == false && b.Value.docStatus is not ("CANCELLED" or "DRAFT"))
            return ApiErrors.Conflict("INVOICE_LIVE",
                "The invoice for this period is posted. Cancel it (or issue a credit note) first; then the period can be billed again.");
        // The doc update, the billing soft-delete and the visit unlink commit together or not at
        // all.
        await using var tx = await conn.BeginTransactionAsync(ct);
        if (b.Value.docId is { } d)
        {
            // Only a live draft is soft-deleted; cancelled or already deleted docs are left as
            // they are, and the SQL checks DRAFT again so a doc that changed status after the read
            // is not touched.
            if (b.Value.docStatus == "DRAFT" && b.Value.docDeleted == false)
                await conn.ExecuteAsync(new CommandDefinition("UPDATE doc SET is_deleted = true, updated_by = @U WHERE id = @D AND status = 'DRAFT'",
                    new { D = d, U = userId }, tx, cancellationToken: ct));
        }
        await conn.ExecuteAsync(new CommandDefinition("UPDATE sc_billing SET is_deleted = true, updated_by = @U WHERE id = @Id",
            new { Id = id, U = userId }, tx, cancellationToken: ct));
        // Unlinking the visits frees them, so a later billing of this period can pick them up
        // again.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE sc_visit SET billing_id = NULL, updated_by = @U WHERE billing_id = @Id",
            new { Id = id, U = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return Results.Ok(new { id });
    }

    // --- helpers ---

    private static async Task<(ScContractRequest? Req, IResult? Err)> ResolveBranchPickAsync(
        NpgsqlConnection conn, Guid companyId, ScContractRequest req, CancellationToken ct)
    {
        // A code is resolved only when no branch id was given; the match ignores case and needs an
        // active, undeleted branch of this company.
        if (req.BranchId is null && Blank(req.BranchCode) is { } code)
        {
            var resolved = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM branch WHERE company_id = @C AND upper(code) = upper(@Code) AND is_active AND NOT is_deleted",
                new { C = companyId, Code = code }, cancellationToken: ct));
            if (resolved is null) return (req, ApiErrors.Validation($"Branch {code} is not an active branch of this company."));
            // The with-expression returns a copy carrying the resolved id; the caller's request
            // object is left unchanged.
            return (req with { BranchId = resolved }, null);
        }
        return (req, null);
    }

    private static List<string> JsonStrings(object? v)
    {
        // Non-strings, blank text, malformed JSON and a JSON null all yield an empty list instead
        // of throwing.
        if (v is not string s || string.IsNullOrWhiteSpace(s)) return new List<string>();
        try { return JsonSerializer.Deserialize<List<string>>(s, Json) ?? new List<string>(); }
        catch (JsonException) { return new List<string>(); }
    }

    /// <summary>
    /// Returns the last day of the term, inclusive; a QUARTER from the first of a month ends on the
    /// last day of the third month, and any unrecognised kind is treated as a year.
    /// </summary>
    private static DateOnly TermEnd(DateOnly start, string termKind) => termKind switch
    {
        "MONTH" => start.AddMonths(1).AddDays(-1),
        "QUARTER" => start.AddMonths(3).AddDays(-1),
        "HALF_YEAR" => start.AddMonths(6).AddDays(-1),
        _ => start.AddYears(1).AddDays(-1),
    };

    // The billing-page doors show contract money: a user without svc.bill and without svc.reports does not
    // get the billing amounts. Without a user context everything is shown.
    internal static async Task<bool> SeesMoneyAsync(IUserContextAccessor? users, CancellationToken ct)
    {
        // Without a user accessor, or when it returns no user, money is shown; otherwise an admin
        // or either permission is enough.
        if (users is null) return true;
        var u = await users.GetAsync(ct);
        return u is null || u.IsAdmin || u.Has("svc.bill") || u.Has("svc.reports");
    }

    /// <summary>
    /// Removes the keys in place; keys the row does not have are ignored.
    /// </summary>
    private static void Strip(IDictionary<string, object?> row, IEnumerable<string> keys) { foreach (var k in keys) row.Remove(k); }
}
