/*
 * Decides which credit and stock findings a document submit gets, each with a severity of WARN or
 * BLOCK. EvaluateAsync reads the document head and party, applies the stage scope, and may drop
 * the limit check when the source documents were already judged. It then builds a receivable
 * position through PositionAsync, adds held cheques when asked, and passes the result to the pure
 * Judge before counting bounced cheques. The provisional-cost methods read the costing setting and
 * turn short stock lines from PostingEngine into warnings or preview data. Every query runs on the
 * caller's connection, and all but the direct-sale preview also run in its transaction.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Domain;

/// <summary>
/// User-configurable judgement about whether a document should go through at
/// all: credit limit, overdue balance and bounced cheques.
///
/// Three severities, each its own setting, and the one firm rule: a user with
/// the effective credit override sees every BLOCK as a warning they can
/// override into a full submit.
/// </summary>
public static class SubmitPolicyGuard
{
    /// <summary>
    /// The document types held against a customer's credit limit. A return
    /// (SR/PR) reduces the position and is never blocked — refunds and returns
    /// always go through.
    /// </summary>
    private static readonly HashSet<string> CreditDocTypes = new(StringComparer.Ordinal)
    {
        "SI", "SO", "DN",
    };

    /// <summary>
    /// One row from the head query: the document with its party's limit and terms. A missing limit
    /// or credit-days value is read as zero, and a zero limit later turns the limit check off.
    /// </summary>
    private sealed class CreditHead
    {
        public string DocType { get; set; } = "";
        public Guid? PartyId { get; set; }
        public decimal GrandTotal { get; set; }
        public string PartyName { get; set; } = "";
        public decimal CreditLimit { get; set; }
        public int CreditDays { get; set; }
    }

    /// <param name="scope">
    /// Which stages the policy is judged at, resolved to this document type.
    /// A document whose stage is not selected yields no findings.
    /// </param>
    public static async Task<IReadOnlyList<SubmitWarningDto>> EvaluateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, TalroriaUser? actor,
        CreditControlSettingsDto settings, CancellationToken ct, CreditScope? scope = null)
    {
        // Norm maps a missing or unknown value to WARN, so an unset policy still warns rather than
        // being ignored.
        var limitPolicy = Norm(settings.CreditLimitPolicy);
        var overduePolicy = Norm(settings.OverduePolicy);
        // Unlike the other two, the bounced-cheque value is not normalised: only an exact WARN or
        // BLOCK enables it, and without a scope it is always OFF.
        var bouncedPolicy = scope is null ? "OFF"
            : scope.BouncedPdc is "WARN" or "BLOCK" ? scope.BouncedPdc : "OFF";
        // Nothing is queried when every check is switched off.
        if (limitPolicy == "IGNORE" && overduePolicy == "IGNORE" && bouncedPolicy == "OFF")
            return Array.Empty<SubmitWarningDto>();

        // The company filter and the deleted flag mean a document from another company, or a
        // deleted one, is never judged.
        var head = await conn.QuerySingleOrDefaultAsync<CreditHead>(new CommandDefinition(
            "SELECT d.doc_type AS DocType, d.party_id AS PartyId, COALESCE(d.grand_total, 0) AS GrandTotal,\r\n       p.name AS PartyName, COALESCE(p.credit_limit, 0) AS CreditLimit,\r\n       COALESCE(p.credit_days, 0) AS CreditDays\r\nFROM doc d\r\nJOIN party p ON p.id = d.party_id\r\nWHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted",
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // Returns (SR/PR), unknown documents and documents without a party yield no findings. Past
        // this point, SO is judged when AtOrder is set, DN when AtDelivery is set, and every other
        // type when AtInvoice is set.
        if (head is null || head.PartyId is null || !CreditDocTypes.Contains(head.DocType))
            return Array.Empty<SubmitWarningDto>();

        // The policy is judged at its own stage only.
        if (scope is not null && !(head.DocType switch
        {
            "SO" => scope.AtOrder,
            "DN" => scope.AtDelivery,
            _ => scope.AtInvoice,
        })) return Array.Empty<SubmitWarningDto>();

        // skipWhenSourceChecked: a limit warning already given at the source
        // stage is not repeated at delivery or invoice.
        var effective = settings;
        // Only the limit policy is switched off here. The overdue and bounced-cheque checks still
        // run at delivery and invoice.
        if (scope?.SkipWhenSourceChecked == true && head.DocType is "DN" or "SI"
            && await SourceAlreadyCheckedAsync(conn, tx, docId, scope, ct))
            effective = settings with { CreditLimitPolicy = "IGNORE" };
        // Re-read after the possible override so that the outstanding query and the held-cheque
        // step below both see IGNORE.
        limitPolicy = Norm(effective.CreditLimitPolicy);

        // Each balance query is skipped when its check cannot fire. A zero limit means no limit,
        // so the outstanding balance is not needed.
        var position = await PositionAsync(conn, tx, companyId, head.PartyId.Value,
            head.CreditLimit, head.CreditDays,
            wantOutstanding: limitPolicy != "IGNORE" && head.CreditLimit > 0,
            wantOverdue: overduePolicy != "IGNORE", ct);
        // A company with no receivable account gives no findings at all, and the bounced-cheque
        // count is skipped as well.
        if (position is null) return Array.Empty<SubmitWarningDto>();

        // The cheques in their hands: a received cheque that may still be
        // banked counts against the limit as money owed.
        if (scope?.PdcInExposure == true && limitPolicy != "IGNORE" && head.CreditLimit > 0)
        {
            // Received cheques that are still registered or deposited count; bounced or otherwise
            // settled ones do not.
            var held = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(SUM(amount), 0) FROM pdc\r\nWHERE company_id = @CompanyId AND party_id = @PartyId AND direction = 'RECEIVED'\r\n  AND status IN ('REGISTERED', 'DEPOSITED') AND NOT is_deleted",
                new { CompanyId = companyId, PartyId = head.PartyId.Value }, tx, cancellationToken: ct));
            // Example: outstanding 800 plus held cheques 300 gives exposure 1100. A document of
            // 200 then projects 1300, which exceeds a limit of 1200.
            position = position with { Outstanding = position.Outstanding + held };
        }

        // Judge receives the effective settings, so a skipped source check removes only the
        // CREDIT_LIMIT finding.
        var findings = Judge(head.PartyName, position, head.GrandTotal, effective, actor).ToList();
        // pdc::bounced-cheque-policy.
        if (bouncedPolicy != "OFF")
        {
            var bounced = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT count(*)::int FROM pdc\r\nWHERE company_id = @CompanyId AND party_id = @PartyId AND direction = 'RECEIVED' AND status = 'BOUNCED' AND NOT is_deleted",
                new { CompanyId = companyId, PartyId = head.PartyId.Value }, tx, cancellationToken: ct));
            // A user with the credit override sees a BLOCK here as a WARN, the same as for the
            // other checks.
            if (bounced > 0 && Severity(bouncedPolicy, actor) is { } sev)
                findings.Add(new SubmitWarningDto("CREDIT_BOUNCED_CHEQUE", sev,
                    $"{head.PartyName} has {bounced} returned (bounced) cheque{(bounced == 1 ? "" : "s")}."));
        }

        // Findings keep a fixed order: limit, then overdue, then bounced cheques.
        return findings;
    }

    /// <summary>
    /// True when every source this document draws from has already been checked
    /// at its stage — the SO for a DN, the SO or the DN for an SI. A document
    /// with a line that has no judged source is judged in full.
    /// </summary>
    private static async Task<bool> SourceAlreadyCheckedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, CreditScope scope, CancellationToken ct)
    {
        // One row per live line. The left joins yield a null type when a line has no reference, or
        // when its source line or source document is deleted.
        var types = (await conn.QueryAsync<string?>(new CommandDefinition(
            "SELECT sd.doc_type\r\nFROM doc_line l\r\nLEFT JOIN doc_line sl ON sl.id = l.ref_line_id AND NOT sl.is_deleted\r\nLEFT JOIN doc sd ON sd.id = sl.doc_id AND NOT sd.is_deleted\r\nWHERE l.doc_id = @DocId AND NOT l.is_deleted",
            new { DocId = docId }, tx, cancellationToken: ct))).ToList();
        // A document with no lines, any unsourced line, or any source whose stage is not enabled
        // returns false and is judged in full.
        return types.Count > 0 && types.All(t =>
            (t == "SO" && scope.AtOrder) || (t == "DN" && scope.AtDelivery));
    }

    /// <summary>
    /// The provisional-cost confirmation, as warnings: a document whose stock
    /// lines are short of on-hand, when requireConfirm is on and the resolved
    /// stock policy is WARN. Empty when the setting is off or no line is short.
    /// The in-stock units move at the journal's rate; the short ones are costed
    /// provisionally and corrected by the purchase that brings the stock in.
    /// </summary>
    public static async Task<IReadOnlyList<SubmitWarningDto>> EvaluateProvisionalCostAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        // The setting is stored as JSON and read back as text.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = 'inventory.costing' AND NOT is_deleted",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // A cheap guard: without the requireConfirm key in the text, the JSON is never parsed.
        if (string.IsNullOrWhiteSpace(raw) || !raw.Contains("requireConfirm", StringComparison.Ordinal))
            return Array.Empty<SubmitWarningDto>();
        CostingSettingsDto? settings;
        // Web defaults make property names case-insensitive camelCase. Malformed JSON quietly
        // yields no warnings.
        try { settings = System.Text.Json.JsonSerializer.Deserialize<CostingSettingsDto>(raw, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)); }
        catch (System.Text.Json.JsonException) { return Array.Empty<SubmitWarningDto>(); }
        var pc = settings?.ProvisionalCost;
        // When settings is null, pc is null too, so the null-forgiving dereference is only reached
        // with a parsed object.
        if (pc is null || !pc.RequireConfirm || settings!.ResolveStockPolicy() != "WARN")
            return Array.Empty<SubmitWarningDto>();

        // PostingEngine works out which lines are short inside the caller's transaction, so
        // unsaved changes in it are seen.
        IReadOnlyList<(int Line, string Item, decimal Short, decimal Qty)> shortLines =
            await PostingEngine.PreviewProvisionalAsync(conn, tx, companyId, docId, ct);
        // Example: Qty 10 and Short 4 give "only 6 of 10 are in stock. The other 4 …". The 0.####
        // format shows up to four decimals and drops trailing zeros.
        return shortLines.Select(l => new SubmitWarningDto("PROVISIONAL_COST", "WARN",
            $"Line {l.Line}: {l.Item} - only {l.Qty - l.Short:0.####} of {l.Qty:0.####} are in stock. The other {l.Short:0.####} will be costed " +
            $"provisionally and corrected automatically when the purchase is entered.")).ToList();
    }

    /// <summary>
    /// The direct-sale preview: the short lines plus whether the confirmation
    /// is REQUIRED (requireConfirm on and the stock policy WARN) — the caller
    /// warns on each but may confirm anyway only when required.
    /// </summary>
    public static async Task<(IReadOnlyList<(int Line, string Item, decimal Short, decimal Qty)> Shortfalls, bool Required)>
        PreviewProvisionalSaleAsync(
        NpgsqlConnection conn, Guid companyId,
        IReadOnlyList<(int Line, Guid ItemId, decimal Qty, Guid? WarehouseId)> lines, CancellationToken ct)
    {
        // Runs without a transaction (null) on lines that are not yet saved as a document.
        var shortLines = await PostingEngine.PreviewProvisionalLinesAsync(conn, null, companyId, lines, ct);
        // With no shortfall the setting is never read and no confirmation is needed.
        if (shortLines.Count == 0) return (shortLines, false);

        // Unlike EvaluateProvisionalCostAsync, this read has no requireConfirm text guard. A
        // missing or malformed setting simply leaves required false.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = 'inventory.costing' AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));
        CostingSettingsDto? settings = null;
        if (!string.IsNullOrWhiteSpace(raw))
            try { settings = System.Text.Json.JsonSerializer.Deserialize<CostingSettingsDto>(raw, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)); }
            catch (System.Text.Json.JsonException) { settings = null; }
        var pc = settings?.ProvisionalCost;
        // The shortfalls are returned even when no confirmation is required, so the caller can
        // still warn.
        var required = pc is not null && pc.RequireConfirm && settings!.ResolveStockPolicy() == "WARN";
        return (shortLines, required);
    }

    /// <summary>The warning line for one short stock line.</summary>
    public static string ProvisionalLineText((int Line, string Item, decimal Short, decimal Qty) l) =>
        $"{l.Item}: only {l.Qty - l.Short:0.####} of {l.Qty:0.####} are in stock; the other {l.Short:0.####} are costed provisionally " +
        "and corrected automatically when the purchase is entered.";

    /// <summary>
    /// A counterparty's receivable position: the outstanding balance on the
    /// first receivable account, plus the overdue balance of its submitted
    /// invoices past their due date.
    /// </summary>
    public static async Task<CreditPosition?> PositionAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid partyId,
        decimal creditLimit, int creditDays, bool wantOutstanding, bool wantOverdue, CancellationToken ct)
    {
        // The first live non-group Receivable account.
        var arAccountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM account\r\nWHERE company_id = @CompanyId AND account_type = 'Receivable' AND NOT is_group AND NOT is_deleted\r\nORDER BY code LIMIT 1",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // Without a receivable account there is no position, and EvaluateAsync treats that as no
        // findings.
        if (arAccountId is null) return null;

        // A balance that is not wanted stays at zero; it is never left unknown.
        var outstanding = 0m;
        // Net debit minus credit on the receivable account for every document of this party, so
        // payments and credit notes lower it.
        if (wantOutstanding)
            outstanding = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(SUM(g.debit - g.credit), 0)\r\nFROM gl_entry g\r\nJOIN doc d ON d.id = g.doc_id\r\nWHERE g.company_id = @CompanyId AND NOT g.is_deleted\r\n  AND g.account_id = @AccountId AND d.party_id = @PartyId",
                new { CompanyId = companyId, AccountId = arAccountId, PartyId = partyId }, tx, cancellationToken: ct));

        // An invoice's balance includes entries posted against it, such as payments. Its due date
        // falls back to the document date plus the party's credit days, measured against the
        // company's local today. Example: an invoice of 1000 with 400 paid against it and a past
        // due date adds 600. Balances of 0.005 or less count as settled.
        var overdue = 0m;
        if (wantOverdue)
            overdue = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(SUM(bal), 0) FROM (\r\n    SELECT d.id, SUM(g.debit - g.credit) AS bal\r\n    FROM doc d\r\n    JOIN gl_entry g\r\n      ON g.company_id = d.company_id AND NOT g.is_deleted\r\n     AND g.account_id = @AccountId\r\n     AND (g.doc_id = d.id OR g.against_doc_id = d.id)\r\n    WHERE d.company_id = @CompanyId AND d.party_id = @PartyId AND NOT d.is_deleted\r\n      AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED','AMENDED')\r\n      AND COALESCE(d.due_date, d.doc_date + (@CreditDays * INTERVAL '1 day')) < talroria_local_today(@CompanyId)\r\n    GROUP BY d.id\r\n    HAVING SUM(g.debit - g.credit) > 0.005\r\n) x",
                new { CompanyId = companyId, AccountId = arAccountId, PartyId = partyId, CreditDays = creditDays }, tx, cancellationToken: ct));

        // Both balances are kept exactly as summed; rounding is applied only when they are
        // displayed or projected.
        return new CreditPosition(creditLimit, creditDays, outstanding, overdue);
    }

    /// <summary>
    /// The pure policy judgement: the position, the document's grand total,
    /// the settings and the actor give the findings. The effective credit
    /// override turns a configured BLOCK into a WARN.
    /// </summary>
    public static IReadOnlyList<SubmitWarningDto> Judge(
        string partyName, CreditPosition position, decimal docGrandTotal, CreditControlSettingsDto settings, TalroriaUser? actor)
    {
        // Normalised again because Judge is public and may be called with raw settings.
        var limitPolicy = Norm(settings.CreditLimitPolicy);
        var overduePolicy = Norm(settings.OverduePolicy);
        var findings = new List<SubmitWarningDto>();

        // A zero or missing limit disables the check entirely.
        if (limitPolicy != "IGNORE" && position.CreditLimit > 0)
        {
            var projected = position.Projected(docGrandTotal);
            // The comparison is strict. With a limit of 5000 and outstanding 4200, a document of
            // 800 projects exactly 5000 and passes, while 801 projects 5001 and is flagged.
            if (position.ExceedsLimit(docGrandTotal) && Severity(limitPolicy, actor) is { } sev)
                findings.Add(new SubmitWarningDto("CREDIT_LIMIT", sev,
                    $"{partyName} would owe {projected:N2} against a credit limit of {position.CreditLimit:N2} " +
                    $"(outstanding {MoneyMath.Round2(position.Outstanding):N2} + this document {docGrandTotal:N2})."));
        }

        // The 0.005 threshold treats a sub-cent residue as nothing overdue.
        if (overduePolicy != "IGNORE" && position.Overdue > 0.005m && Severity(overduePolicy, actor) is { } severity)
            findings.Add(new SubmitWarningDto("OVERDUE", severity,
                $"{partyName} has {MoneyMath.Round2(position.Overdue):N2} in overdue invoices past their due date."));

        return findings;
    }

    /// <summary>
    /// A configured BLOCK is rendered as a warning when the actor holds the
    /// effective credit override.
    /// </summary>
    private static string? Severity(string policy, TalroriaUser? actor) =>
        policy switch
        {
            "IGNORE" => null,
            "BLOCK" when actor?.EffectiveCreditOverride == true => "WARN",
            "BLOCK" => "BLOCK",
            _ => "WARN",
        };

    /// <summary>
    /// Example: " block " becomes BLOCK, while null, empty or "stop" becomes WARN.
    /// </summary>
    private static string Norm(string? p)
    {
        var n = (p ?? "").Trim().ToUpperInvariant();
        // Only the three known policies survive; anything else falls back to warning.
        return n is "BLOCK" or "WARN" or "IGNORE" ? n : "WARN";
    }

    /// <summary>
    /// Which pipeline stages the credit policy is judged at. SkipWhenSourceChecked
    /// means a warning already given at an earlier checked stage is not repeated
    /// at delivery or invoice.
    /// </summary>
    public sealed record CreditScope(bool AtOrder, bool AtDelivery, bool AtInvoice, bool SkipWhenSourceChecked, bool PdcInExposure, string BouncedPdc);

    /// <summary>
    /// A counterparty's receivable position: the limit, the credit days, the
    /// outstanding balance, and the part of it that is past due.
    /// </summary>
    public sealed record CreditPosition(decimal CreditLimit, int CreditDays, decimal Outstanding, decimal Overdue)
    {
        /// <summary>What the counterparty would owe with this document in.</summary>
        public decimal Projected(decimal docGrandTotal) => MoneyMath.Round2(Outstanding + docGrandTotal);

        /// <summary>True when this document would push the counterparty past its limit.</summary>
        public bool ExceedsLimit(decimal docGrandTotal) => CreditLimit > 0 && Projected(docGrandTotal) > CreditLimit;
    }
}
