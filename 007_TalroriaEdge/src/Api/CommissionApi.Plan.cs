/*
 * Builds an in-memory commission plan for one company and period, without writing anything. Sales
 * facts from the scheme start date up to the period end are read, along with origins frozen by
 * other statements. Each fact then yields a sale, return or reversal line in posting order, and
 * any new origins join the same working list. Collection timing, bad-debt clawback, tiers, target
 * bonuses and manager overrides are then worked out from that list. Each of those steps books only
 * the difference from what other live statements already hold, and the plan can finally be
 * narrowed to one salesman.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class CommissionApi
{
    /// <summary>Plans the commission lines of a period: per sales fact, then collection, bad-debt, tier, target and override lines.</summary>
    static async Task<Plan> PlanAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        CommissionSettings s, DateOnly from, DateOnly to,
        Guid? employeeId, Guid? excludeStatementId, int dec, CancellationToken ct)
    {
        // Collects the lines, exceptions and new origin rows that every later step adds to; it is
        // returned empty when there is nothing to plan.
        var plan = new Plan();
        // With no schemes there is nothing to rate, so none of the period passes below run either.
        if (s.Schemes.Count == 0) return plan;
        // Facts are read from this bound rather than from the period start, so a line dated before
        // the period is still priced now and flagged LATE. For example, with no StartDate and
        // schemes starting on day 10 and day 40, the bound is day 10.
        DateOnly bound = s.StartDate ?? s.Schemes.Min(x => x.From);
        // Passed as @Ex to every "statement_id <> @Ex" filter, so the statement being rebuilt
        // never counts as already booked or frozen.
        Guid exclude = excludeStatementId ?? Guid.Empty;

        // Loads the company's live employees with their branch; the same rows feed both lookups
        // below.
        var empRows = (await conn.QueryAsync<(Guid Id, string Code, Guid? BranchId, string? BranchCode)>(
            new CommandDefinition("SELECT e.id, e.code, e.branch_id, b.code FROM employee e LEFT JOIN branch b ON b.id = e.branch_id WHERE e.company_id = @C AND NOT e.is_deleted",
                new { C = companyId }, transaction: tx, cancellationToken: ct))).ToList();
        // Upper-cased codes give case-insensitive matching for split shares and override managers.
        // Two codes that are equal after upper-casing make ToDictionary throw.
        var byCode = empRows.ToDictionary(p => p.Code.ToUpperInvariant(), p => (p.Id, (Guid?)p.BranchId, p.BranchCode));
        // Maps an employee back to a code for the aggregate lines, which only carry an employee
        // id.
        var byId = empRows.ToDictionary(p => p.Id, p => p.Code);

        // A reversal is dated by its posting day and any other line by its document date. The same
        // expression is used for both range bounds. Ordering by posted_at then id puts a sale
        // ahead of a later return or reversal, so that one finds the origins this loop added for
        // the sale.
        const string factSql = @"
SELECT f.id AS Id, f.doc_id AS DocId, f.doc_line_id AS DocLineId, f.doc_type AS DocType, d.doc_no AS DocNo, f.doc_date AS DocDate,
       CASE WHEN f.is_reversal THEN f.posted_at::date ELSE f.doc_date END AS EventDate, f.posted_at AS PostedAt,
       f.is_return AS IsReturn, f.is_reversal AS IsReversal, f.salesman_id AS SalesmanId, e.code AS EmployeeCode,
       f.branch_id AS BranchId, br.code AS BranchCode, f.item_id AS ItemId, i.code AS ItemCode, f.item_group_id AS GroupId, ig.code AS GroupCode,
       ic.code AS CategoryCode, f.brand_id AS BrandId, ib.code AS BrandCode, f.party_id AS PartyId, pa.code AS PartyCode, f.qty AS Qty, f.net_amount AS Net,
       f.gross_profit AS GrossProfit, f.discount_pct AS DiscountPct, f.below_cost_flag AS BelowCost, d.ref_doc_id AS RefDocId,
       (d.extra->'commissionSplit')::text AS SplitJson
FROM fact_sales_line f
JOIN doc d ON d.id = f.doc_id
JOIN employee e ON e.id = f.salesman_id AND e.company_id = f.company_id
LEFT JOIN branch br ON br.id = f.branch_id
LEFT JOIN item i ON i.id = f.item_id
LEFT JOIN item_group ig ON ig.id = f.item_group_id
LEFT JOIN item_category ic ON ic.id = f.category_id
LEFT JOIN item_brand ib ON ib.id = f.brand_id
LEFT JOIN party pa ON pa.id = f.party_id
WHERE f.company_id = @C AND NOT f.is_deleted AND f.salesman_id IS NOT NULL
  AND (CASE WHEN f.is_reversal THEN f.posted_at::date ELSE f.doc_date END) <= @To::date
  AND (CASE WHEN f.is_reversal THEN f.posted_at::date ELSE f.doc_date END) >= @Bound::date
ORDER BY f.posted_at, f.id";
        // DateOnly values are sent as midnight DateTime and cast back with ::date in the SQL.
        var facts = (await conn.QueryAsync<FactRow>(new CommandDefinition(factSql,
            new { C = companyId, To = to.ToDateTime(TimeOnly.MinValue), Bound = bound.ToDateTime(TimeOnly.MinValue) },
            transaction: tx, cancellationToken: ct))).AsList();
        // With no facts in range, the collection, bad-debt, tier, target and override passes are
        // skipped as well.
        if (facts.Count == 0) return plan;

        // Paid facts: a charge line whose key another statement (a saved draft or an earlier
        // month) already wrote is not raised again.
        var paidRows = await conn.QueryAsync<(Guid EmployeeId, string SourceKey)>(new CommandDefinition(
            @"SELECT employee_id, source_key FROM commission_line
WHERE company_id = @C AND is_live AND NOT is_deleted AND source_key LIKE 'F:%' AND statement_id <> @Ex",
            new { C = companyId, Ex = exclude }, transaction: tx, cancellationToken: ct));
        // Keys take the form "employeeId|F:factId", the same shape the lookups below build from
        // the current fact's key.
        var paid = new HashSet<string>(paidRows.Select(x => x.EmployeeId + "|" + x.SourceKey));

        // Reads only origins frozen in another statement. They carry the amount, rate and split
        // each salesman was booked at, and they have no date filter.
        var origRows = await conn.QueryAsync<OriginRow>(new CommandDefinition(
            @"SELECT o.fact_id AS FactId, o.employee_id AS EmployeeId, e.code AS EmployeeCode, o.kind AS Kind, o.timing AS Timing, o.doc_id AS DocId, o.doc_line_id AS DocLineId,
       o.item_id AS ItemId, o.scheme_id AS SchemeId, o.rule_id AS RuleId, o.base_kind AS BaseKind, o.base_amount AS Base, o.qty AS Qty, o.rate_pct AS Rate,
       o.unit_amount AS Unit, o.factor AS Factor, o.split_pct AS Split, o.amount AS Amount, o.net_amount AS Net, o.gp_amount AS Gp, o.event_date AS EventDate
FROM commission_origin o JOIN employee e ON e.id = o.employee_id
WHERE o.company_id = @C AND o.is_live AND NOT o.is_deleted AND o.frozen_statement_id IS NOT NULL AND o.frozen_statement_id <> @Ex
ORDER BY o.event_date, o.id",
            new { C = companyId, Ex = exclude }, transaction: tx, cancellationToken: ct));
        // This is the working list. Rows added during the fact loop are appended here, so later
        // facts, the collection and bad-debt passes, tiers and overrides all see them.
        var origins = origRows.Select(ToRec).ToList();

        foreach (var r in facts)
        {
            var fact = r.ToFact();
            // Matches the "F:%" source keys read into the paid set.
            string key = "F:" + r.Id;
            bool late = fact.EventDate < from; // dated before the period: posted now, flagged late

            if (r.IsReversal)
            {
                // A reversal of a fact that already has its own origin replays each non-zero
                // origin as a CLAWBACK. No new origin is recorded and no paid check is made.
                var orig = origins.Where(o => o.FactId == r.Id).ToList();
                if (orig.Count > 0)
                {
                    foreach (var o in orig.Where(o => o.Amount != 0m))
                        plan.Add(EmitLine(o, r, fact, "CLAWBACK",
                            $"Reverses the commission paid on this line at the rate it was paid = {o.Amount:0.00}", late ? "LATE" : null));
                    // Once the fact's own origins are replayed, no other handling applies to it.
                    continue;
                }
                // No origin for this very fact: reverse the share each salesman was paid, per
                // salesman and scheme.
                var custom = origins.Where(o => o.DocId == r.DocId && o.RuleId == "" && o.SchemeId != "" && o.SplitPct > 0).ToList();
                // A visible exception is raised instead of a line, so nothing is silently lost.
                if (custom.Count == 0)
                    plan.Exceptions.Add(new PlanException(r.EmployeeCode, "REVERSAL_WITHOUT_ORIGIN",
                        "This document was changed or cancelled but no commission had been paid on it, so nothing is taken back.", r.DocNo, r.Net));
                else foreach (var grp in custom.GroupBy(o => (o.EmployeeId, o.SchemeId)))
                    {
                        // Clawback returns the open base and amount together with a representative
                        // origin, or null; a null result skips this salesman and scheme.
                        var clawed = Clawback(grp, o => o.Amount != 0m, grp.Key.EmployeeId, grp.Key.SchemeId);
                        if (clawed is not { } claw) continue;
                        var (clawBase, clawAmount, o) = claw;
                        // A group with both the open base and the open amount at zero has nothing
                        // left to take back.
                        if (clawAmount == 0m && clawBase == 0m) continue;
                        // The reversal is scaled to the origin's share: Net -200 with SplitPct 40
                        // gives Net -80, and GrossProfit and Qty scale the same way.
                        var splitFact = fact with { Net = fact.Net * o.SplitPct / 100m, GrossProfit = fact.GrossProfit * o.SplitPct / 100m, Qty = fact.Qty * o.SplitPct / 100m };
                        // The open base and open amount go into the base and amount slots of the
                        // original, next to the origin's rate, unit and factor, so the reversal is
                        // priced from what was booked.
                        var calc = CommissionMath.FromOriginalReversal(new CommissionOriginal(Guid.Empty, o.SchemeId, o.RuleId, o.BaseKind,
                            clawBase, o.Qty, o.Rate, o.Unit, o.Factor, clawAmount), splitFact, dec);
                        var row = new OriginRec
                        {
                            FactId = r.Id, EmployeeId = o.EmployeeId, EmployeeCode = o.EmployeeCode, Kind = "RETURN", Timing = o.Timing,
                            DocId = r.DocId, DocLineId = r.DocLineId, ItemId = r.ItemId, SchemeId = o.SchemeId, RuleId = o.RuleId,
                            BaseKind = o.BaseKind, Base = calc.Base, Qty = splitFact.Qty, Amount = calc.Amount, Factor = o.Factor, SplitPct = o.SplitPct,
                            Rate = o.Rate, Unit = o.Unit, Net = splitFact.Net, Gp = splitFact.GrossProfit, EventDate = fact.EventDate
                        };
                        // Keeps the reversed base from going past what is open. With clawBase 150
                        // and a computed base of -180, the row's base becomes -150.
                        if (Math.Abs(row.Base) >= Math.Abs(clawBase)) row.Base = -clawBase;
                        // The row goes into the working list, so collection and bad-debt groups
                        // for the document include it, and into NewOrigins with the rows this plan
                        // adds.
                        origins.Add(row);
                        plan.NewOrigins.Add(row);
                        // Only invoice-timed rows become lines here; other timings settle through
                        // the collection pass. A key already paid for this employee is not raised
                        // again.
                        if (row.Timing == "INVOICE" && row.Amount != 0m && !paid.Contains(row.EmployeeId + "|" + key))
                            plan.Add(EmitLine(row, r, fact, "CLAWBACK", calc.Why, late ? "LATE" : null));
                    }
            }
            else if (r.IsReturn)
            {
                // A return that already has its own origin is replayed at the booked amounts, like
                // a reversal.
                var orig = origins.Where(o => o.FactId == r.Id).ToList();
                if (orig.Count > 0)
                {
                    foreach (var o in orig.Where(o => o.Amount != 0m))
                        plan.Add(EmitLine(o, r, fact, "CLAWBACK",
                            $"Return taken back at the rate of the original sale = {o.Amount:0.00}", late ? "LATE" : null));
                    continue;
                }
                // Not from this run: this return was raised after the line it reverses was paid,
                // so there is no origin here. Take it back at the rate of the paid sale, linked
                // by the return's reference to the original invoice.
                if (r.RefDocId is null)
                {
                    // Without a reference to an invoice there is no sale to price against, so an
                    // exception takes the place of a line.
                    plan.Exceptions.Add(new PlanException(r.EmployeeCode, "RETURN_WITHOUT_ORIGIN",
                        "This return is not linked to an invoice, so the rate of the original sale is unknown and nothing is taken back. Link the return to its invoice.", r.DocNo, r.Net));
                    continue;
                }
                // Take back from what was paid on the invoice this return refers to, per
                // salesman and scheme, at that sale's split share.
                var returns = origins.Where(o => o.DocId == r.RefDocId && o.EmployeeId == r.SalesmanId && o.ItemId == r.ItemId)
                    .ToList();
                // A referenced invoice with no matching origin raises an exception and takes
                // nothing back.
                if (returns.Count == 0)
                    plan.Exceptions.Add(new PlanException(r.EmployeeCode, "RETURN_WITHOUT_ORIGIN",
                        "No commission had been paid on the invoice this return refers to (for this item), so nothing is taken back.", r.DocNo, r.Net));
                else foreach (var grp in returns.GroupBy(o => (o.EmployeeId, o.SchemeId)))
                    {
                        // Each salesman and scheme pair is taken back separately; a null or
                        // all-zero result skips that pair.
                        var clawed = Clawback(grp, o => o.Amount != 0m, grp.Key.EmployeeId, grp.Key.SchemeId);
                        if (clawed is not { } claw) continue;
                        var (clawBase, clawAmount, o) = claw;
                        if (clawAmount == 0m && clawBase == 0m) continue;
                        // Scales the return by the share that salesman had in the original sale.
                        var splitFact = fact with { Net = fact.Net * o.SplitPct / 100m, GrossProfit = fact.GrossProfit * o.SplitPct / 100m, Qty = fact.Qty * o.SplitPct / 100m };
                        // Prices the return from the original's remaining base and amount at the
                        // origin's rate, unit and factor.
                        var calc = CommissionMath.FromOriginalReversal(new CommissionOriginal(Guid.Empty, o.SchemeId, o.RuleId, o.BaseKind,
                            clawBase, o.Qty, o.Rate, o.Unit, o.Factor, clawAmount), splitFact, dec);
                        var row = new OriginRec
                        {
                            FactId = r.Id, EmployeeId = o.EmployeeId, EmployeeCode = o.EmployeeCode, Kind = "RETURN", Timing = o.Timing, DocId = r.RefDocId.Value,
                            DocLineId = null, ItemId = r.ItemId, SchemeId = o.SchemeId, RuleId = o.RuleId, BaseKind = o.BaseKind, Base = calc.Base,
                            Qty = splitFact.Qty, Amount = calc.Amount, Factor = o.Factor,
                            SplitPct = o.SplitPct, Rate = o.Rate, Unit = o.Unit, Net = splitFact.Net, Gp = splitFact.GrossProfit, EventDate = fact.EventDate
                        };
                        // Caps the returned base at the open base, as for reversals.
                        if (Math.Abs(row.Base) >= Math.Abs(clawBase)) row.Base = -clawBase;
                        origins.Add(row);
                        plan.NewOrigins.Add(row);
                        // Same emission rule as for reversals: invoice timing, a non-zero amount,
                        // and a key not already paid for this employee.
                        if (row.Timing == "INVOICE" && row.Amount != 0m && !paid.Contains(row.EmployeeId + "|" + key))
                            plan.Add(EmitLine(row, r, fact, "CLAWBACK",
                                $"Return taken back at the rate of the original sale ({clawAmount:0.00} open): {calc.Why} = {row.Amount:0.00}", late ? "LATE" : null));
                    }
            }
            else
            {
                // An ordinary sale that already has frozen origins for this fact is replayed at
                // the stored values.
                var same = origins.Where(o => o.FactId == r.Id).ToList();
                // About to be posted again from the same source line: show what it was booked
                // at and nothing else. No rule is re-read, so a changed rule cannot re-rate the
                // line.
                if (same.Count > 0)
                {
                    // Zero amounts and keys already paid by this employee are skipped. The text
                    // reads, for example, "5% of 1000.00 = 50.00" for a rate, or "3 unit(s) x
                    // 2.00" for a unit amount.
                    foreach (var o in same.Where(o => o.Amount != 0m && !paid.Contains(o.EmployeeId + "|" + key)))
                        plan.Add(EmitLine(o, r, fact, "LINE", $"{(o.Rate.HasValue
                            ? $"{o.Rate:0.####}% of {o.Base:0.00}" : $"{o.Qty:0.####} unit(s) x {o.Unit:0.00}")} = {o.Amount:0.00} (rate locked at approval)", late ? "LATE" : null));
                    continue;
                }

                // Facts dated before the period that find no scheme or rule are skipped without an
                // exception, so only in-period gaps are reported.
                var scheme = CommissionMath.PickScheme(s, fact);
                if (scheme is null)
                {
                    if (fact.EventDate >= from)
                        plan.Exceptions.Add(new PlanException(r.EmployeeCode, "NO_SCHEME", "No commission scheme applies to this salesman on this date.", r.DocNo, r.Net));
                    continue;
                }
                var rule = CommissionMath.PickRule(scheme, fact);
                if (rule is null)
                {
                    if (fact.EventDate >= from)
                        plan.Exceptions.Add(new PlanException(r.EmployeeCode, "NO_RULE", $"Scheme {scheme.Name} has no rule for this line.", r.DocNo, r.Net));
                    continue;
                }
                // A null result from Compute drops the fact without an exception.
                var calc = CommissionMath.Compute(scheme, rule, fact, dec);
                if (calc is null) continue;
                // The scheme's timing decides whether the commission is earned at booking or with
                // cash collected.
                string timing = s.TimingOf(scheme);
                // Only sales invoices and POS sales follow the scheme's timing; any other
                // document earns when it is booked.
                if (r.DocType is not ("SI" or "POS")) timing = "INVOICE";

                // The split, if any, apportions the one computed commission to more than one
                // salesman; when it is invalid the whole commission goes to the document's
                // salesman, with a visible exception.
                var (shares, splitErr) = ResolveShares(r, byCode);
                // The exception carries the whole computed commission, so its amount shows what
                // went to one salesman.
                if (splitErr != null) plan.Exceptions.Add(new PlanException(r.EmployeeCode, "SPLIT_INVALID", splitErr + " The whole commission goes to the salesman of the document.", r.DocNo, calc.Amount));
                // Falls back to one share of 100% for the document's salesman when no valid split
                // is given.
                shares ??= [(r.SalesmanId, r.EmployeeCode, 100m)];
                // A single share takes the computed amount as is, and only a real split goes
                // through SplitAmounts.
                decimal[] amounts = shares.Count == 1 ? [calc.Amount] : CommissionMath.SplitAmounts(calc.Amount, shares.Select(x => x.Item3).ToList(), dec);
                // Each share gets an origin row, even when it raises no line, so collection, tier
                // and override passes can count it.
                for (int si = 0; si < shares.Count; si++)
                {
                    var (emp, code, pct) = shares[si];
                    var o = new OriginRec
                    {
                        FactId = r.Id, EmployeeId = emp, EmployeeCode = code, Kind = "SALE", Timing = timing, DocId = r.DocId, DocLineId = r.DocLineId,
                        ItemId = r.ItemId, SchemeId = scheme.Id, RuleId = rule.Id, BaseKind = calc.BaseKind, Base = calc.Base * pct / 100m, Qty = calc.Qty * pct / 100m,
                        Amount = amounts[si], Factor = calc.Factor, SplitPct = pct,
                        Rate = calc.RatePct, Unit = calc.UnitAmount, Net = r.Net * pct / 100m, Gp = r.GrossProfit * pct / 100m, EventDate = fact.EventDate
                    };
                    origins.Add(o);
                    plan.NewOrigins.Add(o);
                    // A rule whose PayType is NONE still records origins but raises no line. A
                    // late fact is flagged LATE in place of the calculation's own flag.
                    if (timing == "INVOICE" && rule.PayType != "NONE" && !paid.Contains(emp + "|" + key))
                        plan.Add(EmitLine(o, r, fact, "LINE", pct == 100m ? calc.Why : $"{calc.Why}; {pct:0.####}% share of the split",
                            late ? "LATE" : calc.Flag));
                }
                // Only in-period lines that a guard brought to zero are reported, once per fact
                // rather than per share.
                if (calc.Amount == 0m && calc.Flag == "GUARD" && fact.EventDate >= from)
                    plan.Exceptions.Add(new PlanException(r.EmployeeCode, "ZERO_BY_GUARD", calc.Why, r.DocNo, r.Net));
            }
        }

        // Collection-based timing: the commission on an invoice is earned in step with cash
        // collected, or in full once the invoice is fully paid. Credit notes reduce the
        // receivable.
        var collGroups = origins.Where(o => o.Timing is "PARTIALLY_PAID" or "FULLY_PAID")
            .GroupBy(o => (o.DocId, o.EmployeeId, o.SchemeId)).ToList();
        if (collGroups.Count > 0)
        {
            // One set of queries serves every group, keyed by the distinct documents.
            var docs = collGroups.Select(g => g.Key.DocId).Distinct().ToArray();
            // Totals are converted with the document's fx_rate and rounded to the company's
            // decimals, matching the credit note sums.
            var info = (await conn.QueryAsync<DocInfoRow>(new CommandDefinition(
                "SELECT id AS Id, doc_type AS DocType, round(grand_total * fx_rate, @Dec) AS Total, doc_date AS DocDate, due_date AS DueDate FROM doc WHERE id = ANY(@Docs)",
                new { Docs = docs, Dec = dec }, transaction: tx, cancellationToken: ct)))
                .ToDictionary(x => x.Id);
            // Credit notes count only when they refer to the invoice, are submitted or amended,
            // and are dated on or before the period end.
            var credits = (await conn.QueryAsync<(Guid, decimal)>(new CommandDefinition(
                @"SELECT ref_doc_id, SUM(round(grand_total * fx_rate, @Dec)) FROM doc
WHERE doc_type = 'SR' AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted AND ref_doc_id = ANY(@Docs) AND doc_date <= @To::date GROUP BY ref_doc_id",
                new { Docs = docs, Dec = dec, To = to.ToDateTime(TimeOnly.MinValue) }, transaction: tx, cancellationToken: ct))).ToDictionary(x => x.Item1, x => x.Item2);
            var collected = await CollectedEventsAsync(conn, tx, companyId, s, docs, dec, ct);
            // Sums what "D:" lines in other live statements booked, per document, salesman and
            // scheme, so each run books only the change.
            var booked = (await conn.QueryAsync<(Guid Doc, Guid Emp, string Scheme, decimal Total)>(new CommandDefinition(
                @"SELECT doc_id, employee_id, COALESCE(scheme_id, ''), SUM(amount) FROM commission_line
WHERE company_id = @C AND is_live AND NOT is_deleted AND source_key LIKE 'D:%' AND statement_id <> @Ex AND doc_id = ANY(@Docs)
GROUP BY doc_id, employee_id, COALESCE(scheme_id, '')",
                new { C = companyId, Ex = exclude, Docs = docs }, transaction: tx, cancellationToken: ct)))
                .ToDictionary(x => (x.Doc, x.Emp, x.Scheme), x => x.Total);

            foreach (var g in collGroups)
            {
                var (docId, emp, scheme) = g.Key;
                // Accrued commission includes the negative rows that returns and reversals added
                // above.
                decimal accrued = g.Sum(o => o.Amount);
                // An invoice the doc query did not return counts as a total of zero.
                decimal total = info.TryGetValue(docId, out var d) ? d.Total : 0m;
                decimal receivable = total - credits.GetValueOrDefault(docId);
                // Collections that count as cash; a write-off is bad debt, not cash.
                var mine = collected.GetValueOrDefault(docId) ?? [];
                // Events that fail CountsAsCashCollection are left out of the collected amount.
                var rec = mine.Where(CountsAsCashCollection).ToList();
                decimal collected_ = rec.Sum(e => e.Amount);
                // The group takes the timing of its first row.
                string timing = g.First().Timing;
                // With accrued 50 and receivable 1000, FULLY_PAID gives 50 once 1000 is collected
                // and 0 at 999. A receivable of zero or less never earns under FULLY_PAID.
                decimal earned = timing == "FULLY_PAID"
                    ? (receivable > 0m && collected_ >= receivable ? accrued : 0m)   // full commission only once the invoice is fully paid
                    : CommissionMath.EarnedToDate(accrued, collected_, receivable, dec);
                decimal done = booked.GetValueOrDefault((docId, emp, scheme));
                // Earned 30 with 20 already booked gives 10 as a LINE. Earned 0 with 20 booked
                // gives -20 as a CLAWBACK.
                decimal delta = earned - done;
                if (delta == 0m) continue;
                // The line is dated at the latest cash collection, or at the period end when there
                // is none.
                var at = rec.Count > 0 ? DateOnly.FromDateTime(rec.Max(e => e.Date)) : to;
                if (at > to) at = to; // never in a future month
                // The first fetched fact of the document supplies the fact and number. When there
                // is none, both stay null.
                var src = facts.FirstOrDefault(r => r.DocId == docId);
                var fact = src?.ToFact();
                string reason = timing == "FULLY_PAID"
                    ? $"Earned when the invoice is fully paid: commission {accrued:0.00}, collected {collected_:0.00} of {receivable:0.00}; booked {delta:0.00} (already booked {done:0.00})"
                    : $"Commission {accrued:0.00} earned in proportion to cash collected: {collected_:0.00} of {receivable:0.00}{(total != receivable ? $" (invoice {total:0.00} less credit notes {total - receivable:0.00})" : "")} = {earned:0.00} to date, less {done:0.00} already booked = {delta:0.00}";
                // The source key holds the document, scheme and month but not the employee, so one
                // key can repeat across salesmen on the same invoice.
                plan.Add(new PlanLine
                {
                    Kind = delta >= 0 ? "LINE" : "CLAWBACK", SourceKey = $"D:{docId}:{scheme}:{to:yyyy-MM}",
                    EmployeeId = emp, EmployeeCode = byId.GetValueOrDefault(emp, ""), Fact = fact, DocId = docId,
                    DocLineId = null, DocNo = src?.DocNo, EventDate = at,
                    Calc = new CommissionCalc(scheme, "collection", "COLLECTED_NET", collected_, 0m, null, null, 1m, delta, reason, null),
                    Timing = timing, Extra = new { accrued, collected = collected_, receivable, netCredits = total - receivable, bookedBefore = done, earned, timing }
                });
            }
        }

        // Bad-debt clawback: commission on an invoice still unpaid more than N days past its
        // due date is taken back in proportion to the unpaid part of the receivable. The
        // target is recomputed each run against what is already taken back, so a later
        // payment earns it back.
        if (s.BadDebtClawbackDays is int badDays)
        {
            // Unlike the collection pass, invoice-timed origins are included here as well.
            var invGroups = origins
                .Where(o => o.Timing is "INVOICE" or "PARTIALLY_PAID" or "FULLY_PAID")
                .GroupBy(o => (o.DocId, o.EmployeeId, o.SchemeId)).ToList();
            if (invGroups.Count > 0)
            {
                var docs = invGroups.Select(g => g.Key.DocId).Distinct().ToArray();
                // Only submitted or amended SI documents can carry a bad-debt clawback; other
                // documents drop out.
                var info = (await conn.QueryAsync<DocInfoRow>(new CommandDefinition(
                    "SELECT id AS Id, doc_type AS DocType, round(grand_total * fx_rate, @Dec) AS Total, doc_date AS DocDate, due_date AS DueDate FROM doc WHERE id = ANY(@Docs) AND doc_type = 'SI' AND status IN ('SUBMITTED','AMENDED')",
                    new { Docs = docs, Dec = dec }, transaction: tx, cancellationToken: ct))).ToDictionary(x => x.Id);
                if (info.Count > 0)
                {
                    // Narrows the later queries to the invoices that qualified.
                    docs = info.Keys.ToArray();
                    var credits = (await conn.QueryAsync<(Guid, decimal)>(new CommandDefinition(
                        @"SELECT ref_doc_id, SUM(round(grand_total * fx_rate, @Dec)) FROM doc
WHERE doc_type = 'SR' AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted AND ref_doc_id = ANY(@Docs) AND doc_date <= @To::date GROUP BY ref_doc_id",
                        new { Docs = docs, Dec = dec, To = to.ToDateTime(TimeOnly.MinValue) }, transaction: tx, cancellationToken: ct))).ToDictionary(x => x.Item1, x => x.Item2);
                    // Collection events for the qualifying invoices, read the same way as in the
                    // collection pass.
                    var collected = await CollectedEventsAsync(conn, tx, companyId, s, docs, dec, ct);
                    // What bad-debt lines in other statements already booked, per document,
                    // salesman and scheme.
                    var booked = (await conn.QueryAsync<(Guid Doc, Guid Emp, string Scheme, decimal Total)>(new CommandDefinition(
                        @"SELECT doc_id, employee_id, COALESCE(scheme_id, ''), SUM(amount) FROM commission_line
WHERE company_id = @C AND is_live AND NOT is_deleted AND source_key LIKE 'B:%' AND statement_id <> @Ex AND doc_id = ANY(@Docs)
GROUP BY doc_id, employee_id, COALESCE(scheme_id, '')",
                        new { C = companyId, Ex = exclude, Docs = docs }, transaction: tx, cancellationToken: ct)))
                        .ToDictionary(x => (x.Doc, x.Emp, x.Scheme), x => x.Total);

                    // Groups whose document was filtered out above are skipped.
                    foreach (var g in invGroups.Where(g => info.ContainsKey(g.Key.DocId)))
                    {
                        var (docId, emp, scheme) = g.Key;
                        var inv = info[docId];
                        // Sums all booked commission of the group, including any negative return
                        // rows.
                        decimal invoiced = g.Sum(o => o.Amount);
                        decimal receivable = inv.Total - credits.GetValueOrDefault(docId); // after credit notes
                        var cL = collected.GetValueOrDefault(docId) ?? [];
                        // Only events that count as cash reduce the unpaid part; write-offs do
                        // not.
                        decimal allocated = cL.Where(CountsAsCashCollection).Sum(e => e.Amount);
                        // Days are counted from the due date, or the document date when there is
                        // none, to the period end. Due 40 days before the end gives 40.
                        int daysPast = to.DayNumber - DateOnly.FromDateTime(inv.DueDate ?? inv.DocDate).DayNumber;
                        // Collections above the receivable do not make the unpaid part negative.
                        decimal unpaid = Math.Max(0m, receivable - allocated);
                        // The threshold is strict: with badDays 30, 30 days past gives a target of
                        // 0 and 31 days past gives a target. A zero target against earlier
                        // bookings turns the difference into a positive line, so the commission is
                        // earned again.
                        decimal target = daysPast > badDays ? CommissionMath.BadDebtTarget(invoiced, unpaid, receivable, dec) : 0m;
                        decimal done = booked.GetValueOrDefault((docId, emp, scheme));
                        decimal delta = target - done;
                        // An unchanged target raises no line.
                        if (delta == 0m) continue;
                        var src = facts.FirstOrDefault(r => r.DocId == docId);
                        var fact = src?.ToFact();
                        string reason = delta < 0
                            ? $"Invoice {daysPast} day(s) past due with {unpaid:0.00} of {receivable:0.00} unpaid: commission of {invoiced:0.00} taken back in proportion = {target:0.00} to date, less {done:0.00} already taken back = {delta:0.00}"
                            : $"Customer paid: {unpaid:0.00} of {receivable:0.00} is still unpaid, so the clawback falls to {target:0.00} (was {done:0.00}); {delta:0.00} is earned again";
                        // Dated at the period end with INVOICE timing and flagged BAD_DEBT. The
                        // key holds document, scheme and month.
                        plan.Add(new PlanLine
                        {
                            Kind = delta < 0 ? "CLAWBACK" : "LINE", SourceKey = $"B:{docId}:{scheme}:{to:yyyy-MM}",
                            EmployeeId = emp, EmployeeCode = byId.GetValueOrDefault(emp, ""), Fact = fact, DocId = docId,
                            DocLineId = null, DocNo = src?.DocNo, EventDate = to,
                            Calc = new CommissionCalc(scheme, "bad-debt", "COLLECTED_NET", unpaid, 0m, null, null, 1m, delta, reason, "BAD_DEBT"),
                            Flag = "BAD_DEBT", Timing = "INVOICE",
                            Extra = new { invoicedCommission = invoiced, unpaid, receivable, daysPast, target, bookedBefore = done }
                        });
                    }
                }
            }
        }

        // Period lines (tier, target bonus, override) already booked in other live
        // statements; each run books only the difference.
        var stmtBooked = (await conn.QueryAsync<(Guid Emp, string Scheme, string Kind, string Key8, decimal Amount)>(new CommandDefinition(
                @"SELECT employee_id, COALESCE(scheme_id, ''), kind, substring(source_key from 3 for 10), SUM(amount) FROM commission_line
WHERE company_id = @C AND is_live AND NOT is_deleted AND kind IN ('TIER','TARGET_BONUS','OVERRIDE') AND statement_id <> @Ex
GROUP BY employee_id, COALESCE(scheme_id, ''), kind, substring(source_key from 3 for 10)",
                new { C = companyId, Ex = exclude }, transaction: tx, cancellationToken: ct)))
            .ToDictionary(x => (x.Emp, x.Scheme, x.Kind, x.Key8), x => x.Amount);

        // Tiers
        foreach (var scheme in s.Schemes.Where(x => x.Tiers is not null || x.Target is not null))
        {
            // A scheme whose validity does not overlap the period plans no tier or target.
            if (to < scheme.From || (scheme.To is { } t && from > t)) continue;
            // Only invoice-timed origins count toward tiers and targets, grouped per salesman.
            foreach (var grp in origins.Where(o => o.SchemeId == scheme.Id && o.Timing is "INVOICE").GroupBy(o => o.EmployeeId))
            {
                var emp = grp.Key; var code = byId.GetValueOrDefault(emp, "");
                var tiers = scheme.Tiers;
                if (tiers is not null)
                {
                    var wStart = CommissionMath.WindowStart(to, tiers.Period);
                    // NET_SALES sums Net and GROSS_PROFIT sums Gp; any other measure sums
                    // quantities.
                    decimal measure = grp.Where(o => o.EventDate >= wStart).Sum(tiers.Measure switch
                    {
                        "NET_SALES" => (Func<OriginRec, decimal>)(o => o.Net),
                        "GROSS_PROFIT" => o => o.Gp,
                        _ => o => o.Qty
                    });
                    decimal due = CommissionMath.TierAmount(tiers, measure, dec);
                    // Earlier bookings are looked up by window start, so a later month in the same
                    // window books only the growth.
                    decimal done = stmtBooked.GetValueOrDefault((emp, scheme.Id, "TIER", DateKey(wStart)));
                    decimal delta = due - done;
                    if (delta != 0m)
                    {
                        // The key holds the window start and the month booked.
                        plan.Add(new PlanLine
                        {
                            Kind = "TIER", SourceKey = $"T:{DateKey(wStart)}:{to:yyyy-MM}",
                            EmployeeId = emp, EmployeeCode = code, EventDate = to,
                            Calc = new CommissionCalc(scheme.Id, "tier", tiers.Measure == "NET_SALES" ? "NET_SALES" : tiers.Measure == "GROSS_PROFIT" ? "GROSS_PROFIT" : "UNITS",
                                measure, 0m, null, null, 1m, delta, $"{tiers.Mode} tier on {measure:0.00} ({tiers.Measure.ToLowerInvariant().Replace('_', ' ')}, {tiers.Period.ToLowerInvariant()} from {DateKey(wStart)}) = {due:0.00} to date, less {done:0.00} already booked = {delta:0.00}", null),
                            Extra = new { measure, mode = tiers.Mode, window = DateKey(wStart), due, bookedBefore = done }
                        });
                    }
                }
                var tg = scheme.Target;
                if (tg is not null)
                {
                    var wStart = CommissionMath.WindowStart(to, tg.Period);
                    // A GP measure sums Gp, and any other measure sums Net.
                    decimal measure = grp.Where(o => o.EventDate >= wStart).Sum(tg.Measure == "GP" ? (Func<OriginRec, decimal>)(o => o.Gp) : o => o.Net);
                    // Targets are set per month: sum the months of the window, so a quarterly
                    // target adds up three monthly ones.
                    var months = CommissionMath.WindowMonths(to, tg.Period, true).ToArray();
                    // Target rows are read once per salesman and scheme inside this loop.
                    var tgRows = await conn.QueryAsync<(decimal Rev, decimal Gp)>(new CommandDefinition(
                        @"SELECT revenue_target, gp_target FROM sales_target WHERE company_id = @C AND salesman_id = @E AND NOT is_deleted AND period_month = ANY(@M)",
                        new { C = companyId, E = emp, M = months }, transaction: tx, cancellationToken: ct));
                    decimal env = tgRows.Sum(t => tg.Measure == "GP" ? t.Gp : t.Rev);
                    // A total target of zero or less raises an exception, and no bonus line is
                    // added.
                    if (env <= 0m) plan.Exceptions.Add(new PlanException(code, "TARGET_NOT_SET", $"Scheme {scheme.Name} pays on a {tg.Measure} target but no target is set for {code} for {string.Join(", ", months)}. No bonus is calculated.", null, measure));
                    else
                    {
                        // Band is null when achievement is below the first band, which the reason
                        // text states.
                        var (pctTgt, band, fee) = CommissionMath.TargetBonus(tg, measure, env, dec);
                        decimal done = stmtBooked.GetValueOrDefault((emp, scheme.Id, "TARGET_BONUS", DateKey(wStart)));
                        decimal delta = fee - done;
                        // The target bonus is the last step for this salesman, so continue only
                        // moves to the next salesman.
                        if (delta == 0m) continue;
                        plan.Add(new PlanLine
                        {
                            Kind = "TARGET_BONUS", SourceKey = $"G:{DateKey(wStart)}:{to:yyyy-MM}",
                            EmployeeId = emp, EmployeeCode = code, EventDate = to,
                            Calc = new CommissionCalc(scheme.Id, "target", tg.Measure == "GP" ? "GROSS_PROFIT" : "NET_SALES",
                                measure, 0m, band?.Pct, null, 1m, delta, $"Achievement {measure:0.00} of target {env:0.00} = {pctTgt:0.##}%{(band is null ? ", below the first band" : "")}: bonus {fee:0.00} to date, less {done:0.00} already booked = {delta:0.00}", null),
                            Extra = new { measure, target = env, pct = pctTgt, fee, window = DateKey(wStart), bookedBefore = done }
                        });
                    }
                }
            }
        }

        // Override to a team, common base
        foreach (var scheme in s.Schemes.Where(x => x.Override is not null))
        {
            // Schemes reach here only when Override is set.
            var ov = scheme.Override!;
            // Same validity overlap test as for tiers.
            if (to < scheme.From || (scheme.To is { } te && from > te)) continue;
            var team = s.Teams.FirstOrDefault(x => x.Id == ov.TeamId);
            // Both the team and a live manager must be found; otherwise an OVERRIDE_SETUP
            // exception is raised and the scheme is skipped.
            if (team is null || !byCode.TryGetValue(ov.ManagerCode.ToUpperInvariant(), out var mgr))
            { plan.Exceptions.Add(new PlanException(ov.ManagerCode, "OVERRIDE_SETUP", $"Scheme {scheme.Name}: the override team or manager is not known.", null, 0m)); continue; }
            // Member codes are de-duplicated and kept only when they belong to a live employee.
            var members = team.MemberCodes.Select(c => c.ToUpperInvariant()).Distinct().Where(byCode.ContainsKey).Select(c => byCode[c].Id).ToHashSet();
            // The base is every origin of the scheme that belongs to a team member, whatever its
            // timing, less the manager's own when the override excludes them.
            var basis = origins.Where(o => o.SchemeId == scheme.Id && members.Contains(o.EmployeeId) && !(ov.ExcludeOwnSales && o.EmployeeId == mgr.Item1)).ToList();
            // TEAM_GP sums gross profit and TEAM_COMMISSION sums commission amounts; any other
            // base sums net sales.
            decimal baseV = ov.Base switch
            {
                "TEAM_GP" => basis.Sum(o => o.Gp),
                "TEAM_COMMISSION" => basis.Sum(o => o.Amount),
                _ => basis.Sum(o => o.Net)
            };
            decimal target = CommissionMath.OverrideAmount(ov, baseV, dec);
            // Unlike tiers, earlier override bookings are looked up by the period start.
            decimal done = stmtBooked.GetValueOrDefault((mgr.Item1, scheme.Id, "OVERRIDE", DateKey(from)));
            decimal delta = target - done;
            if (delta == 0m) continue;
            // Any base other than TEAM_GP is labelled NET_SALES in the calculation, including
            // TEAM_COMMISSION.
            plan.Add(new PlanLine
            {
                Kind = "OVERRIDE", SourceKey = $"O:{DateKey(from)}:{to:yyyy-MM}",
                EmployeeId = mgr.Item1, EmployeeCode = ov.ManagerCode.ToUpperInvariant(), EventDate = to,
                Calc = new CommissionCalc(scheme.Id, "override", ov.Base == "TEAM_GP" ? "GROSS_PROFIT" : "NET_SALES",
                    baseV, 0m, ov.ManagerPct, null, 1m, delta, $"{ov.ManagerPct:0.####}% of the team's {ov.Base.ToLowerInvariant().Replace("team_", "").Replace('_', ' ')} {baseV:0.00} ({team.Name}) = {target:0.00}, less {done:0.00} already booked = {delta:0.00}", null),
                Extra = new { baseV, teamName = team.Name, members = members.Count, bookedBefore = done }
            });
        }

        // Narrow the plan to one salesman when asked.
        if (employeeId is { } only)
        {
            // Removes the other salesmen's lines but keeps every OVERRIDE line. Exceptions and new
            // origins are left as they are.
            plan.Lines.RemoveAll(l => l.EmployeeId != only && l.Kind != "OVERRIDE");
        }

        // The caller receives lines, exceptions and new origins together.
        return plan;
    }
}
