/*
 * Loads a company's accounts into lookup maps and turns a posting context into general-ledger
 * rows, using one template per document type code. Callers load the slot map (keyed by
 * account_type), the code map or the payment-mode account map inside the same connection and
 * transaction, then pass it to Build or BuildJournal. Build's local helpers A, P and Adelta all
 * append to one shared rows list and read the same context. A and P skip zero legs, so templates
 * can add every leg without testing it first. Build never checks its own balance, while
 * BuildJournal rejects manual journals whose debits and credits differ.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed class GlMapper
{
    /// <summary>
    /// The GRN template credits this slot and the PI template debits it to clear the receipt, so
    /// both must use the same key.
    /// </summary>
    public const string GrniAccountType = "GoodsReceivedNotInvoiced";
    /// <summary>
    /// Compared with ControlAccountType to tell stage credits from ordinary advances, and used as
    /// the control slot by the STI template and by stage credit notes in SR.
    /// </summary>
    public const string StageBillingAccountType = "StageBilling";

    /// <summary>
    /// DISTINCT ON with ORDER BY account_type, code keeps one account per type, the one with the
    /// lowest code. For example, two Bank accounts 1010 and 1020 map Bank to 1010. Group, inactive
    /// and deleted accounts are filtered out, so a type whose only account is inactive is absent
    /// and Resolve throws for it. Keys are compared ordinally, so "sales" will not find "Sales".
    /// </summary>
    public async Task<IReadOnlyDictionary<string, AccountRef>> LoadAccountsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        const string sql = """
            SELECT DISTINCT ON (account_type) account_type AS Type, id AS Id, code AS Code
            FROM account
            WHERE company_id = @CompanyId AND account_type IS NOT NULL
              AND NOT is_group AND is_active AND NOT is_deleted
            ORDER BY account_type, code
            """;
        var rows = await conn.QueryAsync<(string Type, Guid Id, string Code)>(
            new CommandDefinition(sql, new { CompanyId = companyId }, tx, cancellationToken: ct));
        // ToDictionary cannot meet a duplicate key here, because DISTINCT ON returns at most one
        // row per account_type.
        return rows.ToDictionary(r => r.Type, r => new AccountRef(r.Id, r.Code), StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds the code-keyed map that BuildJournal uses. The query has no DISTINCT, so if two
    /// active non-group accounts share a code, ToDictionary throws an ArgumentException.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, AccountRef>> LoadAccountsByCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        const string sql = """
            SELECT code AS Code, id AS Id
            FROM account
            WHERE company_id = @CompanyId AND NOT is_group AND is_active AND NOT is_deleted
            """;
        var rows = await conn.QueryAsync<(string Code, Guid Id)>(
            new CommandDefinition(sql, new { CompanyId = companyId }, tx, cancellationToken: ct));
        return rows.ToDictionary(r => r.Code, r => new AccountRef(r.Id, r.Code), StringComparer.Ordinal);
    }

    /// <summary>
    /// Used by PI and PR: the variance goes to the PurchasePriceVariance slot when the chart has
    /// one, and otherwise falls back to COGS.
    /// </summary>
    private static string VarianceAccountType(IReadOnlyDictionary<string, AccountRef> map) =>
        map.ContainsKey("PurchasePriceVariance") ? "PurchasePriceVariance" : "COGS";

    /// <summary>
    /// Every slot-based leg goes through here, so a single missing slot with a non-zero amount
    /// aborts the whole Build with ACCOUNT_MAP before any rows are returned.
    /// </summary>
    public static AccountRef Resolve(IReadOnlyDictionary<string, AccountRef> map, string accountType)
    {
        if (!map.TryGetValue(accountType, out var r))
            throw new TalroriaPostingException("ACCOUNT_MAP",
                $"No account with account_type '{accountType}' in this company's chart — " +
                "add one, or retype an existing account, in Settings ▸ Chart of Accounts.");
        return r;
    }

    /// <summary>
    /// Maps each payment_mode id to its linked account. Only modes of this company where neither
    /// the mode nor the account is deleted are returned. An id that is not found is simply absent,
    /// and P then throws PAY_MODE for it. The account side is filtered only on is_deleted, not on
    /// is_active or is_group.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, AccountRef>> LoadPaymentModeAccountsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        IReadOnlyCollection<Guid> modeIds, CancellationToken ct)
    {
        // An empty id list returns an empty map without querying the database.
        if (modeIds.Count == 0) return new Dictionary<Guid, AccountRef>();
        const string sql = """
            SELECT pm.id AS ModeId, a.id AS Id, a.code AS Code
            FROM payment_mode pm
            JOIN account a ON a.id = pm.account_id
            WHERE pm.company_id = @CompanyId AND pm.id = ANY(@ModeIds)
              AND NOT pm.is_deleted AND NOT a.is_deleted
            """;
        var rows = await conn.QueryAsync<(Guid ModeId, Guid Id, string Code)>(
            new CommandDefinition(sql,
                new { CompanyId = companyId, ModeIds = modeIds.ToArray() }, tx, cancellationToken: ct));
        return rows.ToDictionary(r => r.ModeId, r => new AccountRef(r.Id, r.Code));
    }

    /// <summary>
    /// Matches the mode string exactly and case-sensitively, so "cash" throws PAY_MODE. CREDIT maps
    /// to Receivable, so an on-account tender becomes a party-tagged receivable leg instead of a
    /// cash or bank leg.
    /// </summary>
    private static string ModeAccountType(string mode) => mode switch
    {
        "CASH" => "Cash",
        "CARD" or "BANK" or "CHEQUE" => "Bank",
        "CREDIT" => "Receivable",
        _ => throw new TalroriaPostingException("PAY_MODE",
            $"Unknown payment mode '{mode}' — valid legacy modes are CASH, CARD, BANK, CHEQUE, CREDIT, " +
            "or configure a payment mode in Settings ▸ Payment Modes and send its modeCode instead."),
    };

    // Builds the GL rows for one document. 'docType' picks the template; each line resolves its account
    // from the company's account_type slots ("Sales", "VatOutput", "RoundingDiff", …).
    public List<GlRow> Build(string docType, IReadOnlyDictionary<string, AccountRef> accounts, GlContext c)
    {
        // Every helper below appends to this list, and the list is returned as it stands.
        var rows = new List<GlRow>();
        // Adds one leg on a slot account and records the slot type in the last field. A leg with
        // both sides zero is dropped before Resolve runs, so a missing slot only fails when the
        // amount is non-zero. Signs are passed through unchanged, so callers flip negatives onto
        // the other side themselves.
        void A(string type, decimal debit, decimal credit, Guid? party = null, string? narration = null, Guid? against = null)
        {
            if (debit == 0 && credit == 0) return;
            var r = Resolve(accounts, type);
            rows.Add(new GlRow(r.Id, r.Code, debit, credit, party, narration, against,
                null, null, null, type));
        }

        // Cash/bank is debited on incoming money and credited on outgoing. A resolved payment_mode always
        // overrides the legacy mode→slot map and posts to its own account.
        void P(PaymentLeg p, bool debitSide, Guid? receivableAgainst = null)
        {
            // Only one side carries the amount. For example, 50 with debitSide true posts Dr 50,
            // and with debitSide false posts Cr 50.
            var pDebit  = debitSide ? p.Amount : 0m;
            var pCredit = debitSide ? 0m : p.Amount;
            // A zero-amount leg returns here, before the mode id is checked, so an unconfigured
            // mode with no amount does not throw.
            if (pDebit == 0 && pCredit == 0) return;

            if (p.ModeId is { } modeId)
            {
                if (c.ModeAccounts is null || !c.ModeAccounts.TryGetValue(modeId, out var override_))
                    throw new TalroriaPostingException("PAY_MODE",
                        $"Payment mode '{modeId}' is not configured in this company's payment_mode master — " +
                        $"check Settings ▸ Payment Modes.");
                // Rows for mode accounts carry no party, no against document and no slot type.
                rows.Add(new GlRow(override_.Id, override_.Code, pDebit, pCredit, null, null, null));
                return;
            }

            // Only a Receivable leg gets the party and the against document. Cash and Bank legs
            // carry neither.
            var type = ModeAccountType(p.Mode);
            A(type, pDebit, pCredit,
              party: type == "Receivable" ? c.PartyId : null,
              against: type == "Receivable" ? receivableAgainst : null);
        }
        // Adds a small non-zero FX variance leg — RoundingDiff under the caller-supplied
        // threshold, RealizedFxGainLoss over it. No-op on zero.
        // positiveIsDebit picks the side a positive delta posts to.
        void Adelta(decimal delta, bool positiveIsDebit, string narration)
        {
            if (delta == 0m) return;
            // The comparison is inclusive. With a threshold of 0.05, a delta of 0.05 or 0.03 goes
            // to RoundingDiff, while a delta of 1.20 goes to RealizedFxGainLoss.
            var type = Math.Abs(delta) <= c.FxRoundingThreshold ? "RoundingDiff" : "RealizedFxGainLoss";
            // The leg is a debit when the sign of delta agrees with positiveIsDebit. For example,
            // delta −2 with positiveIsDebit true posts Cr 2.
            var debitSide = delta > 0m == positiveIsDebit;
            A(type, debit: debitSide ? Math.Abs(delta) : 0m, credit: debitSide ? 0m : Math.Abs(delta),
              narration: narration);
        }
        // Non-posting types return an empty list, and any code not listed throws
        // UNSUPPORTED_DOC_TYPE.
        switch (docType)
        {
            case "SI":
            case "POS":
                // The tender total includes CREDIT-mode payments, which P has already posted to
                // Receivable, so they reduce the balance computed below.
                var tender = 0m;
                foreach (var p in c.Payments)
                {
                    P(p, debitSide: true);
                    tender += p.Amount;
                }
                // Advance applications: each one clears its advance's control account (CustomerAdvance, or
                // StageBilling for stage credits) and debits back the VAT output booked at collection; the
                // FX deltas are summed into one leg.
                var appliedTotal = 0m;
                var fxDeltaTotal = 0m;
                foreach (var ap in c.AdvanceApplications ?? Array.Empty<AdvanceApplicationLeg>())
                {
                    // The stage/advance test only changes the narration. The account always comes
                    // from ControlAccountType, or CustomerAdvance when that is null.
                    var stageBilling = ap.ControlAccountType == StageBillingAccountType;
                    A(ap.ControlAccountType ?? "CustomerAdvance", debit: ap.NetApplied, credit: 0m,
                      party: c.PartyId,
                      narration: stageBilling ? "Stage invoice applied" : "Advance applied",
                      against: ap.AdvanceDocId);
                    A("VatOutput", debit: ap.VatReversed, credit: 0m,
                      narration: stageBilling ? "Stage VAT reversed" : "Advance VAT reversed");
                    // The FX delta is counted as applied so that the Receivable balance nets it
                    // out. For example, GrandTotal 1150 with NetApplied 500, VatReversed 25 and
                    // FxDelta 5 gives appliedTotal 530 and a receivable of 620, and debits then
                    // equal 500+25+5+620=1150.
                    appliedTotal += ap.NetApplied + ap.VatReversed + ap.FxDelta;
                    fxDeltaTotal += ap.FxDelta;
                }
                // The invoice side of the advance's FX difference, folded into the invoice's own journal.
                Adelta(fxDeltaTotal, positiveIsDebit: true, narration: "Advance rate difference");

                var balance = c.GrandTotal - tender - appliedTotal;
                // Over-application only throws when advances were applied. Without them, an
                // overpaid tender passes through: GrandTotal 100 with tender 120 credits
                // CustomerAdvance 20.
                if (appliedTotal > 0m && balance < 0m)
                    throw new TalroriaPostingException("ADVANCE_OVER_APPLIED",
                        $"Advances applied ({appliedTotal}) plus tender ({tender}) exceed the invoice total ({c.GrandTotal}).");
                if (balance > 0m) A("Receivable", debit: balance, credit: 0m, party: c.PartyId);
                else if (balance < 0m) A("CustomerAdvance", debit: 0m, credit: -balance, party: c.PartyId);
                // Sales credits Taxable − Σ charges: each charge carve-out posts on its own line.
                A("Sales", debit: 0m, credit: c.Taxable - (c.ChargeLegs?.Sum(x => x.Amount) ?? 0m));
                // Charge legs use the account carried on the leg, not a slot, so they bypass
                // Resolve and have no slot type. Zero charges are skipped by hand because A is not
                // used here.
                foreach (var cg in c.ChargeLegs ?? Array.Empty<ChargeLeg>())
                    if (cg.Amount != 0m)
                        rows.Add(new GlRow(cg.Account.Id, cg.Account.Code, 0m, cg.Amount,
                                           null, cg.Narration, null));
                A("VatOutput", debit: 0m, credit: c.VatTotal);
                // Rounding-off row: positive → credit RoundingDiff, negative → debit.
                if (c.Rounding > 0m) A("RoundingDiff", debit: 0m, credit: c.Rounding, narration: "Rounding");
                else if (c.Rounding < 0m) A("RoundingDiff", debit: -c.Rounding, credit: 0m, narration: "Rounding");
                // Cost of goods moves out of Inventory in one equal pair, and a zero CogsValue
                // adds neither row.
                A("COGS", c.CogsValue, 0m);
                A("Inventory", 0m, c.CogsValue);
                break;
            case "PI":
                // Bill template: stock, service expense, charges, landed cost and recoverable VAT
                // are debits, and tenders, advances and Payable are credits.
                A("Inventory", debit: c.PiStockNet, credit: 0m);
                // GRNI close — one leg per received GRN this bill clears. A bill with no GRN carries an
                // empty Grni list and posts no GRNI leg.
                foreach (var g in c.Grni ?? Array.Empty<GrniLeg>())
                    A(GrniAccountType,
                        debit: g.Amount > 0 ? g.Amount : 0m, credit: g.Amount < 0 ? -g.Amount : 0m,
                        party: g.PartyId, narration: g.Narration, against: g.GrnDocId);
                // Price difference between the GRN's cost and the bill, posted straight to stock.
                if (c.GrnPriceDiffToStock != 0m)
                    A("Inventory",
                        debit: c.GrnPriceDiffToStock > 0 ? c.GrnPriceDiffToStock : 0m,
                        credit: c.GrnPriceDiffToStock < 0 ? -c.GrnPriceDiffToStock : 0m,
                        narration: "Price difference on received goods");
                A("Expense", debit: c.PiServiceNet, credit: 0m);
                // Charges: a normal DEBIT line, additive to the bill.
                foreach (var cg in c.ChargeLegs ?? Array.Empty<ChargeLeg>())
                    if (cg.Amount != 0m)
                        rows.Add(new GlRow(cg.Account.Id, cg.Account.Code, cg.Amount, 0m,
                                           null, cg.Narration, null));
                A("COGS", debit: c.LandedCogs, credit: 0m);
                // VatInput shrinks by its non-recoverable slice.
                A("VatInput", debit: c.VatTotal - c.VatNonRecoverable, credit: 0m);
                // Routes to PurchasePriceVariance, or COGS when the chart has no such account.
                if (c.PriceVariance != 0m)
                    A(VarianceAccountType(accounts),
                        debit: c.PriceVariance > 0 ? c.PriceVariance : 0m,
                        credit: c.PriceVariance < 0 ? -c.PriceVariance : 0m);
                // Reverse-charge pair: VatOutput carries the full self-assessed liability, VatInput only
                // the recoverable part (RcmSelfAssessed − RcmNonRecoverable). Zero for an ordinary PI.
                if (c.RcmSelfAssessed != 0m)
                {
                    // For example, RcmSelfAssessed 100 with RcmNonRecoverable 20 posts Dr VatInput
                    // 80 and Cr VatOutput 100.
                    A("VatInput", c.RcmSelfAssessed - c.RcmNonRecoverable, 0m, narration: "Reverse charge - input VAT");
                    A("VatOutput", 0m, c.RcmSelfAssessed, narration: "Reverse charge - output VAT");
                }
                // The rounding sides are the reverse of SI: a positive rounding on a bill is a
                // debit.
                if (c.Rounding > 0m) A("RoundingDiff", debit: c.Rounding, credit: 0m, narration: "Rounding");
                else if (c.Rounding < 0m) A("RoundingDiff", debit: 0m, credit: -c.Rounding, narration: "Rounding");
                var earlyTender = 0m;
                foreach (var p in c.Payments)
                {
                    // CREDIT tenders are skipped, matched case-insensitively, and are not added to
                    // earlyTender, so their amount stays in balancePayable and posts to Payable.
                    if (string.Equals(p.Mode, "CREDIT", StringComparison.OrdinalIgnoreCase)) continue;
                    P(p, debitSide: false);
                    earlyTender += p.Amount;
                }
                // Advance applications: each one releases the supplier advance and credits back its
                // VAT input; the FX deltas are summed into one leg.
                var appliedTotalBill = 0m;
                var fxDeltaTotalBill = 0m;
                foreach (var ap in c.AdvanceApplications ?? Array.Empty<AdvanceApplicationLeg>())
                {
                    A("SupplierAdvance", debit: 0m, credit: ap.NetApplied, party: c.PartyId,
                      narration: "Advance applied", against: ap.AdvanceDocId);
                    A("VatInput", debit: 0m, credit: ap.VatReversed,
                      narration: "Advance VAT reversed");
                    // The FX delta is counted as applied, so the Payable balance nets it out. On
                    // the bill side a positive delta is a credit (positiveIsDebit false).
                    appliedTotalBill += ap.NetApplied + ap.VatReversed + ap.FxDelta;
                    fxDeltaTotalBill += ap.FxDelta;
                }
                Adelta(fxDeltaTotalBill, positiveIsDebit: false, narration: "Advance rate difference");

                // For example, GrandTotal 1000 with a cash tender of 200 and an advance of 300
                // (VAT 0, FX 0) credits Payable 500.
                var balancePayable = c.GrandTotal - earlyTender - appliedTotalBill;
                if (appliedTotalBill > 0m && balancePayable < 0m)
                    throw new TalroriaPostingException("ADVANCE_OVER_APPLIED",
                        $"Advances applied ({appliedTotalBill}) plus tender ({earlyTender}) exceed the bill total ({c.GrandTotal}).");
                if (balancePayable > 0m)
                { A("Payable", 0m, balancePayable, party: c.PartyId); }
                else if (balancePayable < 0m)
                    // Overpayment: the surplus becomes a supplier advance, mirroring SI's CustomerAdvance.
                    A("SupplierAdvance", debit: -balancePayable, credit: 0m, party: c.PartyId);
                break;
            // Each leg posts an equal and opposite pair, so every pair balances on its own. A null
            // Grni list posts nothing.
            case "GRN":
                // Goods receipt: each Grni leg debits Inventory and credits the GRNI control
                // (a negative amount posts the other way round).
                foreach (var g in c.Grni ?? Array.Empty<GrniLeg>())
                {
                    A("Inventory",
                        debit: g.Amount > 0 ? g.Amount : 0m, credit: g.Amount < 0 ? -g.Amount : 0m);
                    A(GrniAccountType,
                        debit: g.Amount < 0 ? -g.Amount : 0m, credit: g.Amount > 0 ? g.Amount : 0m,
                        party: g.PartyId, narration: g.Narration, against: g.GrnDocId);
                }
                break;
            case "SR":
                // A stage credit note reverses onto the stage-billing control instead of SalesReturns.
                if (c.StageCreditNote)
                    A(StageBillingAccountType, debit: c.Taxable, credit: 0m,
                      party: c.PartyId, narration: "Stage invoice credited", against: c.AgainstDocId);
                else A("SalesReturns", debit: c.Taxable - (c.ChargeLegs?.Sum(x => x.Amount) ?? 0m), credit: 0m);
                foreach (var cg in c.ChargeLegs ?? Array.Empty<ChargeLeg>())
                    if (cg.Amount != 0m)
                        rows.Add(new GlRow(cg.Account.Id, cg.Account.Code, cg.Amount, 0m,
                                           null, cg.Narration, null));
                A("VatOutput", debit: c.VatTotal, credit: 0m);
                if (c.Rounding > 0m) A("RoundingDiff", debit: c.Rounding, credit: 0m, narration: "Rounding");
                else if (c.Rounding < 0m) A("RoundingDiff", debit: 0m, credit: -c.Rounding, narration: "Rounding");
                var srPaid = 0m;
                // Refunds are credits to cash or bank. A CREDIT-mode refund lands on Receivable,
                // tied to the original document.
                foreach (var p in c.Payments) { P(p, debitSide: false, receivableAgainst: c.AgainstDocId); srPaid += p.Amount; }
                // A positive remainder credits Receivable and a negative one debits it. For
                // example, GrandTotal 300 with a refund of 100 credits Receivable 200.
                var srBalance = c.GrandTotal - srPaid;
                if (srBalance > 0m) A("Receivable", debit: 0m, credit: srBalance, party: c.PartyId, against: c.AgainstDocId);
                else if (srBalance < 0m) A("Receivable", debit: -srBalance, credit: 0m, party: c.PartyId, against: c.AgainstDocId);
                // Returned goods go back into stock at cost, which reverses SI's COGS pair.
                A("Inventory", c.CogsValue, 0m);
                A("COGS", 0m, c.CogsValue);
                break;
            // Delivery note: only the cost of goods leaves stock, and there is no revenue or tax
            // leg.
            case "DN":
                A("COGS", c.CogsValue, 0m);
                A("Inventory", 0m, c.CogsValue);
                break;
            case "PR":
                // The whole return total debits Payable against the bill it reverses.
                A("Payable", debit: c.GrandTotal, credit: 0m, party: c.PartyId, against: c.AgainstDocId);
                A("Inventory", 0m, c.CogsValue);
                A("Expense", 0m, c.PiServiceNet);
                foreach (var cg in c.ChargeLegs ?? Array.Empty<ChargeLeg>())
                    if (cg.Amount != 0m)
                        rows.Add(new GlRow(cg.Account.Id, cg.Account.Code, 0m, cg.Amount,
                                           null, cg.Narration, null));
                A("VatInput", debit: 0m, credit: c.VatTotal - c.VatNonRecoverable);
                if (c.Rounding > 0m) A("RoundingDiff", debit: 0m, credit: c.Rounding, narration: "Rounding");
                else if (c.Rounding < 0m) A("RoundingDiff", debit: -c.Rounding, credit: 0m, narration: "Rounding");
                var variance = c.PriceVariance;
                // With no variance, a small residual is absorbed into RoundingDiff. For example,
                // with a tolerance of 0.05, GrandTotal 105.02, CogsValue 100, PiServiceNet 0 and
                // VatTotal 5 give a residual of 0.02, so Cr RoundingDiff 0.02. A residual above
                // the tolerance posts nothing.
                if (variance == 0m)
                {
                    var residual = c.GrandTotal - (c.CogsValue + c.PiServiceNet + c.VatTotal - c.VatNonRecoverable
                        - c.RcmNonRecoverable + c.Rounding + (c.ChargeLegs?.Sum(x => x.Amount) ?? 0m));
                    if (residual != 0m && Math.Abs(residual) <= c.ReturnTolerance)
                    {
                        if (residual > 0m) A("RoundingDiff", debit: 0m, credit: residual);
                        else A("RoundingDiff", debit: -residual, credit: 0m);
                    }
                }
                else if (Math.Abs(variance) <= c.ReturnTolerance)
                {
                    if (variance > 0m) A("RoundingDiff", debit: 0m, credit: variance);
                    else A("RoundingDiff", debit: -variance, credit: 0m);
                }
                else
                    A(VarianceAccountType(accounts),
                        debit: variance < 0 ? -variance : 0m,
                        credit: variance > 0 ? variance : 0m);
                // Reverse-charge pair — mirror of PI's own pair: VatInput's recoverable part and
                // VatOutput's full self-assessed figure are both reversed. Zero for an ordinary PR.
                if (c.RcmSelfAssessed != 0m)
                {
                    A("VatInput", 0m, c.RcmSelfAssessed - c.RcmNonRecoverable, narration: "Reverse charge - input VAT reversed");
                    A("VatOutput", c.RcmSelfAssessed, 0m, narration: "Reverse charge - output VAT reversed");
                }
                break;
            case "ADJ":
            case "OST":
                // A positive value is a stock gain (Dr Inventory, Cr Expense) and a negative value
                // is a loss posted the other way round, so each pair balances.
                if (c.CogsValue > 0) { A("Inventory", c.CogsValue, 0); A("Expense", 0, c.CogsValue); }
                else if (c.CogsValue < 0) { var neg = -c.CogsValue; A("Expense", neg, 0); A("Inventory", 0, neg); }
                break;
            case "RV":
                var rvTotal = 0m;
                // Receipts are debited to cash or bank, and each allocation credits Receivable
                // against its invoice.
                foreach (var p in c.Payments) { P(p, debitSide: true); rvTotal += p.Amount; }
                var allocTotal = 0m;
                foreach (var (invId, amt) in c.Allocations ?? Array.Empty<(Guid, decimal)>())
                { A("Receivable", 0m, amt, party: c.PartyId, against: invId); allocTotal += amt; }
                // The discount is split into a net part and its VAT part. For example, Discount 10
                // with DiscountVat 0.48 posts Dr DiscountAllowed 9.52 and Dr VatOutput 0.48.
                if (c.Discount - c.DiscountVat > 0m) A("DiscountAllowed", debit: c.Discount - c.DiscountVat, credit: 0m);
                if (c.DiscountVat > 0m) A("VatOutput", debit: c.DiscountVat, credit: 0m, narration: "VAT on discount");
                // For example, a receipt of 1000 with discount 10, allocations of 1005 and no FX
                // delta leaves 5, which is credited to CustomerAdvance. A zero or negative surplus
                // posts no advance.
                var rvSurplus = (rvTotal + c.Discount) - allocTotal - c.FxSettlementDelta;
                if (rvSurplus > 0m) A("CustomerAdvance", 0m, rvSurplus, party: c.PartyId);
                Adelta(c.FxSettlementDelta, positiveIsDebit: false, narration: "Exchange difference on settlement");
                break;
            case "PV":
                // This template mirrors RV for suppliers: payments are credits, allocations debit
                // Payable, and a discount is credited.
                foreach (var p in c.Payments) P(p, debitSide: false);
                var pvTotal = c.Payments.Sum(p => p.Amount);
                var pvAllocTotal = 0m;
                foreach (var (invId, amt) in c.Allocations ?? Array.Empty<(Guid, decimal)>())
                { A("Payable", amt, 0m, party: c.PartyId, against: invId); pvAllocTotal += amt; }
                if (c.Discount - c.DiscountVat > 0m) A("DiscountReceived", debit: 0m, credit: c.Discount - c.DiscountVat);
                if (c.DiscountVat > 0m) A("VatInput", debit: 0m, credit: c.DiscountVat, narration: "VAT on discount");
                // For example, a payment of 500 with discount 0, allocations of 480 and an FX
                // delta of 0 leaves 20, which is debited to SupplierAdvance.
                var pvSurplus = (pvTotal + c.Discount) - pvAllocTotal - c.FxSettlementDelta;
                if (pvSurplus > 0m) A("SupplierAdvance", pvSurplus, 0m, party: c.PartyId);
                Adelta(c.FxSettlementDelta, positiveIsDebit: true, narration: "Exchange difference on settlement");
                break;
            case "ADR":
                foreach (var p in c.Payments) P(p, debitSide: true);
                var adrPaid = c.Payments.Sum(p => p.Amount);
                // When both Taxable and VatTotal are zero, the advance base is the amount paid.
                // For example, an untaxed receipt of 500 credits CustomerAdvance 500.
                var adrBase = c.Taxable != 0 || c.VatTotal != 0 ? c.Taxable : adrPaid;
                A("CustomerAdvance", debit: 0m, credit: adrBase, party: c.PartyId);
                if (c.VatTotal != 0) A("VatOutput", debit: 0m, credit: c.VatTotal);
                break;
            case "ADP":
                var adpPaid = c.Payments.Sum(p => p.Amount);
                // Same base rule as ADR. The advance and its VAT are debited first, and then the
                // payments are credited.
                var adpBase = c.Taxable != 0 || c.VatTotal != 0 ? c.Taxable : adpPaid;
                A("SupplierAdvance", debit: adpBase, credit: 0m, party: c.PartyId);
                if (c.VatTotal != 0) A("VatInput", debit: c.VatTotal, credit: 0m);
                foreach (var p in c.Payments) P(p, debitSide: false);
                break;
            case "ACN":
                // Customer advance refund: each application debits its control account and VAT
                // output, and the payments are then credited back out.
                var acnFxTotal = 0m;
                foreach (var ap in c.AdvanceApplications ?? Array.Empty<AdvanceApplicationLeg>())
                {
                    var stageBilling = ap.ControlAccountType == StageBillingAccountType;
                    A(ap.ControlAccountType ?? "CustomerAdvance", debit: ap.NetApplied, credit: 0m,
                      party: c.PartyId, narration: stageBilling ? "Stage invoice credit refunded" : "Advance refunded", against: ap.AdvanceDocId);
                    A("VatOutput", debit: ap.VatReversed, credit: 0m,
                      narration: stageBilling ? "Stage VAT credited" : "Advance VAT credited");
                    acnFxTotal += ap.FxDelta;
                }
                // The refund side of the advance's FX difference.
                Adelta(acnFxTotal, positiveIsDebit: true, narration: "Advance rate difference");
                foreach (var p in c.Payments) P(p, debitSide: false);
                break;
            case "ADN":
                // Supplier advance refund, mirroring ACN: the advance and its VAT input are
                // credited, and the money received is debited.
                var adnFxTotal = 0m;
                foreach (var ap in c.AdvanceApplications ?? Array.Empty<AdvanceApplicationLeg>())
                {
                    A("SupplierAdvance", debit: 0m, credit: ap.NetApplied, party: c.PartyId, narration: "Advance refunded", against: ap.AdvanceDocId);
                    A("VatInput", debit: 0m, credit: ap.VatReversed, narration: "Advance VAT credited");
                    adnFxTotal += ap.FxDelta;
                }
                Adelta(adnFxTotal, positiveIsDebit: false, narration: "Advance rate difference");
                foreach (var p in c.Payments) P(p, debitSide: true);
                break;
            case "AP":
                // The asset account comes from the document, not from a slot. It is required even
                // when Taxable is zero.
                var asset = c.FixedAssetAccount ?? throw new TalroriaPostingException("AP_ASSET_ACCOUNT",
                    "Asset Purchase requires a Fixed Asset account — pick one on the Asset Purchase form, or add one under Settings ▸ Chart of Accounts if none exists yet.");
                if (c.Taxable != 0)
                    rows.Add(new GlRow(asset.Id, asset.Code, c.Taxable, 0m, null, null, null));
                A("VatInput", debit: c.VatTotal, credit: 0m);
                // Only the output side of reverse charge posts here, with no matching VatInput
                // leg.
                if (c.RcmSelfAssessed != 0m)
                    A("VatOutput", debit: 0m, credit: c.RcmSelfAssessed,
                      narration: "Reverse charge - output VAT (not recoverable, added to the asset's cost)");
                A("Payable", debit: 0m, credit: c.GrandTotal, party: c.PartyId);
                break;
            case "CTU":
                // Same pair logic as ADJ/OST, but the counter account is COGS: a positive value
                // moves cost out of Inventory.
                if (c.CogsValue > 0) { A("COGS", c.CogsValue, 0); A("Inventory", 0, c.CogsValue); }
                else if (c.CogsValue < 0) { A("Inventory", -c.CogsValue, 0); A("COGS", 0, -c.CogsValue); }
                break;
            case "STI":
                // Stage billing invoice: Dr Receivable, Cr the stage-billing control for the taxable and
                // Cr VAT output for the tax, then optional rounding. The control balance is released later
                // by a linked invoice's advance applications.
                A("Receivable", debit: c.GrandTotal, credit: 0m, party: c.PartyId);
                A(StageBillingAccountType, debit: 0m, credit: c.Taxable, party: c.PartyId);
                A("VatOutput", debit: 0m, credit: c.VatTotal);
                if (c.Rounding > 0m) A("RoundingDiff", debit: 0m, credit: c.Rounding, narration: "Rounding");
                else if (c.Rounding < 0m) A("RoundingDiff", debit: -c.Rounding, credit: 0m, narration: "Rounding");
                break;
            default:
                throw new TalroriaPostingException("UNSUPPORTED_DOC_TYPE",
                    $"Posting map for doc type '{docType}' is not implemented in this lane.");
            // These codes appear after default, but C# matches case labels regardless of their
            // order, so they reach this break and return no rows.
            case "SQ": case "SO": case "PO": // non-posting
            case "JC": case "WRJ": case "STN": case "PFI": case "IMR": case "AWV":
            case "MFG": break; // production moves cost between items inside Inventory
        }
        return rows;
    }

    /// <summary>
    /// Turns manual journal lines into rows keyed by account code, splits re-opened settlement
    /// amounts into their own rows, and rejects an empty or unbalanced journal.
    /// </summary>
    public List<GlRow> BuildJournal(
        IReadOnlyDictionary<string, AccountRef> accountsByCode,
        IReadOnlyList<JournalLine> lines)
    {
        var rows = new List<GlRow>();
        var totalDebit = 0m;
        var totalCredit = 0m;

        foreach (var l in lines)
        {
            // All-zero lines are skipped before the account lookup, so an unknown code on such a
            // line does not throw.
            if ((l.Debit == 0m) && (l.Credit == 0m)) continue;
            if (!accountsByCode.TryGetValue(l.AccountCode, out var r))
                throw new TalroriaPostingException("ACCOUNT_MAP",
                    $"JV line account code '{l.AccountCode}' does not exist in this company's chart.");

            // Each Reopens[] entry re-opens a prior settlement's unsettled balance — it becomes its own
            // Against-pinned row on this same account in place of a portion of the line's own fresh
            // Debit/Credit amount, so the line's net contribution is unchanged.
            var reopenedTotal = 0m;
            // A null Reopens list is treated as empty.
            foreach (var (againstId, reopenAmt) in l.Reopens ?? Array.Empty<(Guid AgainstId, decimal ReopenAmount)>())
            {
                // Zero or negative re-open amounts are ignored and do not count toward
                // reopenedTotal.
                if (reopenAmt <= 0) continue;
                // The side follows the line: a line with Debit above zero posts its re-opens as
                // debits, and any other line posts them as credits.
                var isDebit = l.Debit > 0;
                rows.Add(new GlRow(r.Id, r.Code,
                    isDebit ? reopenAmt : 0, isDebit ? 0 : reopenAmt,
                    l.PartyId, l.Narration, againstId, l.CostCenterId, l.JobCenterId, l.ProjectCenterId, null));
                reopenedTotal += reopenAmt;
            }

            // If the whole line was re-opened (nothing fresh left on it at all), no second row for it.
            var freshDebit = l.Debit > 0 ? l.Debit - reopenedTotal : 0m;
            var freshCredit = l.Credit > 0 ? l.Credit - reopenedTotal : 0m;
            // Re-opens of 350 on that line of 300 make freshCredit −50 and throw REOPEN_OVER.
            if (reopenedTotal > 0m && (freshDebit < 0 || freshCredit < 0))
                throw new TalroriaPostingException("REOPEN_OVER",
                    $"JV line {l.AccountCode}: re-opened amounts {reopenedTotal} exceed the line amount.");

            // A line with no re-opens is copied exactly as entered, including both sides if both
            // are non-zero.
            if (reopenedTotal == 0m || freshDebit > 0m || freshCredit > 0m)
                rows.Add(new GlRow(r.Id, r.Code,
                    reopenedTotal == 0m ? l.Debit : freshDebit,
                    reopenedTotal == 0m ? l.Credit : freshCredit,
                    l.PartyId, l.Narration, null, l.CostCenterId, l.JobCenterId, l.ProjectCenterId, null));

            // The totals use the amounts as entered, not the split rows.
            totalDebit += l.Debit;
            totalCredit += l.Credit;
        }

        // Reached when every line was all-zero, or when there were no lines at all.
        if (rows.Count == 0)
            throw new TalroriaPostingException("NO_LINES", "JV has no non-zero lines in extra->'lines'.");
        // A Reopens split preserves each line's net contribution, so the balance check runs on the
        // lines as entered.
        if (totalDebit != totalCredit)
            throw new TalroriaPostingException("UNBALANCED",
                $"JV Σdebit {totalDebit} != Σcredit {totalCredit} — journal must balance.");

        return rows;
    }
}
