/*
 * Serves the corporate tax endpoints: reading the rate rule in force on a date, previewing or
 * saving a computation, listing saved computations and reloading one. Preview and save share
 * ComputeAsync. It gates on the taxation feature, reads the base currency, resolves the period and
 * validates adjustments. It then limits ledger totals to the user's branch codes and passes
 * income, profit and the rule in force at period end to the domain calculator. Save also writes
 * the result header and its adjustment lines in one transaction. The two read endpoints rebuild
 * the response from those stored columns instead of recomputing. Each handler opens one connection
 * and reuses it for every query in that request.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Corporate tax computation. Revenue and expense flows come from the real
/// General Ledger and are ring-fenced to the branch scope; the analyst layers
/// accounting adjustments, any small business relief election and the free
/// zone flag on top. PREVIEW computes only; SAVE snapshots the figures so the
/// handed-off computation stays stable.
///
/// The rate rule is chosen by <b>period end</b>: what was in force on the last
/// day of the financial year decides the band, the rate and the SBR
/// conditions for the whole year.
/// </summary>
internal static class CorporateTaxApi
{
    // ---- GET /api/corporate-tax/rule -------------------------------------

    public static async Task<IResult> RuleAsync(string? on, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // A non-null gate is a ready error result and is returned before any database work; null
        // means the taxation feature is available.
        var gate = ApiErrors.FeatureGate(ent, Feature.Taxation);
        if (gate is not null) return gate;
        // A blank `on` falls back to today; only a non-blank value that fails exact yyyy-MM-dd
        // parsing is rejected.
        if (!TryDate(on, DateOnly.FromDateTime(DateTime.Today), out var onDate))
            return ApiErrors.Validation("on must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Uses the same lookup ComputeCoreAsync applies to a period's last day, so passing that
        // day shows the rule a computation would use. When no rule row matches, this returns the
        // Default rule rather than an error.
        var rule = await LoadRuleAsync(conn, companyId, onDate, ct);
        return Results.Ok(RuleDto(rule));
    }

    // ---- POST /api/corporate-tax/preview ---------------------------------

    public static async Task<IResult> PreviewAsync(CorporateTaxRequest request, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => await ComputeAsync(request, persist: false, ent, db, scope, ct);

    // ---- POST /api/corporate-tax/save ------------------------------------

    public static async Task<IResult> SaveAsync(CorporateTaxRequest request, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => await ComputeAsync(request, persist: true, ent, db, scope, ct);

    // ---- GET /api/corporate-tax/history ----------------------------------

    public static async Task<IResult> HistoryAsync(string? from, string? to, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Taxation);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        // Both bounds are optional and independent here, unlike ResolvePeriodAsync, which rejects
        // one date without the other.
        if (!TryOptionalDate(from, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryOptionalDate(to, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // Only computations whose whole period lies inside the bounds are listed. A null bound
        // disables its test through the IS NULL check. Repeated saves of the same period appear
        // newest first, and at most 500 rows are returned.
        var rows = await conn.QueryAsync<HistoryRow>(new CommandDefinition(
            """
            SELECT id AS Id, period_from AS PeriodFrom, period_to AS PeriodTo,
                   revenue AS Revenue, taxable_income AS TaxableIncome,
                   relief_elected AS ReliefElected, relief_eligible AS ReliefEligible,
                   relief_applied AS ReliefApplied, tax_payable AS TaxPayable,
                   computed_at AS ComputedAt, note AS Note
            FROM ct_computation
            WHERE company_id = @CompanyId AND NOT is_deleted
              AND (@From::date IS NULL OR period_from >= @From::date)
              AND (@To::date   IS NULL OR period_to   <= @To::date)
            ORDER BY period_from DESC, computed_at DESC
            LIMIT 500
            """,
            new { CompanyId = companyId, From = fromDate is null ? (string?)null : Iso(fromDate.Value),
                                        To = toDate is null ? (string?)null : Iso(toDate.Value) },
            cancellationToken: ct));
        // ComputedAt is written in the round-trip "O" format, keeping its offset, so clients can
        // parse it without a culture.
        return Results.Ok(rows.Select(r => new CorporateTaxHistoryRowDto(r.Id, Iso(r.PeriodFrom), Iso(r.PeriodTo),
            r.Revenue, r.TaxableIncome, r.ReliefElected, r.ReliefEligible, r.ReliefApplied, r.TaxPayable,
            r.ComputedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture), r.Note)).ToList());
    }

    // ---- GET /api/corporate-tax/{id} -------------------------------------

    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Taxation);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Filtering on company_id as well as id means an id belonging to another company yields
        // not found rather than its data.
        var row = await conn.QuerySingleOrDefaultAsync<StoredRow>(new CommandDefinition(
            """
            SELECT id AS Id, period_from AS PeriodFrom, period_to AS PeriodTo, revenue AS Revenue,
                   accounting_profit AS AccountingProfit, add_backs AS AddBacks,
                   deductions AS Deductions, taxable_before_relief AS TaxableBeforeRelief,
                   relief_elected AS ReliefElected, relief_eligible AS ReliefEligible,
                   relief_applied AS ReliefApplied, relief_outcome AS ReliefOutcome,
                   free_zone AS FreeZone,
                   taxable_income AS TaxableIncome, zero_rate_band AS ZeroRateBand,
                   taxable_at_rate AS TaxableAtRate, standard_rate AS StandardRate,
                   sbr_revenue_cap AS SbrRevenueCap, sbr_last_period_end AS SbrLastPeriodEnd,
                   tax_payable AS TaxPayable, computed_at AS ComputedAt, note AS Note
            FROM ct_computation
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (row is null)
            return ApiErrors.NotFound($"corporate tax computation '{id}' not found.");

        // Lines come back ordered by line_no, which PersistAsync numbers from 1 in submission
        // order, so adjustments reappear in the order they were saved.
        var lines = await conn.QueryAsync<LineRow>(new CommandDefinition(
            """
            SELECT code AS Code, description AS Description, kind AS Kind, amount AS Amount
            FROM ct_computation_line
            WHERE computation_id = @Id AND NOT is_deleted
            ORDER BY line_no
            """,
            new { Id = id }, cancellationToken: ct));

        // The currency is read now rather than stored with the computation, so a later change of
        // base currency changes the code shown on an old snapshot while its amounts stay as saved.
        var currency = await BaseCurrencyAsync(conn, companyId, ct);
        return Results.Ok(StoredDto(row, lines.AsList(), currency.Code));
    }

    // ---- shared compute --------------------------------------------------

    private static async Task<IResult> ComputeAsync(CorporateTaxRequest request, bool persist, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Taxation);
        if (gate is not null) return gate;
        // A missing body is treated as an empty request: no dates, so the current fiscal year is
        // used; both flags false; no adjustments; no note.
        request ??= new CorporateTaxRequest(null, null, false, false, null, null);

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Read before computing because its decimal count is handed to the calculator, and its
        // code goes into the response.
        var currency = await BaseCurrencyAsync(conn, companyId, ct);

        // Period errors return before adjustments are checked, so a request with both faults
        // reports only the period problem.
        var period = await ResolvePeriodAsync(conn, companyId, request.From, request.To, ct);
        if (period.Error is not null) return period.Error;

        if (!TryAdjustments(request.Adjustments, out var adjustments, out var adjError))
            return ApiErrors.Validation(adjError!);

        // Null means no branch filter. An empty array is a real filter that matches no branch, so
        // such a user gets zero income and expense rather than company-wide totals.
        var branchScope = await BranchCodesAsync(conn, companyId, scope, ct);
        var computation = await ComputeCoreAsync(conn, companyId, period.From, period.To, branchScope,
            adjustments, request.SmallBusinessReliefElected, request.FreeZone, currency.Decimals, ct);

        Guid? id = null;
        string? computedAt = null;
        // Preview and save run the identical computation. Only save writes rows and gets an id and
        // timestamp; preview returns both as null.
        if (persist)
        {
            var userId = await scope.UserIdAsync(ct);
            (id, computedAt) = await PersistAsync(conn, companyId, userId, computation, adjustments,
                branchScope, (request.Note ?? "").Trim(), ct);
        }
        // The note is trimmed the same way as in PersistAsync, so a save's response matches what
        // was stored.
        return Results.Ok(ToDto(id, computation, adjustments, currency.Code, computedAt, (request.Note ?? "").Trim()));
    }

    /// <summary>Computes the tax for a period from the ledger basis and the rule in force at period end.</summary>
    internal static async Task<Talroria.Edge.Domain.CorporateTax.CorporateTaxComputation> ComputeCoreAsync(
        NpgsqlConnection conn, Guid companyId, DateOnly from, DateOnly to, string[]? branchCodes,
        IReadOnlyList<Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment>? adjustments,
        bool reliefElected, bool freeZone, int decimals, CancellationToken ct)
    {
        // Income is passed twice, alone and net of expense. For example, income 500,000 and
        // expense 320,000 give 500,000 and 180,000.
        var (income, expense) = await LoadBasisAsync(conn, companyId, from, to, branchCodes, ct);
        var rule = await LoadRuleAsync(conn, companyId, to, ct);
        var basis = new Talroria.Edge.Domain.CorporateTax.CorporateTaxBasis(
            from, to, income, income - expense, adjustments, reliefElected, freeZone);
        return Talroria.Edge.Domain.CorporateTax.CorporateTaxCalculator.Compute(basis, rule, decimals);
    }

    private static async Task<(decimal Income, decimal Expense)> LoadBasisAsync(NpgsqlConnection conn,
        Guid companyId, DateOnly from, DateOnly to, string[]? branchCodes, CancellationToken ct)
    {
        // Income accounts sum credit minus debit and expense accounts debit minus credit, so both
        // totals are positive for normal balances; a debit to income lowers income. Only non-group
        // accounts count. The document date range includes both ends. COALESCE returns zeros when
        // nothing matches, so QuerySingleAsync always gets a row.
        return await conn.QuerySingleAsync<(decimal, decimal)>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(CASE WHEN a.root = 'INCOME'  THEN g.credit - g.debit ELSE 0 END), 0) AS Income,
                   COALESCE(SUM(CASE WHEN a.root = 'EXPENSE' THEN g.debit - g.credit ELSE 0 END), 0) AS Expense
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            JOIN doc d     ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT a.is_group
              AND a.root IN ('INCOME', 'EXPENSE')
              AND d.doc_date BETWEEN @From::date AND @To::date
              AND (@BranchCodes::text[] IS NULL
                   OR d.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
            """,
            new { CompanyId = companyId, From = Iso(from), To = Iso(to), BranchCodes = branchCodes },
            cancellationToken: ct));
    }

    private static async Task<Talroria.Edge.Domain.CorporateTax.CorporateTaxRule> LoadRuleAsync(NpgsqlConnection conn,
        Guid companyId, DateOnly periodEnd, CancellationToken ct)
    {
        // Matches rules whose window contains the period end, with effective_to inclusive and null
        // meaning open-ended. If windows overlap, the latest effective_from wins: a rule starting
        // in an earlier year and one starting this year, both open, both match a period ending
        // mid-year, and the newer one is used.
        var row = await conn.QuerySingleOrDefaultAsync<RuleRow>(new CommandDefinition(
            """
            SELECT id AS Id, effective_from AS EffectiveFrom, effective_to AS EffectiveTo,
                   zero_rate_band AS ZeroRateBand, standard_rate AS StandardRate,
                   sbr_revenue_cap AS SbrRevenueCap, sbr_last_period_end AS SbrLastPeriodEnd,
                   source AS Source
            FROM ct_rate_rule
            WHERE company_id = @CompanyId AND NOT is_deleted
              AND effective_from <= @PeriodEnd::date
              AND (effective_to IS NULL OR effective_to >= @PeriodEnd::date)
            ORDER BY effective_from DESC
            LIMIT 1
            """,
            new { CompanyId = companyId, PeriodEnd = Iso(periodEnd) }, cancellationToken: ct));
        // A null Source becomes an empty string so the rule always carries text.
        return row is null
            ? Talroria.Edge.Domain.CorporateTax.CorporateTaxRule.Default
            : new Talroria.Edge.Domain.CorporateTax.CorporateTaxRule(row.Id, row.EffectiveFrom, row.EffectiveTo,
                row.ZeroRateBand, row.StandardRate, row.SbrRevenueCap, row.SbrLastPeriodEnd, row.Source ?? "");
    }

    /// <summary>
    /// Picks the file period: an explicit FROM+TO wins; otherwise the current
    /// fiscal year, i.e. the most recent run of 12 months starting on the
    /// configured fiscal_start month.
    /// </summary>
    internal static async Task<(DateOnly From, DateOnly To, IResult? Error)> ResolvePeriodAsync(
        NpgsqlConnection conn, Guid companyId, string? from, string? to, CancellationToken ct)
    {
        var hasFrom = !string.IsNullOrWhiteSpace(from);
        var hasTo = !string.IsNullOrWhiteSpace(to);
        // Supplying exactly one of the two dates is rejected rather than filled in.
        if (hasFrom != hasTo)
            return (default, default, ApiErrors.Validation("from and to must be supplied together."));
        if (hasFrom)
        {
            if (!TryDate(from, default, out var f)) return (default, default, ApiErrors.Validation("from must be a YYYY-MM-DD date."));
            if (!TryDate(to, default, out var t)) return (default, default, ApiErrors.Validation("to must be a YYYY-MM-DD date."));
            // Equal dates are allowed and give a one-day period.
            if (t < f) return (default, default, ApiErrors.Validation("to must not be before from."));
            return (f, t, null);
        }
        var start = await FiscalStartMonthAsync(conn, companyId, ct);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // With fiscal start month 4, a February today gives month 2 < 4, so the year began last
        // April and runs to this March. A May today gives this April to next March. The resolved
        // year may not have ended yet.
        var year = today.Month >= start ? today.Year : today.Year - 1;
        var begins = new DateOnly(year, start, 1);
        // Adding a year and stepping back a day gives the day before the next start, so start
        // month 1 yields a calendar year and the end stays correct across leap years.
        return (begins, begins.AddYears(1).AddDays(-1), null);
    }

    /// <summary>The whole financial year holding a given year label.</summary>
    internal static async Task<(DateOnly From, DateOnly To)> FinancialYearAsync(NpgsqlConnection conn,
        Guid companyId, int year, CancellationToken ct)
    {
        // The year label is the calendar year in which the fiscal year begins: start month 7 with
        // label Y runs from July of Y through June of Y+1.
        var start = await FiscalStartMonthAsync(conn, companyId, ct);
        var begins = new DateOnly(year, start, 1);
        return (begins, begins.AddYears(1).AddDays(-1));
    }

    private static async Task<int> FiscalStartMonthAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var start = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT fiscal_start FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));
        // A null column, a missing company or a month outside 1–12 all fall back to January.
        return start is >= 1 and <= 12 ? start!.Value : 1;
    }

    internal static async Task<(string Code, int Decimals)> BaseCurrencyAsync(NpgsqlConnection conn,
        Guid companyId, CancellationToken ct)
    {
        // LEFT JOIN keeps the company's code even when no currency row matches, and the match
        // ignores case. If the company is missing, the default tuple has nulls, and the fallbacks
        // below apply.
        var row = await conn.QuerySingleOrDefaultAsync<(string? Code, int? Decimals)>(new CommandDefinition(
            """
            SELECT c.base_currency AS Code, cur.decimals AS Decimals
            FROM company c
            LEFT JOIN currency cur ON UPPER(cur.code) = UPPER(c.base_currency) AND NOT cur.is_deleted
            WHERE c.id = @CompanyId
            """,
            new { CompanyId = companyId }, cancellationToken: ct));
        // The code is trimmed and upper-cased, and blank falls back to a fixed code. Missing
        // decimals default to 2 before normalization.
        return (string.IsNullOrWhiteSpace(row.Code) ? "AED" : row.Code!.Trim().ToUpperInvariant(),
                Talroria.Edge.Domain.MoneyMath.NormalizeDecimals(row.Decimals ?? 2));
    }

    /// <summary>
    /// The branch codes the analyst may compute for (null = the whole
    /// company). The Revenue and expense flows come from the ledger, and the
    /// ledger is the one place the server can enforce branch scope — so a
    /// company-wide figure would simply be wrong for a scoped user, not just
    /// stale.
    /// </summary>
    private static async Task<string[]?> BranchCodesAsync(NpgsqlConnection conn, Guid companyId,
        RequestScope scope, CancellationToken ct)
    {
        var user = await scope.UserAsync(ct);
        // A user with effective access to all branches gets null, meaning the ledger query applies
        // no branch filter.
        if (user is null || user.EffectiveAllBranches) return null;
        // Returns an empty array rather than null, so the result still filters and yields zero
        // totals instead of widening to the whole company.
        if (user.AllowedBranchIds.Count == 0) return Array.Empty<string>();
        // Inactive or deleted branches are dropped. Codes are returned because the ledger query
        // maps them back to ids and PersistAsync stores them on the snapshot. Ordering by code
        // keeps the stored list stable.
        var codes = await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT code FROM branch
            WHERE company_id = @CompanyId AND id = ANY(@BranchIds) AND is_active AND NOT is_deleted
            ORDER BY code
            """,
            new { CompanyId = companyId, BranchIds = user.AllowedBranchIds.ToArray() }, cancellationToken: ct));
        // Blank codes are dropped. If every code is blank the result is empty, which again gives
        // zero totals.
        return codes.Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
    }

    // ---- validation ------------------------------------------------------

    private static bool TryAdjustments(IReadOnlyList<CorporateTaxAdjustmentDto>? input,
        out List<Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment> adjustments, out string? error)
    {
        adjustments = new List<Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment>();
        error = null;
        // Each item is paired with its index for messages and default codes. Validation stops at
        // the first bad item, and null input succeeds with an empty list.
        foreach (var (l, i) in (input ?? Array.Empty<CorporateTaxAdjustmentDto>()).Select((l, i) => (l, i)))
        {
            var description = (l.Description ?? "").Trim();
            // Messages number items from 1, matching how a user counts them.
            if (description.Length == 0) { error = $"adjustment {i + 1} needs a description."; return false; }
            // Zero passes this check; only amounts below zero are rejected.
            if (l.Amount < 0)
            {
                // Sign is carried by the kind; a negative would reverse it.
                error = $"adjustment '{description}' must not be negative — use the other kind instead.";
                return false;
            }
            // Kind matching ignores case and surrounding spaces and accepts two spellings of
            // add-back. Anything else, including blank, maps to null and is rejected below.
            var kind = (l.Kind ?? "").Trim().ToUpperInvariant() switch
            {
                "ADD_BACK" or "ADDBACK" => Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustmentKind.AddBack,
                "DEDUCTION" => Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustmentKind.Deduction,
                _ => (Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustmentKind?)null,
            };
            if (kind is null) { error = $"adjustment '{description}' has kind '{l.Kind}'; expected ADD_BACK or DEDUCTION."; return false; }
            // A blank code becomes ADJ-n from the item's position, so a third item without a code
            // gets ADJ-3. Codes are upper-cased, and duplicates are accepted as given.
            var code = (l.Code ?? "").Trim().ToUpperInvariant();
            adjustments.Add(new Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment(
                code.Length == 0 ? $"ADJ-{i + 1}" : code, description, kind.Value, l.Amount));
        }
        return true;
    }

    // ---- persistence ------------------------------------------------------

    private static async Task<(Guid Id, string ComputedAt)> PersistAsync(NpgsqlConnection conn, Guid companyId,
        Guid userId, Talroria.Edge.Domain.CorporateTax.CorporateTaxComputation c,
        IReadOnlyList<Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment> adjustments,
        string[]? branchCodes, string note, CancellationToken ct)
    {
        // The header and its lines share one transaction, so disposing it uncommitted after a
        // failed line insert leaves no partial computation behind.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The rule's figures are copied into the row at save time so GetAsync can rebuild the
        // result without the rate rule table. The zero-rate band stored is the one the computation
        // used. RETURNING supplies the database-assigned id and computed_at.
        var saved = await conn.QuerySingleAsync<(Guid Id, DateTimeOffset ComputedAt)>(new CommandDefinition(
            """
            INSERT INTO ct_computation (
                company_id, period_from, period_to, revenue, accounting_profit, add_backs,
                deductions, taxable_before_relief, relief_elected, relief_eligible, relief_applied,
                relief_outcome, free_zone, taxable_income, taxable_at_rate, tax_payable, rule_id,
                zero_rate_band, standard_rate, sbr_revenue_cap, sbr_last_period_end, branch_codes,
                note, computed_by, updated_by)
            VALUES (
                @CompanyId, @PeriodFrom::date, @PeriodTo::date, @Revenue, @AccountingProfit, @AddBacks,
                @Deductions, @TaxableBeforeRelief, @ReliefElected, @ReliefEligible, @ReliefApplied,
                @ReliefOutcome, @FreeZone, @TaxableIncome, @TaxableAtRate, @TaxPayable, @RuleId,
                @ZeroRateBand, @StandardRate, @SbrRevenueCap, @SbrLastPeriodEnd::date, @BranchCodes,
                @Note, @UserId, @UserId)
            RETURNING id AS Id, computed_at AS ComputedAt
            """,
            new
            {
                CompanyId = companyId,
                PeriodFrom = Iso(c.PeriodFrom), PeriodTo = Iso(c.PeriodTo),
                c.Revenue, c.AccountingProfit, c.AddBacks, c.Deductions, c.TaxableBeforeRelief,
                c.ReliefElected, c.ReliefEligible, c.ReliefApplied,
                ReliefOutcome = Talroria.Edge.Domain.CorporateTax.CorporateTaxCalculator.OutcomeCode(c.ReliefOutcome),
                c.FreeZone, c.TaxableIncome, c.TaxableAtRate, c.TaxPayable,
                RuleId = c.Rule.Id, ZeroRateBand = c.ZeroRateBandUsed, c.StandardRate,
                SbrRevenueCap = c.Rule.SmallBusinessReliefRevenueCap,
                SbrLastPeriodEnd = c.Rule.SmallBusinessReliefLastPeriodEnd is null
                    ? (string?)null : Iso(c.Rule.SmallBusinessReliefLastPeriodEnd.Value),
                BranchCodes = branchCodes, Note = note, UserId = userId,
            },
            transaction: tx, cancellationToken: ct));

        // Line numbers start at 1 in list order, and GetAsync sorts on them.
        var lineNo = 0;
        foreach (var l in adjustments)
        {
            // Kind is written in its canonical spelling even when the request used the alternative
            // one.
            lineNo++;
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO ct_computation_line (
                    computation_id, company_id, line_no, code, description, kind, amount, updated_by)
                VALUES (@ComputationId, @CompanyId, @LineNo, @Code, @Description, @Kind, @Amount, @UserId)
                """,
                new
                {
                    ComputationId = saved.Id, CompanyId = companyId, LineNo = lineNo,
                    Code = l.Code, Description = l.Description,
                    Kind = l.Kind == Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustmentKind.AddBack ? "ADD_BACK" : "DEDUCTION",
                    l.Amount, UserId = userId,
                },
                transaction: tx, cancellationToken: ct));
        }
        // Committing only after every line insert succeeds means a reload never sees a header
        // without all its lines.
        await tx.CommitAsync(ct);
        // Formatted the same way as HistoryAsync and StoredDto, so saved and reloaded responses
        // carry identical timestamp text.
        return (saved.Id, saved.ComputedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
    }

    // ---- DTO mapping -----------------------------------------------------

    private static CorporateTaxRuleDto RuleDto(Talroria.Edge.Domain.CorporateTax.CorporateTaxRule r) => new(
        r.ZeroRateBand, r.StandardRate, r.SmallBusinessReliefRevenueCap,
        r.SmallBusinessReliefLastPeriodEnd is null ? null : Iso(r.SmallBusinessReliefLastPeriodEnd.Value),
        Iso(r.EffectiveFrom), r.EffectiveTo is null ? null : Iso(r.EffectiveTo.Value), r.Source);

    /// <summary>
    /// The relief note is derived from the live computation. Adjustments are echoed with canonical
    /// kinds and any generated ADJ-n codes, so the response shows what would be or was stored.
    /// </summary>
    private static CorporateTaxResultDto ToDto(Guid? id, Talroria.Edge.Domain.CorporateTax.CorporateTaxComputation c,
        IReadOnlyList<Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustment> adjustments,
        string currency, string? computedAt, string note) => new(
        id, Iso(c.PeriodFrom), Iso(c.PeriodTo), c.Revenue, c.AccountingProfit, c.AddBacks, c.Deductions,
        c.TaxableBeforeRelief, c.ReliefElected, c.ReliefEligible,
        Talroria.Edge.Domain.CorporateTax.CorporateTaxCalculator.OutcomeCode(c.ReliefOutcome),
        Talroria.Edge.Domain.CorporateTax.CorporateTaxCalculator.ReliefNote(c),
        c.ReliefApplied, c.FreeZone, c.TaxableIncome, c.ZeroRateBandUsed, c.TaxableAtRate, c.StandardRate,
        c.TaxPayable, currency, RuleDto(c.Rule),
        adjustments.Select(a => new CorporateTaxAdjustmentDto(a.Code, a.Description,
            a.Kind == Talroria.Edge.Domain.CorporateTax.CorporateTaxAdjustmentKind.AddBack ? "ADD_BACK" : "DEDUCTION",
            a.Amount)).ToList(),
        computedAt, note);

    private static CorporateTaxResultDto StoredDto(StoredRow r, IReadOnlyList<LineRow> lines, string currency)
    {
        // Parses the stored outcome code back so it can be re-rendered and fed to the note
        // builder.
        var outcome = Talroria.Edge.Domain.CorporateTax.CorporateTaxCalculator.OutcomeFromCode(r.ReliefOutcome);
        // The rebuilt rule has no id and uses the computation's own period as its effective
        // window. Its source text names the save day, so it reflects the figures used at save
        // time, not the current rule table.
        var rule = new Talroria.Edge.Domain.CorporateTax.CorporateTaxRule(
            null, r.PeriodFrom, r.PeriodTo, r.ZeroRateBand, r.StandardRate,
            r.SbrRevenueCap, r.SbrLastPeriodEnd,
            "As computed on " + r.ComputedAt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // The relief note is regenerated from the stored revenue, cap and last period end, so its
        // wording follows the calculator's current text while the figures stay as saved.
        return new CorporateTaxResultDto(r.Id, Iso(r.PeriodFrom), Iso(r.PeriodTo), r.Revenue, r.AccountingProfit,
            r.AddBacks, r.Deductions, r.TaxableBeforeRelief, r.ReliefElected, r.ReliefEligible,
            Talroria.Edge.Domain.CorporateTax.CorporateTaxCalculator.OutcomeCode(outcome),
            Talroria.Edge.Domain.CorporateTax.CorporateTaxCalculator.ReliefNote(outcome,
                r.Revenue, r.SbrRevenueCap, r.SbrLastPeriodEnd),
            r.ReliefApplied,
            r.FreeZone, r.TaxableIncome, r.ZeroRateBand, r.TaxableAtRate, r.StandardRate, r.TaxPayable,
            currency, RuleDto(rule),
            lines.Select(l => new CorporateTaxAdjustmentDto(l.Code, l.Description, l.Kind, l.Amount)).ToList(),
            r.ComputedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture), r.Note);
    }

    /// <summary>
    /// Invariant culture keeps the digits and separators fixed regardless of the server's culture
    /// settings.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank input succeeds with the fallback. Otherwise the trimmed text must match yyyy-MM-dd
    /// exactly, so a month or day without a leading zero fails.
    /// </summary>
    private static bool TryDate(string? raw, DateOnly fallback, out DateOnly value)
    {
        if (string.IsNullOrWhiteSpace(raw)) { value = fallback; return true; }
        return DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Same parsing as TryDate, but absence is reported as null rather than replaced, so callers
    /// can tell "not given" from a date.
    /// </summary>
    private static bool TryOptionalDate(string? raw, out DateOnly? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(raw)) return true;
        if (!DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            return false;
        value = d;
        return true;
    }

    /// <summary>
    /// Filled by Dapper through the column aliases in LoadRuleAsync. The alias names must match
    /// these property names.
    /// </summary>
    private sealed class RuleRow
    {
        public Guid Id { get; set; }
        public DateOnly EffectiveFrom { get; set; }
        public DateOnly? EffectiveTo { get; set; }
        public decimal ZeroRateBand { get; set; }
        public decimal StandardRate { get; set; }
        public decimal SbrRevenueCap { get; set; }
        public DateOnly? SbrLastPeriodEnd { get; set; }
        public string? Source { get; set; }
    }

    /// <summary>
    /// Holds only the columns the history list shows, so the list query stays narrower than the
    /// single-item read.
    /// </summary>
    private sealed class HistoryRow
    {
        public Guid Id { get; set; }
        public DateOnly PeriodFrom { get; set; }
        public DateOnly PeriodTo { get; set; }
        public decimal Revenue { get; set; }
        public decimal TaxableIncome { get; set; }
        public bool ReliefElected { get; set; }
        public bool ReliefEligible { get; set; }
        public decimal ReliefApplied { get; set; }
        public decimal TaxPayable { get; set; }
        public DateTimeOffset ComputedAt { get; set; }
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// ReliefOutcome holds the stored code string and is turned back into an outcome by StoredDto.
    /// </summary>
    private sealed class StoredRow
    {
        public Guid Id { get; set; }
        public DateOnly PeriodFrom { get; set; }
        public DateOnly PeriodTo { get; set; }
        public decimal Revenue { get; set; }
        public decimal AccountingProfit { get; set; }
        public decimal AddBacks { get; set; }
        public decimal Deductions { get; set; }
        public decimal TaxableBeforeRelief { get; set; }
        public bool ReliefElected { get; set; }
        public bool ReliefEligible { get; set; }
        public decimal ReliefApplied { get; set; }
        public string ReliefOutcome { get; set; } = "";
        public bool FreeZone { get; set; }
        public decimal TaxableIncome { get; set; }
        public decimal ZeroRateBand { get; set; }
        public decimal TaxableAtRate { get; set; }
        public decimal StandardRate { get; set; }
        public decimal SbrRevenueCap { get; set; }
        public DateOnly? SbrLastPeriodEnd { get; set; }
        public decimal TaxPayable { get; set; }
        public DateTimeOffset ComputedAt { get; set; }
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// Kind stays the stored text and goes into the response without being parsed back into the
    /// enum.
    /// </summary>
    private sealed class LineRow
    {
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
        public string Kind { get; set; } = "";
        public decimal Amount { get; set; }
    }
}
