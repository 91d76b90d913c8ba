/*
 * Turns card-acquirer settings and statement data into checked fee, VAT and settlement results.
 * ParseSettings reads the JSON configuration into MerchantFeeSettings, collecting warnings instead
 * of failing. PickRule, ExpectedFee, FeeWithinTolerance and the VAT helpers check a statement's
 * fee against a profile's rules. AssertTies and ComposeJournal turn the settled amounts into a
 * balanced journal, throwing TalroriaPostingException when the numbers do not agree. ParseCsv
 * reads the generic statement file, and Match pairs its sale and refund lines with pool payments,
 * auto-matching only unambiguous hits. Nothing here keeps state between calls; every method works
 * only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talroria.Edge.Domain
{
    /// <summary>
    /// Pure rules for the card-acquirer merchant fee: pick a rule, verify the fee, split the VAT,
    /// settle the bank receipt, compose the settlement journal, and match statement lines to the
    /// sales pool. No database access.
    /// </summary>
    public static class MerchantFee
    {
        /// <summary>
        /// Same column list ParseCsv names in its header warning; ParseCsv lower-cases the header,
        /// so "cardType" is looked up as "cardtype".
        /// </summary>
        public const string CsvTemplateHeader = "date,auth,batch,terminal,scheme,cardType,origin,gross,fee,vat,net,type";

        // ==== settings and rules ==================================================

        public static (MerchantFeeSettings Settings, List<string> Warnings) ParseSettings(string? json)
        {
            var warnings = new List<string>();
            // A missing or blank configuration is silent: it gives the Off settings and no
            // warnings, unlike malformed JSON or a non-object root.
            if (string.IsNullOrWhiteSpace(json))
                return (MerchantFeeSettings.Off, warnings);
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException) { warnings.Add("The merchant-fee settings are not valid JSON."); return (MerchantFeeSettings.Off, warnings); }
            // Disposes the document when the method returns, so every value is read out of root
            // into strings, numbers and records before then.
            using var _ = doc;
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { warnings.Add("The merchant-fee settings must be an object."); return (MerchantFeeSettings.Off, warnings); }

            // The Off settings supply the fallback for every account code and tolerance that the
            // JSON leaves out.
            var defaults = MerchantFeeSettings.Off;
            DateOnly? cutover = null;
            // Str falls back for a missing, non-string or blank value; a malformed date only warns
            // and leaves the cutover null.
            var cutoverText = Str(root, "cutoverDate", "");
            if (cutoverText.Length > 0)
            {
                if (DateOnly.TryParseExact(cutoverText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) cutover = d;
                else warnings.Add("cutoverDate must be a yyyy-MM-dd date.");
            }

            // Obj gives a default element when "accounts" is absent, and every reader then takes
            // its fallback, so a missing section means all defaults.
            var acc = Obj(root, "accounts");
            var accounts = new MerchantFeeAccounts(
                Str(acc, "feeExpense", defaults.Accounts.FeeExpense),
                Str(acc, "feeVatInput", defaults.Accounts.FeeVatInput),
                Str(acc, "chargebackReceivable", defaults.Accounts.ChargebackReceivable),
                Str(acc, "settlementDifference", defaults.Accounts.SettlementDifference),
                Str(acc, "merchantReserve", defaults.Accounts.MerchantReserve),
                Str(acc, "accruedFees", defaults.Accounts.AccruedFees),
                Str(acc, "unidentifiedReceipts", defaults.Accounts.UnidentifiedReceipts),
                Str(acc, "chargebackExpense", defaults.Accounts.ChargebackExpense),
                Str(acc, "fxGainLoss", defaults.Accounts.FxGainLoss));

            var vat = Obj(root, "vat");
            // Matched case-insensitively; an unknown value warns and becomes FULL, which SplitVat
            // treats as fully recoverable.
            var recoverable = Str(vat, "recoverable", "FULL").ToUpperInvariant();
            if (recoverable is not ("FULL" or "NONE" or "PARTIAL"))
            {
                warnings.Add("vat.recoverable must be FULL, NONE or PARTIAL.");
                recoverable = "FULL";
            }
            var partial = DecN(vat, "partialPct");
            // This check only warns; the out-of-range or null percentage is still stored, and
            // SplitVat reads a null one as zero.
            if (recoverable == "PARTIAL" && (partial is null || partial <= 0 || partial >= 100))
                warnings.Add("vat.partialPct must be between 0 and 100 (exclusive) when vat.recoverable is PARTIAL.");

            var tol = Obj(root, "tolerance");
            var tolerance = new MerchantFeeTolerance(
                Dec(tol, "feeAbs", defaults.Tolerance.FeeAbs),
                Dec(tol, "feePct", defaults.Tolerance.FeePct),
                Dec(tol, "grossAbs", defaults.Tolerance.GrossAbs),
                Int(tol, "dateWindowDays", defaults.Tolerance.DateWindowDays),
                Dec(tol, "vatAbs", defaults.Tolerance.VatAbs));
            // Negative tolerances are reported but kept as given.
            if (tolerance.FeeAbs < 0 || tolerance.FeePct < 0 || tolerance.GrossAbs < 0 || tolerance.DateWindowDays < 0 || tolerance.VatAbs < 0)
                warnings.Add("Tolerances cannot be negative.");

            var profiles = new List<MerchantFeeProfile>();
            // A missing or non-array "profiles" leaves the list empty.
            if (root.TryGetProperty("profiles", out var profEl) && profEl.ValueKind == JsonValueKind.Array)
            {
                // Ids are compared ignoring case; a duplicate id warns but the profile is still
                // added.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in profEl.EnumerateArray())
                {
                    var id = Str(p, "id", "");
                    // A profile without an id is skipped whole, so its modes and rules are never
                    // read.
                    if (id.Length == 0) { warnings.Add("Every profile needs an id."); continue; }
                    if (!seen.Add(id)) warnings.Add($"Profile id '{id}' is used twice.");
                    var modes = new List<string>();
                    if (p.TryGetProperty("modeCodes", out var m) && m.ValueKind == JsonValueKind.Array)
                        foreach (var mc in m.EnumerateArray()) if (mc.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(mc.GetString())) modes.Add(mc.GetString()!.Trim().ToUpperInvariant());
                    if (modes.Count == 0) warnings.Add($"Profile '{id}' needs at least one payment mode code.");
                    var clearing = Str(p, "clearing", "CLEARING").ToUpperInvariant();
                    // An unknown clearing value warns and falls back to CLEARING.
                    if (clearing is not ("CLEARING" or "DIRECT_BANK")) { warnings.Add($"Profile '{id}': clearing must be CLEARING or DIRECT_BANK."); clearing = "CLEARING"; }
                    var bearer = Str(p, "bearer", "MERCHANT").ToUpperInvariant();
                    // Any bearer other than MERCHANT warns, but the value is kept as given.
                    if (bearer != "MERCHANT") warnings.Add($"Profile '{id}': only bearer MERCHANT is supported in this release.");

                    var rules = new List<MerchantFeeRule>();
                    if (p.TryGetProperty("rules", out var rel) && rel.ValueKind == JsonValueKind.Array)
                    {
                        int n = 0;
                        foreach (var r in rel.EnumerateArray())
                        {
                            // n counts every rule entry, skipped ones included, so the numbers in
                            // warnings match each entry's 1-based position in the array.
                            n++;
                            // A rule without "from" is in force from 2000-01-01; a malformed date
                            // drops the rule rather than guessing.
                            var fromText = Str(r, "from", "2000-01-01");
                            if (!DateOnly.TryParseExact(fromText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from))
                            { warnings.Add($"Profile '{id}' rule {n}: from must be a yyyy-MM-dd date."); continue; }
                            var ratePct = Dec(r, "ratePct", 0);
                            var fixedFee = Dec(r, "fixed", 0);
                            var min = Dec(r, "min", 0);
                            // A null cap means ExpectedFee applies no upper limit.
                            var cap = DecN(r, "cap");
                            if (ratePct < 0 || ratePct > 100) warnings.Add($"Profile '{id}' rule {n}: ratePct must be between 0 and 100.");
                            if (fixedFee < 0 || min < 0 || (cap is not null && cap < 0)) warnings.Add($"Profile '{id}' rule {n}: fixed, min and cap cannot be negative.");
                            // Missing match fields become "*", a wildcard in PickRule; all are
                            // upper-cased to compare with PickRule's upper-cased inputs.
                            rules.Add(new MerchantFeeRule(from,
                                Str(r, "scheme", "*").ToUpperInvariant(),
                                Str(r, "cardType", "*").ToUpperInvariant(),
                                Str(r, "origin", "*").ToUpperInvariant(),
                                ratePct, fixedFee, min, cap));
                        }
                    }
                    // Int takes the fallback for non-integer numbers, so 2.5 gives the default of
                    // 2; a value outside 0..60 only warns.
                    var lag = Int(p, "lagDays", 2);
                    if (lag < 0 || lag > 60) warnings.Add($"Profile '{id}': lagDays must be 0..60.");
                    var acq = Str(p, "acquirerPartyCode", "");
                    var bankHint = Str(p, "bankAccountCode", "");
                    // Empty acquirer and bank codes are stored as null, not as empty strings.
                    profiles.Add(new MerchantFeeProfile(id, modes, acq.Length > 0 ? acq : null, bankHint.Length > 0 ? bankHint : null,
                        lag, clearing, bearer, rules, Dec(p, "chargebackFee", 0), Dec(p, "reservePct", 0)));
                }
            }

            // a payment mode may belong to only one profile
            var modeOwner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Array order decides ownership: the first profile keeps a mode and each later one
            // claiming it warns; one profile listing a mode twice does not warn.
            foreach (var pr in profiles)
                foreach (var mc in pr.ModeCodes)
                    if (modeOwner.TryGetValue(mc, out var prev) && prev != pr.Id)
                        warnings.Add($"Payment mode {mc} is in two profiles ('{prev}' and '{pr.Id}').");
                    else
                        modeOwner[mc] = pr.Id;

            // maxSubsetCandidates is clamped, so 100 becomes 40 and 0 becomes 2; "enabled"
            // defaults to false.
            var settings = new MerchantFeeSettings(
                Bool(root, "enabled", false),
                cutover,
                accounts,
                Str(vat, "taxCode", "SR5").ToUpperInvariant(),
                recoverable,
                partial,
                Bool(vat, "requireAcquirerTrn", true),
                tolerance,
                Bool(root, "monthEndAccrual", false),
                Math.Clamp(Int(root, "maxSubsetCandidates", 25), 2, 40),
                profiles,
                Bool(root, "fcySettlement", false));
            return (settings, warnings);
        }

        /// <summary>The applicable rule on a date: the most specific scheme/cardType/origin match
        /// in force on or before it, the latest From breaking ties.</summary>
        public static MerchantFeeRule? PickRule(IReadOnlyList<MerchantFeeRule> rules, DateOnly asOf, string? scheme, string? cardType, string? origin)
        {
            // Null inputs become empty strings, which match only wildcard fields.
            var s = (scheme ?? "").Trim().ToUpperInvariant();
            var ct = (cardType ?? "").Trim().ToUpperInvariant();
            var o = (origin ?? "").Trim().ToUpperInvariant();
            MerchantFeeRule? best = null;
            int bestScore = -1;
            foreach (var r in rules)
            {
                // A rule whose From falls on asOf itself is in force.
                if (r.From > asOf) continue;
                if (r.Scheme != "*" && r.Scheme != s) continue;
                if (r.CardType != "*" && r.CardType != ct) continue;
                if (r.Origin != "*" && r.Origin != o) continue;
                // Specificity counts the non-wildcard fields, 0 to 3. With a wildcard rule from 1
                // March and a VISA rule from 1 January, a VISA line in April takes the VISA rule:
                // score 1 beats 0, whatever the dates.
                int spec = (r.Scheme != "*" ? 1 : 0) + (r.CardType != "*" ? 1 : 0) + (r.Origin != "*" ? 1 : 0);
                // bestScore starts at -1, so the first applicable rule is always taken; equal
                // score and equal From keep the earlier rule in the list.
                if (spec > bestScore || (spec == bestScore && best is not null && r.From > best.From))
                { best = r; bestScore = spec; }
            }
            // Null when no rule applies; ExpectedFee then expects a zero fee.
            return best;
        }

        public static decimal ExpectedFee(MerchantFeeRule? rule, decimal amount, int decimals)
        {
            // A zero or negative amount, such as a refund, expects no fee.
            if (rule is null || amount <= 0) return 0m;
            // Rate plus fixed, then the min floor, then the cap. Amount 1000, rate 2.5, fixed 0.50
            // at 2 decimals gives 25.50; a min of 30 raises it to 30, and a cap of 20 then lowers
            // it to 20, so the cap wins when min exceeds cap.
            var f = MoneyMath.Round(amount * rule.RatePct / 100m + rule.Fixed, decimals);
            if (f < rule.Min) f = MoneyMath.Round(rule.Min, decimals);
            if (rule.Cap is { } cap && f > cap) f = MoneyMath.Round(cap, decimals);
            return f;
        }

        /// <summary>
        /// Fee 30 at 5% gives 1.50.
        /// </summary>
        public static decimal VatOnFee(decimal fee, decimal taxRatePct, int decimals)
            => MoneyMath.Round(fee * taxRatePct / 100m, decimals);

        /// <summary>VAT must equal the tax on the fee, within rounding drift that grows with the
        /// number of lines.</summary>
        public static bool VatWithinTolerance(decimal fee, decimal vat, decimal taxRatePct, int decimals, decimal vatAbs, int feeLines)
        {
            var expected = VatOnFee(fee, taxRatePct, decimals);
            // One line allows only vatAbs; each further fee line adds one HalfUnit, so four lines
            // allow vatAbs plus three HalfUnits.
            var tol = vatAbs + MoneyMath.HalfUnit(decimals) * Math.Max(0, feeLines - 1);
            return Math.Abs(vat - expected) <= tol;
        }

        /// <summary>Split the acquirer's VAT between recoverable input and expense.</summary>
        public static (decimal InputVat, decimal ExpenseVat) SplitVat(decimal vat, string recoverable, decimal? partialPct, bool acquirerHasTrn, bool requireTrn, int decimals)
        {
            // Zero or negative VAT splits to nothing on either side.
            if (vat <= 0) return (0m, 0m);
            if (requireTrn && !acquirerHasTrn) return (0m, vat); // no tax invoice: the input claim is lost
            switch (recoverable)
            {
                case "NONE":
                    return (0m, vat);
                case "PARTIAL":
                    // Vat 10.00 at 60% claims 6.00 and expenses 4.00; the expense takes the
                    // remainder, so the two parts always sum to vat.
                    var claimed = MoneyMath.Round(vat * partialPct.GetValueOrDefault() / 100m, decimals);
                    return (claimed, vat - claimed);
                // Covers FULL and any other string that reaches here.
                default:
                    return (vat, 0m);
            }
        }

        public static bool FeeWithinTolerance(decimal fee, decimal expected, MerchantFeeTolerance tol)
        {
            // The absolute tolerance is tried first; the percentage test needs a positive expected
            // fee.
            var diff = Math.Abs(fee - expected);
            if (diff <= tol.FeeAbs) return true;
            // Multiplies rather than divides. Expected 20, fee 20.30, FeeAbs 0.10, FeePct 2: 0.30
            // exceeds 0.10, but 0.30 × 100 = 30 is within 20 × 2 = 40, so the fee passes.
            return expected > 0 && diff * 100m <= expected * tol.FeePct;
        }

        // ==== settlement math =====================================================

        /// <summary>The statement must reconcile: gross - refunds - fee - VAT - chargebacks -
        /// other = net received. Throws otherwise, so no journal can post against a statement
        /// that does not add up.</summary>
        public static void AssertTies(decimal gross, decimal refund, decimal fee, decimal feeVat, decimal chargeback, decimal other, decimal net)
        {
            // Exact decimal equality, no tolerance: 1000 - 0 - 25 - 1.25 - 0 - 0 = 973.75 must
            // equal the net exactly.
            var computed = gross - refund - fee - feeVat - chargeback - other;
            if (computed != net)
                throw new TalroriaPostingException("SETTLEMENT_TIE",
                    $"The statement does not tie: gross {gross} - refunds {refund} - fee {fee} - VAT {feeVat} - chargebacks {chargeback} - other {other} = {computed}, but the net received is {net}.");
        }

        /// <summary>Compose the settlement journal: net banked, fee + VAT expensed, VAT recovered,
        /// chargebacks recognised receivable-side, the rest to the configured accounts. The
        /// clearing account is credited so the batch nets off, and the difference goes to the
        /// settlement-difference account. Throws if the journal does not balance.
        ///
        /// When the clearing account IS the bank account, the net debit and the clearing credit
        /// describe the same money twice, so they are netted into a single bank line.</summary>
        public sealed record JvLine(string AccountCode, decimal Debit, decimal Credit, string Narration, decimal? Taxable = null, decimal? Vat = null);

        public static List<JvLine> ComposeJournal(MerchantFeeAccounts accounts, string? bankCode, string clearingCode,
            decimal clearingCredit, decimal net, decimal fee, decimal vatClaimed, decimal vatExpensed,
            decimal chargeback, decimal other, decimal difference, decimal taxableForVat)
        {
            var lines = new List<JvLine>();
            // Positive net is a bank debit and negative net a credit; zero adds no bank line.
            if (net != 0m)
                lines.Add(new JvLine(bankCode!, net > 0 ? net : 0m, net < 0 ? -net : 0m, "Card settlement received"));

            // Fee and the non-recoverable VAT share one expense line, so a fee of 25 with 1.25
            // expensed VAT debits 26.25.
            var expense = fee + vatExpensed;
            if (expense != 0m)
                lines.Add(new JvLine(accounts.FeeExpense, expense > 0 ? expense : 0m, expense < 0 ? -expense : 0m, "Merchant fee"));
            // Only the input VAT line carries Taxable and Vat.
            if (vatClaimed != 0m)
                lines.Add(new JvLine(accounts.FeeVatInput, vatClaimed > 0 ? vatClaimed : 0m, vatClaimed < 0 ? -vatClaimed : 0m,
                    "Input VAT on merchant fee", Taxable: taxableForVat, Vat: vatClaimed));
            // Chargebacks and other deductions are written as debits with the sign they are given.
            if (chargeback != 0m)
                lines.Add(new JvLine(accounts.ChargebackReceivable, chargeback, 0m, "Chargeback deducted by the acquirer"));
            if (other != 0m)
                lines.Add(new JvLine(accounts.MerchantReserve, other, 0m, "Reserve / other deduction held by the acquirer"));
            // A positive difference is debited and a negative one credited.
            if (difference != 0m)
                lines.Add(new JvLine(accounts.SettlementDifference, difference > 0 ? difference : 0, difference < 0 ? -difference : 0, "Accepted settlement difference"));
            // The clearing sign is inverted: a positive clearingCredit is a credit, a negative one
            // a debit.
            if (clearingCredit != 0m)
                lines.Add(new JvLine(clearingCode, clearingCredit < 0 ? -clearingCredit : 0m, clearingCredit > 0 ? clearingCredit : 0m, "Card clearing settled"));

            // Net 973.75 banked and 1000 cleared on the same account net to one credit of 26.25.
            // Every line on that code is merged into a single line placed last, and nothing is
            // written if the net is zero.
            if (string.Equals(bankCode, clearingCode, StringComparison.Ordinal))
            {
                var same = lines.Where(l => l.AccountCode == bankCode).ToList();
                var netted = same.Sum(l => l.Debit) - same.Sum(l => l.Credit);
                lines = lines.Where(l => l.AccountCode != bankCode).ToList();
                if (netted != 0m)
                    lines.Add(new JvLine(bankCode!, netted > 0 ? netted : 0m, netted < 0 ? -netted : 0m,
                        "Card settlement (bank is the clearing account)"));
            }

            // With net 973.75, expense 25 and input VAT 1.25 the debits total 1000 against a
            // clearing credit of 1000.
            var dr = lines.Sum(l => l.Debit);
            var cr = lines.Sum(l => l.Credit);
            if (dr != cr)
                throw new TalroriaPostingException("UNBALANCED", $"The settlement journal does not balance (debit {dr}, credit {cr}).");
            return lines;
        }

        /// <summary>Split an aggregate amount across allocations by weight, rounding each and
        /// forcing the exact total onto the heaviest so the parts always sum to the whole.</summary>
        public static decimal[] Allocate(decimal total, IReadOnlyList<decimal> weights, int decimals)
        {
            var parts = new decimal[weights.Count];
            // Weights count by absolute value, so their signs do not change the split and every
            // part carries the sign of total.
            var sum = weights.Sum(w => Math.Abs(w));
            // No weights returns an empty array, whatever the total.
            if (parts.Length == 0) return parts;
            // All-zero weights put the whole total on the first part.
            if (sum == 0m) { parts[0] = total; return parts; }
            var heaviest = 0;
            for (int i = 0; i < weights.Count; i++)
            {
                parts[i] = MoneyMath.Round(total * Math.Abs(weights[i]) / sum, decimals);
                // A strict comparison keeps the earliest index among equal heaviest weights.
                if (Math.Abs(weights[i]) > Math.Abs(weights[heaviest])) heaviest = i;
            }
            // Total 100 over weights 1, 1, 1 at 2 decimals: each part rounds to 33.33, the sum is
            // 99.99, and index 0 takes the extra 0.01 to become 33.34.
            parts[heaviest] += total - parts.Sum();
            return parts;
        }

        // ==== matching ============================================================
        // Rules, in order, per SALE/REFUND line:
        //   R1 auth + exact amount unique auto-match
        //   R3 date + exact amount unique auto-match
        //   R4 no exact candidate: a unique subset of the pool summing to exactly the amount
        //      within the same day suggests a batch settlement
        //   R5 no exact candidate: a unique candidate within the amount tolerance,
        //      suggested only
        //   else UNMATCHED

        public sealed record PoolPayment(Guid PaymentId, Guid DocId, string DocNo, DateOnly Date, string? RefNo, decimal Amount);
        public sealed record StatementLine(int LineNo, string Kind, DateOnly? TxnDate, string? Auth, decimal Gross);
        public sealed record MatchResult(int LineNo, string Status, string? Rule, IReadOnlyList<Guid> PaymentIds);

        public static List<MatchResult> Match(IReadOnlyList<StatementLine> lines, IReadOnlyList<PoolPayment> pool, MerchantFeeTolerance tol, int maxSubsetCandidates, int decimals)
        {
            var results = new List<MatchResult>();
            // Only auto-matches consume a payment; suggested payments stay free and can be offered
            // again to later lines.
            var used = new HashSet<Guid>();
            // A fixed order of date, DocNo, then payment id makes "the first candidate" the same
            // on every run.
            var ordered = pool.OrderBy(p => p.Date).ThenBy(p => p.DocNo, StringComparer.Ordinal).ThenBy(p => p.PaymentId).ToList();
            var unit = (long)Math.Round(MoneyMath.SmallestUnit(decimals) * 10000m);

            // Re-evaluated on each call, so payments consumed by earlier lines drop out at once.
            IEnumerable<PoolPayment> Free() => ordered.Where(p => !used.Contains(p.PaymentId));

            foreach (var line in lines)
            {
                // CHARGEBACK, FEE and ADJUSTMENT lines are never matched.
                if (line.Kind is not ("SALE" or "REFUND")) { results.Add(new MatchResult(line.LineNo, "UNMATCHED", null, Array.Empty<Guid>())); continue; }

                // A line without a date accepts any payment. Otherwise the line's date must fall
                // on or after the payment date and at most DateWindowDays later: with a payment on
                // the 10th and a window of 3, the 10th to the 13th pass.
                bool DateOk(PoolPayment p) => line.TxnDate is not { } d || (d >= p.Date && d.DayNumber - p.Date.DayNumber <= tol.DateWindowDays);

                // R1
                if (!string.IsNullOrWhiteSpace(line.Auth))
                {
                    // Exact amount plus auth equal to RefNo, trimmed and ignoring case; the date
                    // is not checked here.
                    var r1 = Free().Where(p => p.Amount == line.Gross && string.Equals(p.RefNo?.Trim(), line.Auth!.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    if (r1.Count == 1) { used.Add(r1[0].PaymentId); results.Add(new MatchResult(line.LineNo, "MATCHED_AUTO", "R1", new[] { r1[0].PaymentId })); continue; }
                    // Several auth hits suggest the first in pool order without consuming it, and
                    // the later rules are not tried.
                    if (r1.Count > 1) { results.Add(new MatchResult(line.LineNo, "SUGGESTED", "R1", new[] { r1[0].PaymentId })); continue; }
                }

                // R3
                var r3 = Free().Where(p => p.Amount == line.Gross && DateOk(p)).ToList();
                // Without a date every payment passes DateOk, so a single exact hit is only
                // suggested, not auto-matched.
                if (r3.Count == 1 && line.TxnDate is not null)
                { used.Add(r3[0].PaymentId); results.Add(new MatchResult(line.LineNo, "MATCHED_AUTO", "R3", new[] { r3[0].PaymentId })); continue; }
                if (r3.Count >= 1) { results.Add(new MatchResult(line.LineNo, "SUGGESTED", "R3", new[] { r3[0].PaymentId })); continue; }

                // R4 batch subset
                if (line.Kind == "SALE")
                {
                    // Only SALE lines try a subset; the window filter applies, and TryUniqueSubset
                    // then keeps only positive amounts.
                    var near = Free().Where(p => DateOk(p)).ToList();
                    // The suggested subset is not consumed either.
                    if (TryUniqueSubset(near, line.Gross, unit, maxSubsetCandidates) is { } subset)
                    { results.Add(new MatchResult(line.LineNo, "SUGGESTED", "R4", subset)); continue; }
                }

                // R5 tolerance
                if (tol.GrossAbs > 0)
                {
                    // Exact-amount candidates were already handled by R3, so R5 only sees near
                    // misses; two or more near misses leave the line unmatched.
                    var r5 = Free().Where(p => Math.Abs(p.Amount - line.Gross) <= tol.GrossAbs && DateOk(p)).ToList();
                    if (r5.Count == 1) { results.Add(new MatchResult(line.LineNo, "SUGGESTED", "R5", new[] { r5[0].PaymentId })); continue; }
                }

                results.Add(new MatchResult(line.LineNo, "UNMATCHED", null, Array.Empty<Guid>()));
            }
            return results;
        }

        private static IReadOnlyList<Guid>? TryUniqueSubset(List<PoolPayment> candidates, decimal target, long unit, int maxCandidates)
        {
            // A zero or negative target cannot be a batch of positive payments.
            if (target <= 0) return null;
            // bucket by day; settlement batches sit on one business day
            foreach (var day in candidates.Where(c => c.Amount > 0).GroupBy(c => c.Date).OrderBy(g => g.Key))
            {
                // DocNo then id order makes the reconstruction below pick the same items on every
                // run.
                var items = day.OrderBy(p => p.DocNo, StringComparer.Ordinal).ThenBy(p => p.PaymentId).ToList();
                // A batch needs at least two payments, and the cap bounds the work on busy days.
                if (items.Count < 2 || items.Count > maxCandidates) continue;
                // count subsets reaching the target, capping at 2 — a second subset makes it not unique
                var cents = items.Select(i => (long)Math.Round(i.Amount * 10000m)).ToArray();
                var goal = (long)Math.Round(target * 10000m);
                // Maps each reachable sum to its number of subsets, capped at 2. Items 10, 20, 30
                // with target 30: after 10 and 20, the sum 30 is reached once; adding 30 alone
                // makes it twice, so the day is not unique and is skipped.
                var ways = new Dictionary<long, int> { [0] = 1 };
                bool overflow = false;
                foreach (var c in cents)
                {
                    // The snapshot stops an item being added twice in one pass, so each payment is
                    // used at most once per subset.
                    foreach (var kv in ways.ToList())
                    {
                        var nv = kv.Key + c;
                        // Positive amounts only grow a sum, so anything over the goal can be
                        // discarded.
                        if (nv > goal) continue;
                        ways[nv] = Math.Min(2, (ways.TryGetValue(nv, out var cur) ? cur : 0) + kv.Value);
                    }
                    // A day reaching more than 200,000 distinct sums is abandoned to bound memory.
                    if (ways.Count > 200_000) { overflow = true; break; }
                }
                // Only a goal reached in exactly one way goes on to reconstruction.
                if (overflow || !ways.TryGetValue(goal, out var n) || n != 1) continue;
                // reconstruct the unique subset by a depth-first search over the items
                var chosen = new List<int>();
                // Depth-first, trying to include each item before skipping it; since only one
                // subset reaches the goal, the first one found is that subset.
                bool Close(int i, long rem)
                {
                    if (rem == 0) return true;
                    if (i >= cents.Length) return false;
                    if (cents[i] <= rem) { chosen.Add(i); if (Close(i + 1, rem - cents[i])) return true; chosen.RemoveAt(chosen.Count - 1); }
                    return Close(i + 1, rem);
                }
                // A unique single payment equal to the target is rejected here, and the search
                // moves on to the next day.
                if (Close(0, goal) && chosen.Count >= 2) return chosen.Select(i => items[i].PaymentId).ToList();
            }
            // Null when no day yields a unique subset of two or more payments.
            return null;
        }

        // ==== statement files =====================================================
        // The generic CSV format: one header row, one line per statement row.

        public sealed record CsvLine(int LineNo, string Kind, DateOnly? TxnDate, string? Auth, string? Batch, string? Terminal,
            string? Scheme, string? CardType, string? Origin, decimal Gross, decimal Fee, decimal Vat, decimal Net, Dictionary<string, string> Raw);

        /// <summary>Parse the generic lower-case header: date,auth,batch,terminal,scheme,
        /// cardType,origin,gross,fee,vat,net,type.</summary>
        public static (List<CsvLine> Lines, List<string> Warnings) ParseCsv(string text)
        {
            var lines = new List<CsvLine>();
            var warnings = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) { warnings.Add("The file is empty."); return (lines, warnings); }
            // Rows are split on line breaks before quotes are read, so each record must sit on one
            // line; blank rows are dropped.
            var rows = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
            // Header names are trimmed and lower-cased, so header case does not matter.
            var header = SplitCsv(rows[0]).Select(h => h.Trim().ToLowerInvariant()).ToList();
            int Col(string name) => header.IndexOf(name);
            // Only a gross column is required; every other column may be missing.
            if (Col("gross") < 0)
            {
                warnings.Add("The first row must be the header: date,auth,batch,terminal,scheme,cardType,origin,gross,fee,vat,net,type");
                return (lines, warnings);
            }
            string? Raw(string name, List<string> cells)
            {
                var c = Col(name);
                // Null for an absent column, a row shorter than the header, or a blank cell.
                return c < 0 || c >= cells.Count || string.IsNullOrWhiteSpace(cells[c]) ? null : cells[c].Trim();
            }
            for (int r = 1; r < rows.Count; r++)
            {
                var cells = SplitCsv(rows[r]);
                // Row numbers in warnings count non-blank rows from the header as row 1, because
                // blank rows were removed first.
                var lineNo = r + 1;
                // A row without a type is a SALE.
                var kind = (Raw("type", cells) ?? "SALE").ToUpperInvariant();
                if (kind is not ("SALE" or "REFUND" or "CHARGEBACK" or "FEE" or "ADJUSTMENT"))
                { warnings.Add($"Row {lineNo}: type '{kind}' is not SALE, REFUND, CHARGEBACK, FEE or ADJUSTMENT."); continue; }
                DateOnly? txnDate = null;
                var dateText = Raw("date", cells);
                // A missing date is allowed; a malformed one drops the row.
                if (dateText is not null)
                {
                    if (DateOnly.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) txnDate = d;
                    else { warnings.Add($"Row {lineNo}: date '{dateText}' must be yyyy-MM-dd."); continue; }
                }
                // Missing gross, fee and vat cells read as 0.
                if (!TryAmount(Raw("gross", cells) ?? "0", out var gross)) { warnings.Add($"Row {lineNo}: gross '{Raw("gross", cells)}' is not a number."); continue; }
                if (!TryAmount(Raw("fee", cells) ?? "0", out var fee)) { warnings.Add($"Row {lineNo}: fee is not a number."); continue; }
                if (!TryAmount(Raw("vat", cells) ?? "0", out var vat)) { warnings.Add($"Row {lineNo}: vat is not a number."); continue; }
                decimal net;
                var netText = Raw("net", cells);
                if (netText is not null)
                {
                    if (!TryAmount(netText, out net)) { warnings.Add($"Row {lineNo}: net is not a number."); continue; }
                }
                else net = 0m;
                // refunds and chargebacks carry a negative gross
                if (kind is "REFUND" or "CHARGEBACK") gross = -Math.Abs(gross);
                // Gross 1000, fee 25 and vat 1.25 give 973.75; a given net must equal this exactly
                // or the row is dropped.
                var computedNet = gross - fee - vat;
                if (Raw("net", cells) is null) net = computedNet;
                else if (net != computedNet) { warnings.Add($"Row {lineNo}: net {net} is not gross {gross} - fee {fee} - vat {vat} = {computedNet}."); continue; }

                // Keeps the untrimmed cells under their lower-cased headers; if a header name
                // repeats, the later cell wins.
                var raw = new Dictionary<string, string>();
                for (int i = 0; i < header.Count && i < cells.Count; i++) raw[header[i]] = cells[i];

                // LineNo counts accepted rows only, so it can differ from the row number used in
                // warnings.
                lines.Add(new CsvLine(lines.Count + 1, kind, txnDate, Raw("auth", cells), Raw("batch", cells), Raw("terminal", cells),
                    Raw("scheme", cells)?.ToUpperInvariant(), Raw("cardtype", cells)?.ToUpperInvariant(), Raw("origin", cells)?.ToUpperInvariant(),
                    gross, fee, vat, net, raw));
            }
            // Warns about an empty body only when no row was rejected with a warning of its own.
            if (lines.Count == 0 && warnings.Count == 0) warnings.Add("The file has a header but no rows.");
            return (lines, warnings);
        }

        /// <summary>Parse an amount with a point as the decimal separator; commas are accepted
        /// only as thousands separators in groups of three digits.</summary>
        internal static bool TryAmount(string s, out decimal v)
        {
            v = 0m;
            // Non-breaking spaces are removed before parsing.
            s = s.Trim().Replace("\u00A0", "");
            if (s.Length == 0) return false;
            if (s.Contains(','))
            {
                // every group after a comma must hold exactly three digits
                var parts = s.Split(',');
                var lastDigits = parts[^1];
                // "1,234.56" passes, with the point at index 3 of "234.56", and becomes 1234.56;
                // "1,23" and "1,2345" fail, so a comma is never read as a decimal point.
                bool commaGrouping = lastDigits.Contains('.') ? lastDigits.IndexOf('.') == 3 : lastDigits.Length == 3;
                // Inner groups must be exactly three digits, so "12,345,678" passes.
                bool thousandsGroups = parts.Skip(1).Take(parts.Length - 2).All(p => p.Length == 3);
                if (commaGrouping && thousandsGroups)
                    s = s.Replace(",", "");
                else
                    return false;
            }
            // NumberStyles.Number accepts a leading or trailing sign and surrounding spaces, but
            // not parentheses.
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>RFC 4180-ish row split: quoted fields may contain commas and double quotes.</summary>
        internal static List<string> SplitCsv(string row)
        {
            var output = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < row.Length; i++)
            {
                var ch = row[i];
                // Inside quotes, a doubled quote is a literal quote and a single one ends the
                // quoting.
                if (quoted)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < row.Length && row[i + 1] == '"') { sb.Append('"'); i++; }
                        else quoted = false;
                    }
                    else sb.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { output.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last field is always added, so a trailing comma yields an empty final field and
            // an empty row one empty field; fields are not trimmed.
            output.Add(sb.ToString());
            return output;
        }

        // JSON settings readers

        internal static string Str(JsonElement e, string name, string fallback)
        {
            // Strings are trimmed; a blank string counts as missing.
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                return v.GetString()!.Trim();
            return fallback;
        }
        /// <summary>
        /// Only JSON numbers count; a quoted "2.5" takes the fallback.
        /// </summary>
        internal static decimal Dec(JsonElement e, string name, decimal fallback)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : fallback;
        internal static decimal? DecN(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
        /// <summary>
        /// Only the literals true and false count; the string "true" takes the fallback.
        /// </summary>
        internal static bool Bool(JsonElement e, string name, bool fallback)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : fallback;
        /// <summary>
        /// Fractional numbers and numbers beyond the int range take the fallback.
        /// </summary>
        internal static int Int(JsonElement e, string name, int fallback)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : fallback;
        /// <summary>
        /// A missing property gives the default element, which every reader above treats as absent.
        /// </summary>
        internal static JsonElement Obj(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
    }
}
