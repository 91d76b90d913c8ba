using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>Fixed-asset maths: a depreciation run, a disposal.</summary>
internal static class AssetPlanner
{
    /// <summary>The per-asset state the planners work from: the register row, its ledger roll-up, and the live cost centre code.</summary>
    internal const string StateSql = """
        SELECT a.id AS Id, a.code AS Code, a.name AS Name, a.status AS Status, a.source_kind AS SourceKind,
               a.cost AS RegisteredCost, a.opening_accum_dep AS OpeningAccum, a.residual_value AS Residual,
               a.life_months AS LifeMonths, a.method AS Method, a.rb_rate AS RbRate, a.dep_start_date AS DepStart,
               a.asset_account_id AS AssetAccountId, a.accum_dep_account_id AS AccumAccountId,
               a.dep_expense_account_id AS ExpenseAccountId, a.cost_center_id AS CostCenterId, cc.code AS CostCenterCode,
               a.branch_id AS BranchId,
               COALESCE(SUM(l.cost_delta), 0) AS LedgerCost,
               COALESCE(SUM(l.accum_delta), 0) AS LedgerAccum,
               COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event = 'DEP' AND l.period = @Period), 0) AS PeriodCharge,
               COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event = 'DEP' AND l.period > @Period), 0) AS LaterCharge
        FROM fixed_asset a
        LEFT JOIN cost_center cc ON cc.id = a.cost_center_id
        LEFT JOIN asset_ledger l ON l.asset_id = a.id AND NOT l.is_deleted
        WHERE a.company_id = @CompanyId AND NOT a.is_deleted
        """;

    /// <summary>The last day of a monthly depreciation period.</summary>
    internal static DateOnly MonthEndOrThrow(string period)
    {
        if (!Depreciation.TryParsePeriod(period, out _, out _))
        {
            throw new TalroriaPostingException("DEP_PERIOD", $"Depreciation period '{period}' must look like 2026-03.");
        }
        return Depreciation.MonthEnd(period);
    }

