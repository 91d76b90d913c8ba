using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>Builds one validated document's general-ledger rows. Pure + deterministic:
///     given the same <see cref="GlContext"/> it yields the same rows, whichever channel posts.
///     Account resolution is by <c>account_type</c>.
///     <b>A missing account type is a hard fail</b>, naming the missing type.
///     Non-inventory docs (<c>SQ/SO/PO</c>) and non-posting stock docs yield no GL rows.</summary>
public sealed class GlMapper
{
    /// <summary>Loads account_type → account for this company's chart.</summary>
    /// <remarks>DISTINCT ON (account_type) by ascending code: where several accounts share a type,
    ///     the lowest code wins under a fixed tie-break, for every channel.</remarks>
    public async Task<IReadOnlyDictionary<string, AccountRef>> LoadAccountsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<(string Type, Guid Id, string Code)>(new CommandDefinition(@"SELECT DISTINCT ON (account_type) account_type AS Type, id AS Id, code AS Code
FROM account
WHERE company_id = @CompanyId AND account_type IS NOT NULL
  AND NOT is_group AND is_active AND NOT is_deleted
ORDER BY account_type, code", new { companyId }, tx, cancellationToken: ct));
        // ToDictionary throws if a type occurs twice. DISTINCT ON guarantees one row per
        // account_type.
        return rows.ToDictionary(r => r.Type, r => new AccountRef(r.Id, r.Code), StringComparer.Ordinal);
    }

    /// <summary>Loads accounts keyed by account CODE — used only for JV
    ///     lines, which carry an explicit <c>{code,debit,credit}</c>.</summary>
    public async Task<IReadOnlyDictionary<string, AccountRef>> LoadAccountsByCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<(string Code, Guid Id)>(new CommandDefinition(@"SELECT code AS Code, id AS Id
FROM account
WHERE company_id = @CompanyId AND NOT is_group AND is_active AND NOT is_deleted", new { companyId }, tx, cancellationToken: ct));
        // ToDictionary throws if two active, non-group, non-deleted accounts of the company share
        // a code.
        return rows.ToDictionary(r => r.Code, r => new AccountRef(r.Id, r.Code), StringComparer.Ordinal);
    }

    /// <summary>The configured account for an account_type role — a missing one is a hard fail.</summary>
    public static AccountRef Resolve(IReadOnlyDictionary<string, AccountRef> map, string accountType)
    {
        // Callers rely on this throw rather than a null so that an unmapped role never posts a
        // partial voucher.
        if (!map.TryGetValue(accountType, out var a))
            throw new TalroriaPostingException("ACCOUNT_MAP",
                $@"No account with account_type '{accountType}' in this company's chart — add one, or retype an existing account, in Settings ▸ Chart of Accounts.");
        return a;
    }

    /// <summary>Loads payment-mode → configured GL account (by
    ///     <c>payment_mode.id</c>) for <paramref name="modeIds"/>; modes without an
    ///     <c>account_id</c> are not returned.</summary>
    public async Task<IReadOnlyDictionary<Guid, AccountRef>> LoadPaymentModeAccountsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyCollection<Guid> modeIds, CancellationToken ct)
    {
        // An empty id list returns an empty map without querying.
        if (modeIds.Count == 0) return new Dictionary<Guid, AccountRef>();
        var rows = await conn.QueryAsync<(Guid ModeId, Guid Id, string Code)>(new CommandDefinition(@"SELECT pm.id AS ModeId, a.id AS Id, a.code AS Code
FROM payment_mode pm
JOIN account a ON a.id = pm.account_id
WHERE pm.company_id = @CompanyId AND pm.id = ANY(@ModeIds)
  AND NOT pm.is_deleted AND NOT a.is_deleted", new { companyId, ModeIds = modeIds.ToArray() }, tx, cancellationToken: ct));
        // Modes whose account_id has no matching non-deleted account drop out through the inner
        // JOIN. Pi then reports them as not configured.
        return rows.ToDictionary(r => r.ModeId, r => new AccountRef(r.Id, r.Code));
    }

    /// <summary>Maps an ad-hoc payment-mode code to its account_type role: CASH→Cash, CARD/BANK/CHEQUE→Bank, CREDIT→Receivable.</summary>
    private static string ModeAccountType(string mode) => mode switch
    {
        "CASH"   => "Cash",
        "CARD"   or "BANK" or "CHEQUE" => "Bank",
        "CREDIT" => "Receivable",
        _ => throw new TalroriaPostingException("PAY_MODE", $"Unknown payment mode '{mode}' — valid legacy modes are CASH, CARD, BANK, CHEQUE, CREDIT, or configure a payment mode in Settings ▸ Payment Modes and send its modeCode instead."),
    };

    public List<GlRow> Build(string docType, IReadOnlyDictionary<string, AccountRef> accounts, GlContext c)
    {
        var rows = new List<GlRow>();
        void Ph(string type, decimal debit, decimal credit, Guid? party = null, string? narration = null, Guid? against = null)
        {
            // Zero rows are dropped before Resolve runs. An account type that is missing from the
            // chart therefore fails only when it carries a non-zero amount.
            if (debit == 0 && credit == 0) return;
            var a = Resolve(accounts, type);
            rows.Add(new GlRow(a.Id, a.Code, debit, credit, party, narration, against));
        }
        // One payment leg — prefer the explicit mode-account
        // override, else derive the account type from the mode code.
        void Pi(PaymentLeg p, bool debitSide, Guid? receivableAgainst = null)
        {
            var debit = debitSide ? p.Amount : 0;
            var credit = debitSide ? 0 : p.Amount;
            // A zero-amount leg is skipped before any mode lookup, so even an unknown mode or
            // ModeId on such a leg does not fail.
            if (debit == 0 && credit == 0) return;
            if (p.ModeId is Guid modeId)
            {
                // An explicit ModeId always wins over the Mode code. Its account comes from
                // c.ModeAccounts, and a null map or an absent key is a hard fail.
                if (c.ModeAccounts is null || !c.ModeAccounts.TryGetValue(modeId, out var modeAccount))
                    throw new TalroriaPostingException("PAY_MODE", $"Payment mode '{modeId}' is not configured in this company's payment_mode master — " +
                        $"check Settings ▸ Payment Modes.");
                rows.Add(new GlRow(modeAccount.Id, modeAccount.Code, debit, credit));
                return;
            }
            // The Mode code is matched exactly and case-sensitively, so "cash" throws PAY_MODE.
            var type = ModeAccountType(p.Mode);
            Ph(type, debit, credit,
               type == "Receivable" ? c.PartyId : null, against: type == "Receivable" ? receivableAgainst : null);
        }
        switch (docType)
        {
            case "SI":
            case "POS":
            {
                var paid = 0m;
                // paid includes CREDIT legs, which are debited to Receivable with the party. The
                // remainder below then covers only what no leg or advance took.
                foreach (var p in c.Payments) { Pi(p, debitSide: true); paid += p.Amount; }
                // Advance-application legs — each reverses the customer advance's net
                // liability and its VatOutput; the remainder goes to Receivable.
                var advApplied = 0m;
                foreach (var a in c.AdvanceApplications ?? Array.Empty<AdvanceApplicationLeg>())
                {
                    Ph("CustomerAdvance", a.NetApplied, 0, party: c.PartyId, narration: "Advance applied", against: a.AdvanceDocId);
                    Ph("VatOutput", a.VatReversed, 0, narration: "Advance VAT reversed");
                    advApplied += a.NetApplied + a.VatReversed;
                }
                // Whatever the tender and applied advances leave of the invoice. Example:
                // GrandTotal 1000, paid 300, one advance with NetApplied 400 and VatReversed 20
                // gives 1000 − 300 − 420 = 280, debited to Receivable.
                var receivable = c.GrandTotal - paid - advApplied;
                // Over-application is an error only when advances were applied. With no advances a
                // negative remainder is over-tender, and it is credited to CustomerAdvance below.
                if (advApplied > 0 && receivable < 0)
                    throw new TalroriaPostingException("ADVANCE_OVER_APPLIED", $"Advances applied ({advApplied}) plus tender ({paid}) exceed the invoice total ({c.GrandTotal}).");
                if (receivable > 0) Ph("Receivable", receivable, 0, party: c.PartyId);
                else if (receivable < 0) Ph("CustomerAdvance", 0, -receivable, party: c.PartyId);
                Ph("Sales", 0, c.Taxable);
                Ph("VatOutput", 0, c.VatTotal);
                // On sales, positive Rounding is a credit. Purchases and returns below use the
                // opposite sign.
                if (c.Rounding > 0) Ph("RoundingDiff", 0, c.Rounding);
                else if (c.Rounding < 0) Ph("RoundingDiff", -c.Rounding, 0);
                Ph("COGS", c.CogsValue, 0);
                Ph("Inventory", 0, c.CogsValue);
                break;
            }
            case "PI":
                Ph("Inventory", c.PiStockNet, 0);
                Ph("Expense", c.PiServiceNet, 0);
                Ph("VatInput", c.VatTotal, 0);
                var tendered = 0m;
                foreach (var p in c.Payments)
                    if (!string.Equals(p.Mode, "CREDIT", StringComparison.OrdinalIgnoreCase)) { Pi(p, debitSide: false); tendered += p.Amount; }
                // Purchase-side mirror of SI/POS's advance-application block: the
                // supplier advance is reversed and the bill's Payable takes the remainder.
                var advAppliedPi = 0m;
                foreach (var a in c.AdvanceApplications ?? Array.Empty<AdvanceApplicationLeg>())
                {
                    Ph("SupplierAdvance", 0, a.NetApplied, party: c.PartyId, narration: "Advance applied", against: a.AdvanceDocId);
                    Ph("VatInput", 0, a.VatReversed, narration: "Advance VAT reversed");
                    advAppliedPi += a.NetApplied + a.VatReversed;
                }
                var payable = c.GrandTotal - tendered - advAppliedPi;
                if (advAppliedPi > 0 && payable < 0)
                    throw new TalroriaPostingException("ADVANCE_OVER_APPLIED", $"Advances applied ({advAppliedPi}) plus tender ({tendered}) exceed the bill total ({c.GrandTotal}).");
                if (payable > 0) Ph("Payable", 0, payable, party: c.PartyId);
                else if (payable < 0) Ph("SupplierAdvance", -payable, 0, party: c.PartyId);
                if (c.Rounding > 0) Ph("RoundingDiff", c.Rounding, 0);
                else if (c.Rounding < 0) Ph("RoundingDiff", 0, -c.Rounding);
                break;
            case "SR":
                Ph("SalesReturns", c.Taxable, 0);
                Ph("VatOutput", c.VatTotal, 0);
                if (c.Rounding > 0) Ph("RoundingDiff", c.Rounding, 0);
                else if (c.Rounding < 0) Ph("RoundingDiff", 0, -c.Rounding);
                var refunded = 0m;
                // Refund legs are credits. A CREDIT leg credits Receivable against the original
                // document given by AgainstDocId.
                foreach (var p in c.Payments) { Pi(p, debitSide: false, receivableAgainst: c.AgainstDocId); refunded += p.Amount; }
                // Example: GrandTotal 200 with 50 refunded in cash gives 150, credited to
                // Receivable. Over-refunding gives a negative value, which is debited back to
                // Receivable.
                var netReceivable = c.GrandTotal - refunded;
                if (netReceivable > 0) Ph("Receivable", 0, netReceivable, party: c.PartyId, against: c.AgainstDocId);
                else if (netReceivable < 0) Ph("Receivable", -netReceivable, 0, party: c.PartyId, against: c.AgainstDocId);
                Ph("Inventory", c.CogsValue, 0);
                Ph("COGS", 0, c.CogsValue);
                break;
            case "DN":
                Ph("COGS", c.CogsValue, 0);
                Ph("Inventory", 0, c.CogsValue);
                break;
            case "PR":
                Ph("Payable", c.GrandTotal, 0, party: c.PartyId, against: c.AgainstDocId);
                Ph("Inventory", 0, c.CogsValue);
                Ph("Expense", 0, c.PiServiceNet);
                Ph("VatInput", 0, c.VatTotal);
                // GrandTotal minus the rows already credited. Example: GrandTotal 115.02,
                // CogsValue 100, PiServiceNet 0, VatTotal 15 gives 0.02, credited to RoundingDiff
                // when ReturnTolerance is at least 0.02. A difference larger than the tolerance
                // adds no row.
                var prImbalance = c.GrandTotal - (c.CogsValue + c.PiServiceNet + c.VatTotal);
                if (prImbalance != 0 && Math.Abs(prImbalance) <= c.ReturnTolerance)
                {
                    if (prImbalance > 0) Ph("RoundingDiff", 0, prImbalance);
                    else Ph("RoundingDiff", -prImbalance, 0);
                }
                break;
            case "ADJ":
                // signed net against a single Expense plug account
                // (the caller passes CogsValue already signed).
                if (c.CogsValue > 0) { Ph("Inventory", c.CogsValue, 0); Ph("Expense", 0, c.CogsValue); }
                else if (c.CogsValue < 0) { var abs = -c.CogsValue; Ph("Expense", abs, 0); Ph("Inventory", 0, abs); }
                break;
            case "RV":
                foreach (var p in c.Payments) Pi(p, debitSide: true);
                var tendered2 = c.Payments.Sum(p => p.Amount);
                var allocCredited = 0m;
                foreach (var alloc in c.Allocations ?? Array.Empty<(Guid AgainstId, decimal Amount)>())
                {
                    Ph("Receivable", 0, alloc.Amount, party: c.PartyId, against: alloc.AgainstId);
                    allocCredited += alloc.Amount;
                }
                if (c.Discount > 0) Ph("DiscountAllowed", c.Discount, 0);
                // FxSettlementDelta reconciles the tender to the Receivable credit booked;
                // any gain or loss goes to RealizedFxGainLoss.
                var arAdvance = tendered2 + c.Discount - allocCredited - c.FxSettlementDelta;
                // Only a positive remainder is posted. A negative one produces no row here.
                if (arAdvance > 0) Ph("CustomerAdvance", 0, arAdvance, party: c.PartyId);
                if (c.FxSettlementDelta > 0) Ph("RealizedFxGainLoss", 0, c.FxSettlementDelta);
                else if (c.FxSettlementDelta < 0) Ph("RealizedFxGainLoss", -c.FxSettlementDelta, 0);
                break;
            case "PV":
                foreach (var p in c.Payments) Pi(p, debitSide: false);
                var tendered3 = c.Payments.Sum(p => p.Amount);
                var allocDebited = 0m;
                foreach (var alloc in c.Allocations ?? Array.Empty<(Guid AgainstId, decimal Amount)>())
                {
                    Ph("Payable", alloc.Amount, 0, party: c.PartyId, against: alloc.AgainstId);
                    allocDebited += alloc.Amount;
                }
                if (c.Discount > 0) Ph("DiscountReceived", 0, c.Discount);
                // see the RV comment above — FxSettlementDelta mirrors that block exactly.
                var apAdvance = tendered3 + c.Discount - allocDebited - c.FxSettlementDelta;
                if (apAdvance > 0) Ph("SupplierAdvance", apAdvance, 0, party: c.PartyId);
                if (c.FxSettlementDelta > 0) Ph("RealizedFxGainLoss", c.FxSettlementDelta, 0);
                else if (c.FxSettlementDelta < 0) Ph("RealizedFxGainLoss", 0, -c.FxSettlementDelta);
                break;
            // Customer advance: each payment leg posts to its mode account, the offsetting leg is
            // CustomerAdvance — never Receivable. With a non-zero Taxable/VatTotal the advance
            // liability is the ex-VAT Taxable and VatTotal goes to VatOutput; without tax the
            // liability is the tender.
            case "ADR":
            {
                foreach (var p in c.Payments) Pi(p, debitSide: true);
                var tenderedAdr = c.Payments.Sum(p => p.Amount);
                // With tax the liability is ex-VAT. Example: Taxable 100, VatTotal 5, tender 105
                // gives CustomerAdvance Cr 100 and VatOutput Cr 5. Without tax the whole 105 goes
                // to CustomerAdvance.
                var liabilityAdr = c.Taxable != 0 || c.VatTotal != 0 ? c.Taxable : tenderedAdr;
                Ph("CustomerAdvance", 0, liabilityAdr, party: c.PartyId);
                if (c.VatTotal != 0) Ph("VatOutput", 0, c.VatTotal);
                break;
            }
            case "ADP":
            {
                // Supplier advance: with a non-zero Taxable/VatTotal, SupplierAdvance is debited
                // with Taxable and VatInput with VatTotal; without tax, SupplierAdvance takes the tender.
                var tenderedAdp = c.Payments.Sum(p => p.Amount);
                // Same rule as ADR on the debit side. The tender legs are credited after the
                // advance rows, so the row order is advance, VAT, then tender.
                var liabilityAdp = c.Taxable != 0 || c.VatTotal != 0 ? c.Taxable : tenderedAdp;
                Ph("SupplierAdvance", liabilityAdp, 0, party: c.PartyId);
                if (c.VatTotal != 0) Ph("VatInput", c.VatTotal, 0);
                foreach (var p in c.Payments) Pi(p, debitSide: false);
                break;
            }
            case "SQ":
            case "SO":
            case "PO":
            case "JC":
            case "GRN":
            case "WRJ":
            case "STN":
            case "PFI":
            case "IMR":
            case "AWV":
                // non-inventory docs (SQ/SO/PO) and stock docs without a GL voucher
                // — nothing to post to the GL.
                break;
            case "AP":
            {
                // Asset Purchase: Dr Taxable -> the picked fixed-asset account, VatTotal -> VatInput,
                // Cr GrandTotal -> Payable.
                var fa = c.FixedAssetAccount ?? throw new TalroriaPostingException("AP_ASSET_ACCOUNT", "Asset Purchase requires a Fixed Asset account — pick one on the Asset Purchase form, or add one under Settings ▸ Chart of Accounts if none exists yet.");
                // Added directly (not via Ph): the asset account is picked on the document,
                // not resolved by account_type.
                if (c.Taxable != 0)
                    rows.Add(new GlRow(fa.Id, fa.Code, c.Taxable, 0));
                Ph("VatInput", c.VatTotal, 0);
                Ph("Payable", 0, c.GrandTotal, party: c.PartyId);
                break;
            }
            default:
                // Every doc type must be listed above, even the non-posting ones, or posting fails
                // here.
                throw new TalroriaPostingException("UNSUPPORTED_DOC_TYPE", $"Posting map for doc type '{docType}' is not implemented in this lane.");
        }
        return rows;
    }

    /// <summary>The JV (free journal entry) map — not a <see cref="GlContext"/> shape at all:
    ///     its lines carry an explicit <c>{code,debit,credit}</c> per line, so each line's
    ///     <c>code</c> names a chart account directly and <paramref name="accountsByCode"/> is keyed
    ///     by code (<see cref="LoadAccountsByCodeAsync"/>), not by account_type. The journal must balance.</summary>
    public List<GlRow> BuildJournal(IReadOnlyDictionary<string, AccountRef> accountsByCode, IReadOnlyList<JournalLine> lines)
    {
        var rows = new List<GlRow>();
        decimal totalDebit = 0, totalCredit = 0;
        foreach (var line in lines)
        {
            // Zero lines are skipped before the code lookup, so an unknown code on a zero line is
            // ignored.
            if (line.Debit == 0 && line.Credit == 0) continue;
            if (!accountsByCode.TryGetValue(line.AccountCode, out var account))
                throw new TalroriaPostingException("ACCOUNT_MAP", $"JV line account code '{line.AccountCode}' does not exist in this company's chart.");
            // Only JV rows carry cost, job and project centers. The typed maps in Build never set
            // them.
            rows.Add(new GlRow(account.Id, account.Code, line.Debit, line.Credit, line.PartyId, line.Narration,
                CostCenterId: line.CostCenterId, JobCenterId: line.JobCenterId, ProjectCenterId: line.ProjectCenterId));
            totalDebit += line.Debit;
            totalCredit += line.Credit;
        }
        // A JV made only of zero lines, or of no lines at all, is rejected rather than posting an
        // empty voucher.
        if (rows.Count == 0) throw new TalroriaPostingException("NO_LINES", "JV has no non-zero lines in extra->'lines'.");
        // The comparison is exact decimal equality with no rounding tolerance.
        if (totalDebit != totalCredit) throw new TalroriaPostingException("UNBALANCED", $"JV Σdebit {totalDebit} != Σcredit {totalCredit} — journal must balance.");
        return rows;
    }
}
