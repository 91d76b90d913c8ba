using System.Data;
using System.Globalization;
using System.Text.Json.Serialization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage
{
    /// <summary>
    /// Settling card takings with the bank.
    ///
    /// One journal, fixed lines:
    ///
    ///   DR bank account              the amount the bank received
    ///   DR card fee account (6500)    gross less net
    ///         CR card clearing (1110)  the gross the cards were sold at
    ///
    /// so the 1110 balance goes down by the gross, and the fee shows up
    /// separately instead of being merged into takings. The transaction date is the day given
    /// with the request, or the shop's today when none is given.
    /// </summary>
    public static class GarageCardSettlementApi
    {
        // ============================================================
        // Policy keys. The manager's settings key, or an accounting right.
        // ============================================================
        public const string ManagerKey = "settings.amend";
        public const string AccountingSubmit = "accounting.submit";
        public const string AccountingView = "accounting.view";

        /// <summary>
        /// Bank charges & commission account.
        /// </summary>
        public const string FeeAccount = "6500";

        public const string RefPrefix = "CARDSETTLE";

        public static void Map(IEndpointRouteBuilder api)
        {
            api.MapGet("/garage/card-settlements", GetAsync);
            api.MapPost("/garage/card-settlements", PostAsync);
        }

        // ============================================================
        // The owner and the accountant see it; the floor and the host do not. Money.
        // ============================================================
        private static bool MayRead(TalroriaUser u) =>
            u.Has(ManagerKey) || u.Has(AccountingView) || u.Has(AccountingSubmit);

        /// <summary>
        /// Posting is narrower than reading: the view-only accounting right can list settlements
        /// but not record one.
        /// </summary>
        private static bool MayPost(TalroriaUser u) =>
            u.Has(ManagerKey) || u.Has(AccountingSubmit);

        // ============================================================
        // The default legs come from the company's own payment modes, so a shop that has its
        // own names for these accounts does not have to edit this module to use it.
        // ============================================================
        private static async Task<string> ModeAccountAsync(
            NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string kind, CancellationToken ct)
        {
            const string Sql = @"SELECT a.code FROM payment_mode pm JOIN account a ON a.id = pm.account_id
WHERE pm.company_id = @C AND pm.code = @Kind AND pm.is_active AND NOT pm.is_deleted AND NOT a.is_deleted";

            var code = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition(Sql, new { C = companyId, Kind = kind }, tx, cancellationToken: ct));

            // Fall back to the conventional seed account numbers.
            return code ?? (kind == "CARD" ? "1110" : "1100");
        }

        private static async Task<decimal> ClearingBalanceAsync(
            NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string code, CancellationToken ct)
        {
            // Debit minus credit, so a clearing account holding unsettled card takings has a
            // positive balance; COALESCE gives 0 for an account with no entries.
            const string Sql = @"SELECT COALESCE(SUM(g.debit - g.credit), 0) FROM gl_entry g JOIN account a ON a.id = g.account_id
WHERE g.company_id = @C AND a.code = @Code AND NOT g.is_deleted AND NOT a.is_deleted";

            return await conn.ExecuteScalarAsync<decimal>(
                new CommandDefinition(Sql, new { C = companyId, Code = code }, tx, cancellationToken: ct));
        }

        private static async Task<int> DecimalsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        {
            // btrim allows a base currency code stored with padding; a company with no currency
            // row still yields the default of 2 decimals.
            const string Sql = "SELECT c.decimals FROM company co JOIN currency c ON c.code = btrim(co.base_currency) WHERE co.id = @C";

            // Default to 2 when the currency row is not there.
            return await conn.ExecuteScalarAsync<int?>(new CommandDefinition(Sql, new { C = companyId }, cancellationToken: ct)) ?? 2;
        }

        // ============================================================
        // The page needs the two account codes to pre-fill its drop-downs, the clearing account's
        // balance (a settlement larger than the card money in that account is refused), and the
        // shop's recent settlements.
        // ============================================================
        public static async Task<IResult> GetAsync(
            IEntitlements ent, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
        {
            var gate = GarageAccess.Gate(ent);
            if (gate is not null) return gate;

            var u = await rs.UserAsync(ct);
            // The entitlement gate runs before the user check, so a shop without the garage module
            // is refused the same way whatever the user holds.
            if (u is null || !MayRead(u)) return ApiErrors.Forbidden($"Missing permission {ManagerKey} (or an accounting right): card settlement is for the manager and the accountant.");

            var companyId = await rs.CompanyIdAsync(ct);

            await using var conn = await db.OpenConnectionAsync(ct);

            var clearing = await ModeAccountAsync(conn, null, companyId, "CARD", ct);
            var bank     = await ModeAccountAsync(conn, null, companyId, "BANK", ct);
            var decimals = await DecimalsAsync(conn, companyId, ct);

            // Only the settlement journals themselves, so a manual journal over the same two
            // accounts is not offered back as one. Identified by the hidden extra key every
            // settlement we save carries. The debit lines other than the fee's are the bank's
            // deposit.
            const string Sql = @"SELECT d.id, d.doc_no, d.doc_date, d.grand_total,
       COALESCE((SELECT SUM(g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                 WHERE g.doc_id = d.id AND NOT g.is_deleted AND a.code <> @Fee), 0), d.manual_ref
FROM doc d
WHERE d.company_id = @C AND d.doc_type = 'JV' AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  AND d.extra->>'cardSettlement' = 'true'
ORDER BY d.doc_date DESC, d.doc_no DESC LIMIT 20";

            // Rows are read in the column order of the SELECT, so the tuple fields must stay in
            // the same order as the query's columns.
            var recents = await conn.QueryAsync<(Guid Id, string DocNo, DateTime Date, decimal Gross, decimal Deposit, string? ManualRef)>(
                new CommandDefinition(Sql, new { C = companyId, Fee = FeeAccount }, cancellationToken: ct));

            var recent = recents.Select(r => new GarageCardSettlementDto(
                r.Id, r.DocNo, r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.Gross, r.Deposit, r.Gross - r.Deposit, r.ManualRef)).ToList();

            return Results.Ok(new GarageCardSettlementStateDto(
                ClearingAccountCode: clearing,
                BankAccountCode: bank,
                FeeAccountCode: FeeAccount,
                ClearingBalance: await ClearingBalanceAsync(conn, null, companyId, clearing, ct),
                Decimals: decimals,
                Recent: recent));
        }

        // ============================================================
        // Posting a card settlement.
        // ============================================================
        public static async Task<IResult> PostAsync(
            GarageCardSettlementRequest? req,
            IEntitlements ent,
            NpgsqlDataSource db,
            RequestScope rs,
            IPostingEngine posting,
            CancellationToken ct)
        {
            var gate = GarageAccess.Gate(ent);
            if (gate is not null) return gate;

            var u = await rs.UserAsync(ct);
            if (u is null || !MayPost(u)) return ApiErrors.Forbidden($"Missing permission {ManagerKey} (or {AccountingSubmit}): only the manager or the accountant records a card settlement.");

            if (req is null) return GarageErrors.Validation("BODY_REQUIRED", "Send the gross card takings and the amount the bank received.");

            var companyId = await rs.CompanyIdAsync(ct);
            var userId    = await rs.UserIdAsync(ct);

            await using var conn = await db.OpenConnectionAsync(ct);

            // The amounts are rounded to the company's decimals first, then the fee is taken as
            // the difference of the two rounded figures, so the journal balances exactly rather
            // than to within a pence.
            var decimals = await DecimalsAsync(conn, companyId, ct);
            // Rounding happens before the zero checks, so an amount like 0.004 at 2 decimals
            // rounds to zero and is refused as missing.
            var gross    = MoneyMath.Round(req.Gross, decimals);
            var deposit  = MoneyMath.Round(req.BankReceived, decimals);

            if (gross <= 0m)   return GarageErrors.Validation("CARD_GROSS_REQUIRED",   "Enter the card takings this settlement covers (more than zero).");
            if (deposit <= 0m) return GarageErrors.Validation("CARD_BANK_REQUIRED",    "Enter the amount the bank received (more than zero).");
            if (deposit > gross) return GarageErrors.Validation("CARD_BANK_ABOVE_GROSS", "The bank cannot receive more than the card takings. Check the two amounts.");

            // Fee is the difference of the two rounded figures, never zero or negative here: gross
            // 125.40 and deposit 122.89 give fees 2.51, so 122.89 + 2.51 = 125.40 on both sides.
            var fees = gross - deposit;

            // The shop's day, from the garage clock.
            var clock = await GarageClock.CreateAsync(conn, null, companyId,
                null, null, ct);

            var today = clock.Today;

            {
                if (!string.IsNullOrWhiteSpace(req.Date))
                {
                    // The day the bank booked the money, in the shop's calendar. It cannot sit
                    // ahead of the shop's today.
                    if (!DateOnly.TryParseExact(req.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out today))
                        return GarageErrors.Validation("DATE_INVALID", "date must be written yyyy-MM-dd.");
                    // Compared to the shop's calendar day, not the server's date, so a payout
                    // booked late in the evening is not refused as tomorrow.
                    if (today > clock.Today)
                        return GarageErrors.Validation("DATE_FUTURE", "That day has not come yet.");
                }
            }

            var reference = (req.Reference ?? "").Trim();
            // Limit applies after trimming; an empty reference falls back to the fixed prefix as
            // the journal's manual reference but is returned as null.
            if (reference.Length > 60) return GarageErrors.Validation("REFERENCE_TOO_LONG", "The reference can be at most 60 characters.");

            var clearingCode = await ModeAccountAsync(conn, null, companyId, "CARD", ct);

            // A caller-given bank account is used as typed after trimming; the default comes from
            // the company's BANK payment mode. Either way it is checked by the loop below.
            var bankCode = !string.IsNullOrWhiteSpace(req.BankAccountCode)
                ? req.BankAccountCode!.Trim()
                : await ModeAccountAsync(conn, null, companyId, "BANK", ct);

            // Every account it could touch must exist, be active and not be a group account.
            foreach (var code in new[] { clearingCode, bankCode, FeeAccount })
            {
                var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    @"SELECT EXISTS (SELECT 1 FROM account WHERE company_id = @C AND code = @Code AND NOT is_deleted AND NOT is_group AND is_active)",
                    new { C = companyId, Code = code }, cancellationToken: ct));

                if (!exists)
                    return GarageErrors.Validation("ACCOUNT_MISSING", $"Account {code} was not found or is not active. Check the chart of accounts.");
            }

            // Refuse a settlement larger than the card money sitting in the account, rather than
            // letting it run negative in silence.
            var balance = await ClearingBalanceAsync(conn, null, companyId, clearingCode, ct);

            // The comparison uses the rounded gross against the whole-ledger balance of the
            // clearing code, all dates included, so a back-dated settlement is checked against
            // today's balance, not the balance on its own day.
            if (gross > balance)
            {
                const string Code = "CARD_SETTLEMENT_EXCEEDS_CLEARING";
                return GarageErrors.Validation(Code,
                    $"The card clearing account holds only {balance.ToString("N" + decimals, CultureInfo.InvariantCulture)}; " +
                    $"you cannot settle {gross.ToString("N" + decimals, CultureInfo.InvariantCulture)}. " +
                    "Check the amount or the card takings booked.");
            }

            // With no reference the trailing space is trimmed, leaving just the fixed wording.
            var narration = $"Card settlement {reference}".Trim();

            // Bank deposited first, the fee expense and the clearing credit after.
            var lines = new List<DocSubmitLine>
            {
                new(AccountCode: bankCode, Debit: deposit, Credit: 0m, Narration: narration),
            };

            // A zero fee line is left out, so a settlement where the bank paid the full gross has
            // two lines; the credit to clearing still equals the debits.
            if (fees > 0m)
                lines.Add(new(AccountCode: FeeAccount, Debit: fees, Credit: 0m, Narration: $"{narration}: processor fee"));

            lines.Add(new(AccountCode: clearingCode, Debit: 0m, Credit: gross, Narration: narration));

            var note = string.IsNullOrWhiteSpace(req.Note) ? narration : $"{narration}: {req.Note.Trim()}";

            var body = new DocSubmitRequest
            {
                Date    = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Remarks = note,
                ManualRef = reference.Length > 0 ? reference : RefPrefix,
                Lines   = lines,
            };

            var (result, failure) = await DocsApi.SubmitJournalForInternalAsync(
                "JV", body, companyId, userId, db, posting, ct);

            if (failure is not null) return failure;

            // Mark the journal in its hidden extra so the list of recent settlements finds it.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{cardSettlement}', 'true'::jsonb, true) WHERE id = @Id AND company_id = @C",
                new { Id = result!.DocId, C = companyId }, cancellationToken: ct));

            return Results.Json(new GarageCardSettlementDto(
                DocId: result.DocId,
                DocNo: result.DocNo,
                Date: today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Gross: gross,
                BankReceived: deposit,
                Fee: fees,
                Reference: reference.Length > 0 ? reference : null), statusCode: StatusCodes.Status201Created);
        }
    }
}
