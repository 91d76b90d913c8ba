using System.Globalization;
using System.Text.Json;

namespace Talroria.Edge.Domain;

/// <summary>
/// Commission calculations as pure functions — settings parsing, scheme pick, rule pick, the % and
/// per-unit rates, the margin/discount/below-cost soft guards, tiers, team targets, team
/// overrides, clawback earned-to-date, and the advance netting — so every number in the run is
/// checkable away from SQL.
///
/// 1) Scheme picking looks at the schemes active on the date that name the employee, one of the
///    employee's teams, or the branch; the highest scheme priority wins, and specificity
///    (employee > team > branch) breaks ties. Rule picking orders rule priority desc, then the
///    order in the settings; an empty dimension list matches everything.
///
/// 2) The soft guards: a sale below the scheme's minimum gross margin (ZERO = zero the rate,
///    HALF = half, SCALE = rate x actual margin / minimum) or above its maximum discount (ZERO or
///    HALF); optionally also a sale below cost (ZERO or HALF). Every guard that cuts a rate is
///    named in the line's note.
///
/// 3) Tiers: SLAB applies the band the whole period measure falls in at its rate; MARGINAL sums
///    each layer's slice x its rate; a UNITS measure pays per unit, any other a percentage.
///
/// 4) Team targets: band chosen by attainment = team measure / target x 100; the bonus is a
///    percentage of the measure or a fixed amount. Team override: the manager's percent of the
///    team's base.
///
/// 5) Clawback: earned to date = commission x collected / invoice, the whole commission once the
///    invoice is fully collected; a return is taken back at the rate of the original sale.
///
/// 6) Advance netting: the outstanding advance is recovered up to what the employee is owed.
/// </summary>
public static class CommissionMath
{
    // ------------------------------------------------------------------- settings

    /// <summary>Strict parse of the settings blob, listing every problem found.</summary>
    public static (CommissionSettings Settings, List<string> Errors) ParseSettings(string json)
    {
        var errors = new List<string>();
        // Empty or whitespace settings mean the feature is off, and no errors are reported.
        if (string.IsNullOrWhiteSpace(json)) return (CommissionSettings.Off, errors);
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { errors.Add("The commission settings are not valid JSON."); return (CommissionSettings.Off, errors); }

        using (doc)
        {
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object)
            {
                errors.Add("The commission settings must be an object.");
                return (CommissionSettings.Off, errors);
            }

            // Blank strings count as absent and fall back to the default. Values are trimmed.
            string Str(JsonElement e, string n, string d) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString())
                ? p.GetString()!.Trim() : d;
            decimal Dec(JsonElement e, string n, decimal d) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : d;
            decimal? DecN(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : null;
            bool Bool(JsonElement e, string n, bool d) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && (p.ValueKind is JsonValueKind.True or JsonValueKind.False)
                ? p.GetBoolean() : d;
            // Non-integer and out-of-range numbers silently fall back to the default.
            int Int(JsonElement e, string n, int d) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i) ? i : d;
            JsonElement Obj(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) ? p : default;