    /// <summary>
    /// Plans one depreciation period for the company's active assets: each asset's charge and why it sits out.
    /// The charge is the schedule's month <c>m</c> computed against the ledger's actual accumulated depreciation.
    ///
    /// Two cases refuse rather than plan a charge: an asset with DEP already posted in a LATER month, and an asset
    /// whose ledger does not match the schedule before this month.
    /// </summary>
    internal static async Task<List<DepPlanRow>> PlanDepreciationAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string period, Guid[] ids, int decimals, CancellationToken ct)
    {
        var monthEnd = MonthEndOrThrow(period);
        var assets = (await conn.QueryAsync<AssetState>(new CommandDefinition(
            StateSql + """

              AND a.status = 'ACTIVE' AND a.dep_start_date <= @MonthEnd
              AND (NOT @HasIds OR a.id = ANY(@Ids))
            GROUP BY a.id, cc.code
            ORDER BY a.code
            """,
            new { CompanyId = companyId, Period = period, MonthEnd = monthEnd.ToDateTime(TimeOnly.MinValue), HasIds = ids.Length > 0, Ids = ids },
            tx, cancellationToken: ct))).AsList();

        // Every selected asset yields exactly one row, in asset-code order, whether it is charged
        // or not, so the caller sees why each one sits out.
        var rows = new List<DepPlanRow>(assets.Count);
        foreach (var a in assets)
        {
            var terms = a.Terms(a.LedgerCost);
            var m = Depreciation.MonthIndex(terms.DepStart, period);
            // A month index below 1 means the period falls before the asset's depreciation start,
            // so nothing is charged and the row only records the reason it sits out.
            if (m < 1)
            {
                rows.Add(new DepPlanRow(a, m, 0m, DepOutcome.NotStarted, null));
                continue;
            }
            // Any DEP already in this period makes a rerun a no-op instead of a second charge for
            // the same month.
            if (a.PeriodCharge != 0m)
            {
                rows.Add(new DepPlanRow(a, m, 0m, DepOutcome.AlreadyCharged, null));
                continue;
            }
            // Checked before the gap test because later DEP entries inflate the ledger's
            // accumulated sum, which would otherwise be reported as a missing month.
            if (a.LaterCharge != 0m)
            {
                rows.Add(new DepPlanRow(a, m, 0m, DepOutcome.OutOfOrder, $"Asset {a.Code} already has depreciation posted for a month after {period}. Cancel the later run first."));
                continue;
            }
            // The accumulated depreciation before this month, from the schedule, against what the ledger holds. A
            // mismatch means a prior run was missed; refuse now, naming the month that is missing.
            var expectedBefore = Depreciation.ExpectedAccumulated(terms, m - 1, decimals);
            // Exact equality after rounding to the company's decimals: both sides must be rounded
            // the same way or every asset would report a gap.
            if (a.LedgerAccum != expectedBefore)
            {
                rows.Add(new DepPlanRow(a, m, 0m, DepOutcome.Gap,
                    $"Asset {a.Code}: depreciation for an earlier month is missing (the ledger holds {a.LedgerAccum:0.00} but the schedule says {expectedBefore:0.00} before {period}). Post the missing months first."));
                continue;
            }
            // The charge is taken from the ledger's accumulated figure, so a schedule that is
            // already reached yields zero and the asset is reported as fully depreciated instead
            // of charged.
            var charge = Depreciation.Charge(terms, m, a.LedgerAccum, decimals);
            rows.Add(charge == 0m
                ? new DepPlanRow(a, m, 0m, DepOutcome.FullyDepreciated, null)
                : new DepPlanRow(a, m, charge, DepOutcome.Charge, null));
        }
        return rows;
    }

    /// <summary>
    /// The disposal figures: cost, the accumulated depreciation, the NBV, and the tax on the proceeds.
    /// The accumulated depreciation is the ledger's sum, and the WDV is read off the ledger rather than rebuilt from
    /// the schedule.
    /// </summary>
    internal static async Task<DisposalPlan> PlanDisposalAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid assetId, DateOnly date, decimal proceedsRaw, string? taxCodeText, int decimals, CancellationToken ct)
    {
        var period = Depreciation.PeriodOf(date);
        // Proceeds are rounded before the sign check and the tax, so the tax is computed on the
        // amount that is posted.
        var proceeds = MoneyMath.Round(proceedsRaw, decimals);
        if (proceeds < 0m)
        {
            throw new TalroriaPostingException("ASD_PROCEEDS", "The sale proceeds cannot be negative.");
        }
        var a = await conn.QuerySingleOrDefaultAsync<AssetState>(new CommandDefinition(
            StateSql + """

              AND a.id = @AssetId
            GROUP BY a.id, cc.code
            """,
            new { CompanyId = companyId, Period = period, AssetId = assetId },
            tx, cancellationToken: ct))
            ?? throw new TalroriaPostingException("ASD_ASSET", "The asset to dispose of was not found in this company.");
        if (a.Status != "ACTIVE")
        {
            throw new TalroriaPostingException("ASSET_STATE", $"Asset {a.Code} is {a.Status}; only an ACTIVE asset can be disposed of.");
        }
        // A disposal dated before a posted later DEP month would leave depreciation charged after
        // the asset left the books.
        if (a.LaterCharge != 0m)
        {
            throw new TalroriaPostingException("DISPOSAL_DATE", $"Asset {a.Code} has depreciation posted after {period}; a disposal cannot be dated before it. Cancel the later depreciation first or use a later date.");
        }

        // Depreciation must be posted through the month before the disposal.
        var terms = a.Terms(a.LedgerCost);
        // The due check runs through the month before the disposal; the disposal month itself is
        // never required to be depreciated.
        var priorMonthEnd = Depreciation.AddMonths(period, -1);
        var dueIndex = Depreciation.MonthIndex(terms.DepStart, priorMonthEnd);
        // An index below 1 means depreciation had not yet started by that month, so there is
        // nothing due to check.
        if (dueIndex >= 1)
        {
            var expectedAccum = Depreciation.ExpectedAccumulated(terms, dueIndex, decimals);
            // Only a shortfall is refused; a ledger holding more than the schedule still passes.
            if (a.LedgerAccum < expectedAccum)
            {
                throw new TalroriaPostingException("DISPOSAL_DEPRECIATION_PENDING",
                    $"Asset {a.Code}: depreciation is posted only up to {a.LedgerAccum:0.00} but {expectedAccum:0.00} is due through {priorMonthEnd}. Run depreciation through {priorMonthEnd} first.");
            }
        }

        var cost = a.LedgerCost;
        var accum = a.LedgerAccum;
        // WDV is ledger cost minus ledger accumulated, e.g. cost 12,000.00 and accumulated
        // 4,500.00 give 7,500.00; the gain is proceeds less this, so proceeds of 8,000.00 give
        // 500.00 and 7,000.00 give -500.00.
        var wdv = cost - accum;

        // Tax on the sale proceeds, from the active tax code.
        var code = taxCodeText?.Trim().ToUpperInvariant();
        TaxCodeRow? tax = null;
        decimal taxAmount = 0m;
        // Zero proceeds or no tax code means no lookup and no tax; an unknown or inactive code is
        // refused instead of silently untaxed.
        if (proceeds > 0m && !string.IsNullOrEmpty(code))
        {
            tax = await conn.QuerySingleOrDefaultAsync<TaxCodeRow>(new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, rate AS Rate, kind AS Kind, output_account AS OutputAccount
                FROM tax_code WHERE code = @Code AND is_active AND NOT is_deleted
                """,
                new { Code = code }, tx, cancellationToken: ct))
                ?? throw new TalroriaPostingException("ASD_TAX", $"Tax code '{code}' is not active.");
            if (tax.Kind == "RCM")
            {
                throw new TalroriaPostingException("ASD_TAX", "The sale of an asset cannot use the reverse-charge tax code.");
            }
            // The rate is a percentage: 8,000.00 at rate 18 gives 1,440.00, rounded to the
            // company's decimals.
            taxAmount = MoneyMath.Round(proceeds * tax.Rate / 100m, decimals);
        }
        return new DisposalPlan(a, cost, accum, wdv, proceeds, taxAmount, proceeds - wdv, tax);
    }
}