            DateOnly? Date(JsonElement e, string n, string label)
            {
                var s = Str(e, n, null);
                if (s is null) return null;
                if (DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
                errors.Add($"{label} must be a yyyy-MM-dd date.");
                return null;
            }

            var defaults = CommissionSettings.Off;
            var timing = Str(r, "timing", defaults.Timing).ToUpperInvariant();
            if (timing is not ("INVOICE" or "COLLECTION" or "FULLY_PAID")) { errors.Add("timing must be INVOICE, COLLECTION or FULLY_PAID."); timing = defaults.Timing; }
            var pdcCountsWhen = Str(r, "pdcCountsWhen", "CLEARED").ToUpperInvariant();
            if (pdcCountsWhen is not ("CLEARED" or "RECEIVED")) { errors.Add("pdcCountsWhen must be CLEARED or RECEIVED."); pdcCountsWhen = "CLEARED"; }
            var cardCountsWhen = Str(r, "cardCountsWhen", "SALE").ToUpperInvariant();
            if (cardCountsWhen is not ("SALE" or "SETTLEMENT")) { errors.Add("cardCountsWhen must be SALE or SETTLEMENT."); cardCountsWhen = "SALE"; }

            var accounts = Obj(r, "accounts");
            var approval = Obj(r, "approval");
            var locked = Str(r, "lockedThroughPeriod", null);
            // The period must be exactly YYYY-MM. Appending -01 lets the date parser check that
            // the month is real.
            if (locked is not null && (locked.Length != 7 || !DateOnly.TryParseExact(locked + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
            {
                errors.Add("lockedThroughPeriod must be YYYY-MM.");
                locked = null;
            }
            var ceiling = DecN(r, "adjustmentCeiling");
            if (ceiling is < 0) errors.Add("adjustmentCeiling cannot be negative.");
            var startDate = Date(r, "startDate", "startDate");

            var teams = new List<CommissionTeam>();
            if (r.TryGetProperty("teams", out var teamsEl) && teamsEl.ValueKind == JsonValueKind.Array)
                foreach (var t in teamsEl.EnumerateArray())
                {
                    var id = Str(t, "id", "");
                    if (id.Length == 0) { errors.Add("Every team needs an id."); continue; }
                    teams.Add(new CommissionTeam(id, Str(t, "name", id), StringList(t, "memberCodes"), OptString(t, "managerCode")));
                }

            var schemes = new List<CommissionScheme>();
            var seenSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (r.TryGetProperty("schemes", out var schEl) && schEl.ValueKind == JsonValueKind.Array)
                foreach (var s in schEl.EnumerateArray())
                {
                    var id = Str(s, "id", "");
                    if (id.Length == 0) { errors.Add("Every scheme needs an id."); continue; }
                    // A duplicate id is reported, but the scheme is still added.
                    if (!seenSchemes.Add(id)) errors.Add($"Scheme id '{id}' is used twice.");
                    // A scheme with no from date applies from 1 January 2000.
                    var from = Date(s, "from", $"Scheme '{id}' from") ?? new DateOnly(2000, 1, 1);
                    var to = Date(s, "to", $"Scheme '{id}' to");
                    if (to is not null && to < from) errors.Add($"Scheme '{id}': to is before from.");
                    var baseKind = Str(s, "base", "NET_SALES").ToUpperInvariant();
                    if (baseKind is not ("NET_SALES" or "GROSS_PROFIT" or "UNITS")) { errors.Add($"Scheme '{id}': base must be NET_SALES, GROSS_PROFIT or UNITS."); baseKind = "NET_SALES"; }
                    var sTiming = OptString(s, "timing")?.ToUpperInvariant();
                    if (sTiming is not null && sTiming is not ("INVOICE" or "COLLECTION" or "FULLY_PAID")) { errors.Add($"Scheme '{id}': timing must be INVOICE, COLLECTION or FULLY_PAID."); sTiming = null; }
                    var assignees = Obj(s, "assignees");
                    var rules = new List<CommissionRule>();
                    if (s.TryGetProperty("rules", out var rEl) && rEl.ValueKind == JsonValueKind.Array)
                    {
                        int ri = 0;
                        foreach (var rl in rEl.EnumerateArray())
                        {
                            ri++;
                            var rid = Str(rl, "id", $"r{ri}");
                            var match = Obj(rl, "match");
                            var pay = Obj(rl, "pay");
                            var pType = Str(pay, "type", "PCT").ToUpperInvariant();
                            if (pType is not ("PCT" or "PER_UNIT" or "NONE")) { errors.Add($"Scheme '{id}' rule {rid}: pay.type must be PCT, PER_UNIT or NONE."); pType = "NONE"; }
                            var pct = Dec(pay, "pct", 0m);
                            var amt = Dec(pay, "amount", 0m);
                            if (pct is < 0 or > 100) errors.Add($"Scheme '{id}' rule {rid}: pct must be between 0 and 100.");
                            if (amt < 0) errors.Add($"Scheme '{id}' rule {rid}: amount cannot be negative.");
                            rules.Add(new CommissionRule(rid, StringList(match, "itemGroups"), StringList(match, "categories"), StringList(match, "brands"), StringList(match, "items"),
                                StringList(match, "branches"), StringList(match, "docTypes", upper: true), pType, pct, amt, StringList(match, "customers"), Int(rl, "priority", 0)));
                        }
                    }
                    if (rules.Count == 0) errors.Add($"Scheme '{id}' needs at least one rule.");

                    var guards = Obj(s, "guards");
                    var belowMargin = Str(guards, "belowMinMargin", "ZERO").ToUpperInvariant();
                    if (belowMargin is not ("ZERO" or "HALF" or "SCALE")) { errors.Add($"Scheme '{id}': guards.belowMinMargin must be ZERO, HALF or SCALE."); belowMargin = "ZERO"; }
                    var aboveDiscount = Str(guards, "aboveMaxDiscount", "ZERO").ToUpperInvariant();
                    if (aboveDiscount is not ("ZERO" or "HALF")) { errors.Add($"Scheme '{id}': guards.aboveMaxDiscount must be ZERO or HALF."); aboveDiscount = "ZERO"; }
                    var belowCost = Str(guards, "belowCost", "NONE").ToUpperInvariant();
                    if (belowCost is not ("NONE" or "ZERO" or "HALF")) { errors.Add($"Scheme '{id}': guards.belowCost must be NONE, ZERO or HALF."); belowCost = "NONE"; }

                    CommissionTiers? tiers = null;
                    var tEl = Obj(s, "tiers");
                    if (tEl.ValueKind == JsonValueKind.Object)
                    {
                        var measure = Str(tEl, "measure", "NET_SALES").ToUpperInvariant();
                        if (measure is not ("NET_SALES" or "GROSS_PROFIT" or "UNITS")) { errors.Add($"Scheme '{id}': tiers.measure must be NET_SALES, GROSS_PROFIT or UNITS."); measure = "NET_SALES"; }
                        var period = Str(tEl, "period", "MONTH").ToUpperInvariant();
                        if (period is not ("MONTH" or "QUARTER" or "YEAR")) { errors.Add($"Scheme '{id}': tiers.period must be MONTH, QUARTER or YEAR."); period = "MONTH"; }
                        var mode = Str(tEl, "mode", "MARGINAL").ToUpperInvariant();
                        if (mode is not ("SLAB" or "MARGINAL")) { errors.Add($"Scheme '{id}': tiers.mode must be SLAB or MARGINAL."); mode = "MARGINAL"; }
                        var bands = new List<TierBand>();
                        if (tEl.TryGetProperty("bands", out var bEl) && bEl.ValueKind == JsonValueKind.Array)
                            foreach (var b in bEl.EnumerateArray())
                                bands.Add(new TierBand(Dec(b, "from", 0m), DecN(b, "to"), Dec(b, "pct", 0m), Dec(b, "perUnit", 0m)));
                        bands = [.. bands.OrderBy(x => x.From)];
                        if (bands.Count == 0) errors.Add($"Scheme '{id}': tiers need at least one band.");
                        for (int i = 0; i < bands.Count; i++)
                        {
                            var b = bands[i];
                            // A band with To equal to or below From is invalid. Errors are
                            // reported, but the bands are still kept.
                            if (b.From < 0 || b.Pct < 0 || b.Pct > 100 || b.PerUnit < 0 || (b.To is { } to2 && to2 <= b.From))
                                errors.Add($"Scheme '{id}': tier band {i + 1} is not valid (from/to/pct).");
                            if (i > 0 && bands[i - 1].To is { } prevTo && prevTo > b.From)
                                errors.Add($"Scheme '{id}': tier bands overlap at {b.From}.");
                            if (i > 0 && bands[i - 1].To is null)
                                errors.Add($"Scheme '{id}': only the last tier band may have no upper limit.");
                        }
                        tiers = new CommissionTiers(measure, period, mode, bands);
                    }

                    CommissionTarget? target = null;
                    var ttEl = Obj(s, "target");
                    if (ttEl.ValueKind == JsonValueKind.Object)
                    {
                        var tMeasure = Str(ttEl, "measure", "REVENUE").ToUpperInvariant();
                        if (tMeasure is not ("REVENUE" or "GP")) { errors.Add($"Scheme '{id}': target.measure must be REVENUE or GP."); tMeasure = "REVENUE"; }
                        var tPeriod = Str(ttEl, "period", "MONTH").ToUpperInvariant();
                        if (tPeriod is not ("MONTH" or "QUARTER" or "YEAR")) { errors.Add($"Scheme '{id}': target.period must be MONTH, QUARTER or YEAR."); tPeriod = "MONTH"; }
                        var bands = new List<TargetBand>();
                        if (ttEl.TryGetProperty("bands", out var bEl) && bEl.ValueKind == JsonValueKind.Array)
                            foreach (var b in bEl.EnumerateArray())
                            {
                                var pct = DecN(b, "pct"); var bonus = DecN(b, "bonus");
                                // The test is true when both values are present or both are
                                // missing. Either way the band is dropped.
                                if (pct is not null == (bonus is not null)) { errors.Add($"Scheme '{id}': every target band needs exactly one of pct or bonus."); continue; }
                                // The parenthesised test applies the range check to pct only when
                                // pct is present.
                                if ((pct is not null && pct is < 0 or > 100) || bonus is < 0) errors.Add($"Scheme '{id}': a target band pct must be 0..100 and a bonus cannot be negative.");
                                bands.Add(new TargetBand(Dec(b, "minAttainmentPct", 0m), pct, bonus));
                            }
                        bands = [.. bands.OrderBy(x => x.MinAttainmentPct)];
                        if (bands.Count == 0) errors.Add($"Scheme '{id}': a target needs at least one band.");
                        target = new CommissionTarget(tMeasure, tPeriod, bands);
                    }

                    CommissionOverride? ov = null;
                    var oEl = Obj(s, "override");
                    if (oEl.ValueKind == JsonValueKind.Object)
                    {
                        var oBase = Str(oEl, "base", "TEAM_NET_SALES").ToUpperInvariant();
                        if (oBase is not ("TEAM_NET_SALES" or "TEAM_GP" or "TEAM_COMMISSION")) { errors.Add($"Scheme '{id}': override.base must be TEAM_NET_SALES, TEAM_GP or TEAM_COMMISSION."); oBase = "TEAM_NET_SALES"; }
                        var mPct = Dec(oEl, "managerPct", 0m);
                        if (mPct is < 0 or > 100) errors.Add($"Scheme '{id}': override.managerPct must be 0..100.");
                        var mCode = Str(oEl, "managerCode", "");
                        var oTeam = Str(oEl, "teamId", "");
                        if (mCode.Length == 0 || oTeam.Length == 0) errors.Add($"Scheme '{id}': an override needs teamId and managerCode.");
                        ov = new CommissionOverride(oTeam, mCode, mPct, oBase, Bool(oEl, "excludeOwnSales", true));
                    }

                    // Schemes default to priority 100.
                    schemes.Add(new CommissionScheme(id, Str(s, "name", id), from, to, Int(s, "priority", 100), sTiming, baseKind,
                        StringList(assignees, "employeeCodes"), StringList(assignees, "teamIds"), StringList(assignees, "branchCodes"), rules,
                        new CommissionGuards(DecN(guards, "minMarginPct"), belowMargin, DecN(guards, "maxDiscountPct"), aboveDiscount, belowCost),
                        tiers, target, ov));
                }

            // A team id referenced by a scheme (as an assignee or as the override team) that the
            // settings do not define is a config error.
            foreach (var s in schemes)
            {
                foreach (var t in s.TeamIds)
                    if (!teams.Any(x => string.Equals(x.Id, t, StringComparison.OrdinalIgnoreCase)))
                        errors.Add($"Scheme '{s.Id}': team '{t}' is not defined.");
                if (s.Override is { } ov2 && !teams.Any(x => string.Equals(x.Id, ov2.TeamId, StringComparison.OrdinalIgnoreCase)))
                    errors.Add($"Scheme '{s.Id}': the override team '{ov2.TeamId}' is not defined.");
            }

            int? clawback = r.TryGetProperty("badDebtClawbackDays", out var cbEl) && cbEl.ValueKind == JsonValueKind.Number && cbEl.TryGetInt32(out var cbv) ? cbv : null;
            // Out-of-range clawback days are reported and treated as unset.
            if (clawback is < 1 or > 3650) { errors.Add("badDebtClawbackDays must be 1..3650 or left empty."); clawback = null; }

            var payout = Obj(r, "payout");
            var channel = Str(payout, "channel", "JV").ToUpperInvariant();
            if (channel is not ("JV" or "PAYROLL")) { errors.Add("payout.channel must be JV or PAYROLL."); channel = "JV"; }

            var settings = new CommissionSettings(
                Enabled: Bool(r, "enabled", false),
                Timing: timing, PdcCountsWhen: pdcCountsWhen, CardCountsWhen: cardCountsWhen,
                NegativeCarryForward: Bool(r, "negativeCarryForward", true),
                ApprovalRequired: Bool(approval, "required", true),
                MakerChecker: Bool(approval, "makerChecker", true),
                ExpenseAccount: Str(accounts, "expense", defaults.ExpenseAccount),
                PayableAccount: Str(accounts, "payable", defaults.PayableAccount),
                LockedThroughPeriod: locked, AdjustmentCeiling: ceiling, StartDate: startDate,
                Teams: teams, Schemes: schemes, BadDebtClawbackDays: clawback,
                AdvanceAccount: Str(accounts, "advance", defaults.AdvanceAccount),
                PayoutChannel: channel, RequireSubmit: Bool(approval, "requireSubmit", false),
                AutoRecoverAdvance: Bool(payout, "autoRecoverAdvance", true));
            return (settings, errors);
        }
    }

    // ------------------------------------------------------------------- pick, rule, qualify

    /// <summary>The one scheme that qualifies this fact: the highest priority wins, specificity
    /// (employee > team > branch) breaks ties. Null when nothing qualifies.</summary>
    public static CommissionScheme? PickScheme(CommissionSettings s, CommissionFact f)
    {
        CommissionScheme? candidate = null;
        // (int.MinValue, -1) sits below any real key, since every matching scheme has a
        // specificity of at least 1, so a scheme with a negative priority can still be picked.
        var candidateKey = (Priority: int.MinValue, Specificity: -1);
        foreach (var sc in s.Schemes)
        {
            if (f.EventDate < sc.From) continue;
            if (sc.To is { } to && f.EventDate > to) continue;
            int spec;
            // Specificity is 3 when the employee is named directly, 2 when the employee is a
            // member of an assigned team, and 1 when the branch matches. A scheme matching none of
            // these is skipped entirely.
            if (sc.EmployeeCodes.Any(c => Eq(c, f.EmployeeCode))) spec = 3;
            else if (sc.TeamIds.Any(tid => s.Teams.Any(t => Eq(t.Id, tid) && t.MemberCodes.Any(m => Eq(m, f.EmployeeCode)))))
                spec = 2;
            else if (f.BranchCode is not null && sc.BranchCodes.Any(b => Eq(b, f.BranchCode)))
                spec = 1;
            else continue;
            var key = (sc.Priority, spec);
            // The tuple compares Priority first and specificity second. For example, (100, 1)
            // beats (90, 3): a branch scheme with a higher priority wins over an employee scheme.
            // On a full tie the first scheme in the settings stays, because only a strictly
            // greater key replaces it.
            if (key.CompareTo(candidateKey) > 0) { candidate = sc; candidateKey = key; }
        }
        return candidate;
    }

    /// <summary>
    /// The comparison is case-insensitive, and a null fact value never matches. So a rule that
    /// restricts a dimension rejects a fact that has no value for it.
    /// </summary>
    static bool Eq(string a, string? b) => b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The one rule that qualifies this fact within a scheme (priority desc).</summary>
    public static CommissionRule? PickRule(CommissionScheme sc, CommissionFact f)
    {
        // Sorts by rule priority, highest first; the original index is the tie-break, so rules
        // with equal priority keep their settings order. OrderByDescending is a stable sort, and
        // the index makes that order explicit.
        foreach (var r in sc.Rules.Select((x, i) => (x, i)).OrderByDescending(x => x.x.Priority).ThenBy(x => x.i).Select(x => x.x))
        {
            if (r.Customers is { Count: > 0 } cs && !cs.Any(x => Eq(x, f.PartyCode))) continue;
            if (r.ItemGroups.Count > 0 && !r.ItemGroups.Any(x => Eq(x, f.GroupCode))) continue;
            if (r.Categories.Count > 0 && !r.Categories.Any(x => Eq(x, f.CategoryCode))) continue;
            if (r.Brands.Count > 0 && !r.Brands.Any(x => Eq(x, f.BrandCode))) continue;
            if (r.Items.Count > 0 && !r.Items.Any(x => Eq(x, f.ItemCode))) continue;
            if (r.Branches.Count > 0 && !r.Branches.Any(x => Eq(x, f.BranchCode))) continue;
            if (r.DocTypes.Count > 0 && !r.DocTypes.Any(x => Eq(x, f.DocType))) continue;
            return r;
        }
        return null;
    }

    // ------------------------------------------------------------------- guards, compute

    /// <summary>Soft-guard factor 0..1 and the note naming whichever guard cut it.</summary>
    public static (decimal Factor, string? Note) GuardFactor(CommissionGuards g, CommissionFact f)
    {
        decimal factor = 1m;
        var notes = new List<string>();
        if (g.MinMarginPct is { } min && f.Net > 0)
        {
            // The margin is a percentage of net sales. For example, GrossProfit 15 on Net 100
            // gives 15%. The check runs only when Net > 0, so zero or negative net sales never
            // trip this guard and never divide by zero.
            var margin = f.GrossProfit * 100m / f.Net;
            if (margin < min)
            {
                // SCALE pays in proportion to the margin actually reached. A 15% margin against a
                // 20% minimum gives a factor of 0.75. A negative margin clamps to 0, and a minimum
                // of 0 gives 0 rather than dividing by zero.
                var scale = g.BelowMinMargin switch
                {
                    "HALF" => 0.5m,
                    "SCALE" => min > 0 ? Math.Max(0m, Math.Round(margin / min, 6, MidpointRounding.AwayFromZero)) : 0m,
                    _ => 0m,
                };
                // The guard factors multiply together. A sale that is both below the minimum
                // margin (HALF) and above the maximum discount (HALF) is paid at 0.25, and a ZERO
                // guard zeroes the rate whatever the others do.
                factor *= scale;
                notes.Add($"margin {margin:0.0}% is below the minimum {min:0.0}%");
            }
        }
        if (g.MaxDiscountPct is { } max && f.DiscountPct > max)
        {
            // Any value other than HALF, including the parsed default ZERO, zeroes the rate.
            factor *= g.AboveMaxDiscount == "HALF" ? 0.5m : 0m;
            notes.Add($"discount {f.DiscountPct:0.0}% is above the maximum {max:0.0}%");
        }
        if (g.BelowCost != "NONE" && f.BelowCost)
        {
            factor *= g.BelowCost == "HALF" ? 0.5m : 0m;
            notes.Add("sold below cost");
        }
        return (factor, notes.Count == 0 ? null : string.Join("; ", notes));
    }

    /// <summary>The base a rule's rate is cut from.</summary>
    public static decimal BaseOf(string baseKind, CommissionFact f) => baseKind switch
    {
        "GROSS_PROFIT" => f.GrossProfit,
        "UNITS" => f.Qty,
        _ => f.Net,
    };

    /// <summary>Compute the accrual for one line against one scheme+rule.</summary>
    public static CommissionCalc Compute(CommissionScheme sc, CommissionRule rule, CommissionFact f, int decimals)
    {
        var (factor, note) = GuardFactor(sc.Guards, f);
        var baseKind = sc.Base;
        decimal baseValue;
        decimal? rate = null;
        decimal? perUnit = null;
        decimal amount;
        string desc;
        switch (rule.PayType)
        {
            case "PCT":
                rate = rule.Pct;
                baseValue = BaseOf(baseKind, f);
                amount = MoneyMath.Round(baseValue * rule.Pct / 100m * factor, decimals);
                desc = $"{rule.Pct:0.####}% of {BaseLabel(baseKind)} {baseValue:0.00}";
                break;
            case "PER_UNIT":
                perUnit = rule.Amount;
                // A per-unit rule always pays on quantity, whatever base the scheme names. The
                // calc therefore records the base as UNITS, so a later return or reversal takes
                // the unit path.
                baseKind = "UNITS";
                baseValue = f.Qty;
                amount = MoneyMath.Round(f.Qty * rule.Amount * factor, decimals);
                desc = $"{f.Qty:0.####} unit(s) x {rule.Amount:0.00} per unit";
                break;
            default:
                // NONE, and any other pay type, returns a zero amount with factor 1 and no guard
                // note. The guards may still have been evaluated, but they do not show on this
                // line.
                return new CommissionCalc(sc.Id, rule.Id, baseKind, BaseOf(baseKind, f), f.Qty, null, null, 1m, 0m, "No commission on this rule");
        }
        // The guard note is appended only when a guard actually changed the factor. The same test
        // sets Flag to "GUARD" below.
        if (factor != 1m) desc += $", paid at {factor:0.##} because {note}";
        return new CommissionCalc(sc.Id, rule.Id, baseKind, baseValue, f.Qty, rate, perUnit, factor, amount, $"{desc} = {amount:0.00} (scheme {sc.Name}, rule {rule.Id})",
            Flag: factor != 1m ? "GUARD" : null);
    }

    static string BaseLabel(string k) => k switch { "GROSS_PROFIT" => "profit", "UNITS" => "units", _ => "net sales" };

    /// <summary>The negative mirror of a sale's commission at the rate it was paid: same
    /// scheme/rule and factor, the whole original amount when the reversed base covers the
    /// original base, otherwise its proportional share.</summary>
    public static CommissionCalc FromOriginalReversal(CommissionOriginal o, CommissionFact f, int decimals)
    {
        // Base values are compared by absolute value, so a reversal fact carrying a negative net
        // or quantity is still measured against the original base.
        var baseValue = o.BaseKind switch { "GROSS_PROFIT" => f.GrossProfit, "UNITS" => f.Qty, _ => f.Net };
        // When the original base is zero, the reversal is zero, which avoids a division by zero.
        // When the reversed base covers the original, the exact original amount is negated rather
        // than recomputed, so rounding cannot leave a residue. For example, reversing 40 of a 100
        // base that paid 12 gives -4.80.
        var amount = 0m == o.Base
            ? 0m
            : System.Math.Abs(baseValue) >= System.Math.Abs(o.Base)
                ? -o.Amount
                : -MoneyMath.Round(o.Amount * System.Math.Abs(baseValue) / System.Math.Abs(o.Base), decimals);
        return new CommissionCalc(o.SchemeId, o.RuleId, o.BaseKind, baseValue, f.Qty, o.RatePct, o.UnitAmount, o.Factor, amount,
            $"Reverses the commission paid on this line ({o.Amount:0.00} on {o.Base:0.00}) at the rate it was paid = {amount:0.00}");
    }

    /// <summary>Return / credit-note line: the returned base taken back at the original sale's
    /// per-unit amount or rate, and its guard factor.</summary>
    public static CommissionCalc FromOriginalReturn(CommissionOriginal o, CommissionFact f, int decimals)
    {
        decimal baseValue;
        decimal amount;
        string desc;
        // Unit pricing takes precedence: when the original paid per unit, quantity is used
        // whatever BaseKind says. The sign of the result follows the sign of the return fact's
        // quantity or base; nothing here negates it.
        if (o.UnitAmount is { } u)
        {
            baseValue = f.Qty;
            amount = MoneyMath.Round(f.Qty * u * o.Factor, decimals);
        }
        else
        {
            baseValue = o.BaseKind == "GROSS_PROFIT" ? f.GrossProfit : f.Net;
            // A missing original rate gives a zero amount rather than failing. Any base kind other
            // than GROSS_PROFIT falls back to net sales.
            amount = MoneyMath.Round(baseValue * (o.RatePct ?? 0m) / 100m * o.Factor, decimals);
        }
        desc = o.UnitAmount is { } ua
            ? $"{f.Qty:0.####} unit(s) x {ua:0.00}"
            : $"{o.RatePct:0.####}% of {baseValue:0.00}";
        return new CommissionCalc(o.SchemeId, o.RuleId, o.UnitAmount is null ? o.BaseKind : "UNITS", baseValue, f.Qty, o.RatePct, o.UnitAmount, o.Factor, amount,
            $"Return taken back at the rate of the original sale: {desc} = {amount:0.00}");
    }

    // ------------------------------------------------------------------- clawback / advances

    /// <summary>The commission earned so far on a document = commission x
    /// min(collected, invoice) / invoice, rounded. 0 when nothing is collected, the whole
    /// commission when the document is fully collected.</summary>
    public static decimal EarnedToDate(decimal commission, decimal collected, decimal invoiceTotal, int decimals)
    {
        // Zero commission, nothing collected, or a non-positive invoice total all earn nothing.
        // This also guards the division below.
        if (commission == 0m || collected <= 0m || invoiceTotal <= 0m) return 0m;
        // Once the invoice is fully or over-collected, the whole commission is returned unrounded,
        // so no rounding is lost. For example, 100 commission with 250 of 1000 collected gives 25.
        if (collected >= invoiceTotal) return commission;
        return MoneyMath.Round(commission * collected / invoiceTotal, decimals);
    }

    /// <summary>The statement's four totals, defined once: CARRY lines are left out, Adjustment =
    /// ADJUSTMENT lines, Earned = the other non-negative lines, Clawback = the other negative
    /// lines, Accrual = their sum.</summary>
    public sealed record Totals(decimal Earned, decimal Clawback, decimal Adjustment, decimal Accrual);

    public static Totals StatementTotals(IEnumerable<(string LineType, decimal Amount)> lines)
    {
        decimal earned = 0m, clawback = 0m, adjustment = 0m;
        foreach (var (type, amount) in lines)
        {
            // CARRY lines are left out of all four totals. Any non-ADJUSTMENT line of zero counts
            // as earned.
            if (type == "CARRY") continue;
            if (type == "ADJUSTMENT") adjustment += amount;
            else if (amount >= 0m) earned += amount;
            else clawback += amount;
        }
        return new Totals(earned, clawback, adjustment, earned + clawback + adjustment);
    }

    /// <summary>Amount by % with the rounding remainder on the largest share.</summary>
    public static decimal[] SplitAmounts(decimal commission, IReadOnlyList<decimal> pcts, int decimals)
    {
        var result = new decimal[pcts.Count];
        if (result.Length == 0) return result;
        int largest = 0;
        for (int i = 0; i < pcts.Count; i++)
        {
            // Each share is rounded separately, so the rounded shares can fail to sum to the
            // commission. For example, 100 at 33.33/33.33/33.34 rounds to 33.33 + 33.33 + 33.34.
            result[i] = MoneyMath.Round(commission * pcts[i] / 100m, decimals);
            // The comparison is >=, so on equal percentages the last of the tied shares is treated
            // as the largest and takes the remainder.
            if (pcts[i] >= pcts[largest]) largest = i;
        }
        // The rounding difference goes to the largest share, so the shares always sum exactly to
        // the commission.
        result[largest] += commission - result.Sum();
        return result;
    }

    public static string? ValidateSplit(IReadOnlyList<decimal> pcts)
    {
        if (pcts.Count < 2) return "A split needs at least two people.";
        if (pcts.Any(p => p <= 0)) return "Every share of a split must be above zero.";
        // The shares must add to exactly 100, with no tolerance. For example, 33.33 + 33.33 +
        // 33.33 = 99.99 is rejected.
        if (pcts.Sum() != 100m) return $"The shares of a split add up to {pcts.Sum():0.####}, not 100.";
        return null;
    }

    // ------------------------------------------------------------------- tiers / windows

    public static DateOnly WindowStart(DateOnly date, string period) => period switch
    {
        "QUARTER" => new DateOnly(date.Year, ((date.Month - 1) / 3) * 3 + 1, 1),
        "YEAR" => new DateOnly(date.Year, 1, 1),
        _ => new DateOnly(date.Year, date.Month, 1),
    };

    /// <summary>The months in the window as of a date — up to the date's month, or the whole
    /// window.</summary>
    public static IEnumerable<string> WindowMonths(DateOnly date, string period, bool wholeWindow)
    {
        var start = WindowStart(date, period);
        // The end is the first day of the last month to include. With wholeWindow, a quarter runs
        // from start to start + 2 months; without it, the window stops at the date's own month, so
        // a QUARTER on 15 May yields 04 and 05.
        var end = wholeWindow
            ? (period switch
            {
                "QUARTER" => start.AddMonths(2),
                "YEAR" => start.AddMonths(11),
                _ => start,
            })
            : new DateOnly(date.Year, date.Month, 1);
        for (var m = start; m <= end; m = m.AddMonths(1))
            yield return m.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    /// <summary>The extra a tier unlocks at the measure. SLAB: the band the whole measure falls in
    /// at its rate. MARGINAL: each layer's slice at its own rate.</summary>
    public static decimal TierAmount(CommissionTiers t, decimal measure, int decimals)
    {
        if (measure <= 0 || t.Bands.Count == 0) return 0m;
        // A UNITS measure pays PerUnit per unit; any other measure pays Pct as a percentage.
        decimal Rate(TierBand b, decimal slice) => t.Measure == "UNITS" ? slice * b.PerUnit : slice * b.Pct / 100m;
        decimal total = 0m;
        if (t.Mode == "SLAB")
        {
            // SLAB looks for a band containing the measure, with From inclusive and To exclusive.
            // LastOrDefault picks the highest matching band if bands overlap. A measure in a gap
            // between bands, or below the first band, pays 0.
            var band = t.Bands.LastOrDefault(b => measure >= b.From && (b.To is null || measure < b.To));
            if (band is null) return 0m;
            // SLAB pays the whole measure at the chosen band's rate. For example, 150 in a band of
            // 100..200 at 5% pays 7.50, not only the 50 above 100.
            total = Rate(band, measure);
        }
        else
        {
            foreach (var b in t.Bands)
            {
                // Bands are sorted by From when parsed, so the loop can stop at the first band the
                // measure has not reached.
                if (measure <= b.From) break;
                // MARGINAL pays each band's slice. For example, bands 0..100 at 2% and 100.. at 5%
                // with a measure of 150 pay 2 + 2.5 = 4.5.
                var upper = b.To is { } to ? Math.Min(to, measure) : measure;
                var slice = upper - b.From;
                total += Rate(b, slice);
            }
        }
        return MoneyMath.Round(total, decimals);
    }

    /// <summary>The target bonus for the team attainment: the band the attainment falls in, as a
    /// percentage of the measure or a fixed amount.</summary>
    public static (decimal AttainmentPct, TargetBand? Band, decimal Bonus) TargetBonus(CommissionTarget t, decimal measure, decimal target, int decimals)
    {
        if (target <= 0) return (0m, null, 0m);
        // Attainment is kept to 4 decimal places. For example, 90 of a 120 target gives 75. The
        // band is the last one whose minimum is at or below the attainment; bands are sorted
        // ascending when parsed.
        var attainment = MoneyMath.Round(measure * 100m / target, 4);
        var band = t.Bands.LastOrDefault(b => attainment >= b.MinAttainmentPct);
        // A non-positive measure pays no bonus, but still reports the attainment and band found. A
        // fixed bonus wins over a percentage; the parser requires exactly one of the two.
        if (band is null || measure <= 0) return (attainment, band, 0m);
        var bonus = band.Bonus ?? MoneyMath.Round(measure * (band.Pct ?? 0m) / 100m, decimals);
        return (attainment, band, bonus);
    }

    /// <summary>The manager's override amount on the team's basis this period.</summary>
    public static decimal OverrideAmount(CommissionOverride o, decimal baseValue, int decimals)
        => baseValue > 0 ? MoneyMath.Round(baseValue * o.ManagerPct / 100m, decimals) : 0m;

    // ------------------------------------------------------------------- bad debt / advances

    /// <summary>The clawback for a bad debt: -(booked commission x outstanding / invoice total),
    /// the whole booked commission when nothing was collected. 0 when nothing is owed or nothing
    /// was booked.</summary>
    public static decimal BadDebtTarget(decimal booked, decimal outstanding, decimal invoiceTotal, int decimals)
    {
        // Only positive values are clawed back. An invoice with nothing collected, where
        // outstanding is at least the total, takes back the whole booked commission unrounded.
        if (booked <= 0m || outstanding <= 0m || invoiceTotal <= 0m) return 0m;
        if (outstanding >= invoiceTotal) return -booked;
        return -MoneyMath.Round(booked * outstanding / invoiceTotal, decimals);
    }

    /// <summary>How much advance to net this period: the outstanding advance, capped by what the
    /// employee is owed, never below zero.</summary>
    public static decimal AdvanceRecovery(decimal outstandingAdvances, decimal payable)
        => Math.Max(0m, Math.Min(outstandingAdvances, payable));

    // ------------------------------------------------------------------- json helpers

    internal static string? OptString(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString())
        ? p.GetString()!.Trim() : null;
    internal static List<string> StringList(JsonElement e, string n, bool upper = false)
    {
        var list = new List<string>();
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Array)
            foreach (var x in p.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString()))
                    list.Add(upper ? x.GetString()!.Trim().ToUpperInvariant() : x.GetString()!.Trim());
        return list;
    }
}
