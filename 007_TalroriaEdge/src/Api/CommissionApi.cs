/*
 * Serves the sales-commission HTTP API: it registers every commission route, holds the shared SQL
 * text and default configuration, and implements settings loading and the settings read endpoint.
 * Configuration lives as one JSON row in app_setting under SettingKey. LoadSettingsAsync reads
 * that row and parses it through CommissionMath, and other handlers reuse it with an optional
 * transaction. GetSettingsAsync first passes the feature gate, then resolves the company from the
 * request scope. It answers with the parsed on/off flag, the raw saved JSON, the built-in defaults
 * and pick-lists for the settings form.
 */
namespace Talroria.Edge.Api;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

/// <summary>
/// Sales commission: a derived, facts-hashed, approved statement per period + a payout against
/// the Commission Payable line (2410 by default).
/// </summary>
public static partial class CommissionApi
{
    /// <summary>
    /// Key of the app_setting row holding the configuration; PayableTiesSql repeats this literal
    /// inline, so a rename has to touch both.
    /// </summary>
    public const string SettingKey = "commission.config";

    /// <summary>
    /// Built-in configuration shown to clients as "defaults": commission is off, and expense,
    /// payable and advance account codes are preset. The embedded \r\n and space are JSON
    /// whitespace, so the text still parses.
    /// </summary>
    private const string DefaultSettingsJson = "{\"enabled\":false,\"timing\":\"COLLECTION\",\"pdcCountsWhen\":\"CLEARED\",\"cardCountsWhen\":\"SALE\",\"negativeCarryForward\":true,"
        + "\"approval\":{\"required\":true,\"makerChecker\":true,\"requireSubmit\":false},\r\n "
        + "\"accounts\":{\"expense\":\"6120\",\"payable\":\"2410\",\"advance\":\"1465\"},\"lockedThroughPeriod\":null,\"adjustmentCeiling\":null,\"startDate\":null,\"badDebtClawbackDays\":null,"
        + "\"payout\":{\"channel\":\"JV\",\"autoRecoverAdvance\":true},\"teams\":[],\"schemes\":[]}";

    // Journal source stamps for accruals and payouts.
    internal const string AccrualSource = "COMMISSION_ACCRUAL";

    /// <summary>
    /// Aliases snake_case columns to PascalCase so Dapper can map rows onto properties by name. It
    /// has no WHERE or ORDER BY, so as written it reads every statement; any company or status
    /// filter has to be concatenated after it.
    /// </summary>
    private const string StatementSelect =
        "SELECT id AS Id, employee_id AS EmployeeId, statement_no AS StatementNo, period AS Period, period_from AS PeriodFrom, period_to AS PeriodTo, status AS Status,\r\n"
        + "       accrual_amount AS AccrualAmount, net_amount AS NetAmount, paid_amount AS PaidAmount, facts_hash AS FactsHash, accrual_doc_id AS AccrualDocId,\r\n"
        + "       payout_id AS PayoutId, prepared_by AS PreparedBy, submitted_by AS SubmittedBy, branch_id AS BranchId\r\n"
        + "FROM commission_statement";

    /// <summary>
    /// Builds one statement as a single JSON text, with no row when the id belongs to another
    /// company or is soft-deleted. 'remaining' floors at zero: net 500 and paid 600 give 0, not
    /// -100. Each user name falls back to username when full_name is empty. 'payouts' skips PENDING
    /// and deleted rows, ordered by date then id, while 'payout' is only the most recently updated
    /// POSTED one. 'lines' keeps only live, undeleted lines in line_no order.
    /// </summary>
    private const string DetailSql =
        "SELECT jsonb_build_object(\r\n"
        + "  'id', s.id, 'statementNo', s.statement_no, 'status', s.status, 'period', s.period, 'periodFrom', s.period_from, 'periodTo', s.period_to,\r\n"
        + "  'employeeId', s.employee_id, 'employeeCode', e.code, 'employeeName', e.name,\r\n"
        + "  'earned', s.earned_amount, 'clawback', s.clawback_amount, 'adjustment', s.adjustment_amount, 'carriedIn', s.carried_in_amount,\r\n"
        + "  'accrual', s.accrual_amount, 'net', s.net_amount, 'paid', s.paid_amount, 'remaining', GREATEST(0, s.net_amount - s.paid_amount),\r\n"
        + "  'preparedBy', s.prepared_by, 'preparedByName', (SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM app_user u WHERE u.id = s.prepared_by), 'preparedAt', s.prepared_at,\r\n"
        + "  'submittedBy', s.submitted_by, 'submittedByName', (SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM app_user u WHERE u.id = s.submitted_by), 'submittedAt', s.submitted_at,\r\n"
        + "  'approvedBy', s.approved_by, 'approvedByName', (SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM app_user u WHERE u.id = s.approved_by), 'approvedAt', s.approved_at,\r\n"
        + "  'voidedByName', (SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM app_user u WHERE u.id = s.voided_by), 'voidedAt', s.voided_at,\r\n"
        + "  'voidReason', s.void_reason, 'notes', s.notes,\r\n"
        + "  'advanceOutstanding', (SELECT COALESCE(sum(a.amount - a.recovered_amount), 0) FROM commission_advance a WHERE a.company_id = s.company_id AND a.employee_id = s.employee_id AND a.status = 'OPEN' AND NOT a.is_deleted),\r\n"
        + "  'payouts', (SELECT COALESCE(jsonb_agg(jsonb_build_object('id', p.id, 'date', p.payout_date, 'amount', p.amount, 'advanceRecovered', p.advance_recovered,\r\n"
        + "                'cash', p.amount - p.advance_recovered, 'account', p.pay_account_code, 'status', p.status, 'channel', p.channel, 'journalNo', pd.doc_no, 'reference', p.reference,\r\n"
        + "                'reversedByName', (SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM app_user u WHERE u.id = p.reversed_by)) ORDER BY p.payout_date, p.id), '[]'::jsonb)\r\n"
        + "              FROM commission_payout p LEFT JOIN doc pd ON pd.id = p.doc_id WHERE p.statement_id = s.id AND NOT p.is_deleted AND p.status <> 'PENDING'),\r\n"
        + "  'accrualDocId', s.accrual_doc_id, 'accrualJournalNo', ad.doc_no,\r\n"
        + "  'payout', (SELECT jsonb_build_object('id', p.id, 'date', p.payout_date, 'amount', p.amount, 'account', p.pay_account_code, 'status', p.status, 'journalNo', pd.doc_no, 'reference', p.reference)\r\n"
        + "              FROM commission_payout p LEFT JOIN doc pd ON pd.id = p.doc_id WHERE p.statement_id = s.id AND p.status = 'POSTED' ORDER BY p.updated_at DESC LIMIT 1),\r\n"
        + "  'lines', (SELECT COALESCE(jsonb_agg(jsonb_build_object(\r\n"
        + "      'id', l.id, 'lineNo', l.line_no, 'kind', l.kind, 'eventDate', l.event_date, 'docId', l.doc_id, 'docNo', l.doc_no_snapshot,\r\n"
        + "      'party', pa.name, 'item', it.name, 'itemCode', it.code, 'baseKind', l.base_kind, 'base', l.base_amount, 'qty', l.qty, 'ratePct', l.rate_pct,\r\n"
        + "      'unitAmount', l.unit_amount, 'amount', l.amount, 'schemeId', l.scheme_id, 'ruleId', l.rule_id, 'why', l.rule_snapshot->>'why',\r\n"
        + "      'timing', l.rule_snapshot->>'timing', 'detail', l.rule_snapshot->'extra', 'factor', l.rule_snapshot->'factor',\r\n"
        + "      'flag', l.flag, 'reason', l.reason, 'reversesLineId', l.reverses_line_id) ORDER BY l.line_no), '[]'::jsonb)\r\n"
        + "      FROM commission_line l LEFT JOIN party pa ON pa.id = l.party_id LEFT JOIN item it ON it.id = l.item_id\r\n"
        + "      WHERE l.statement_id = s.id AND l.is_live AND NOT l.is_deleted)\r\n"
        + ")::text\r\n"
        + "FROM commission_statement s\r\n"
        + "JOIN employee e ON e.id = s.employee_id\r\n"
        + "LEFT JOIN doc ad ON ad.id = s.accrual_doc_id\r\n"
        + "WHERE s.id = @Id AND s.company_id = @C AND NOT s.is_deleted";

    /// <summary>
    /// Compares the GL payable balance with what statements say is still owed. The cfg CTE yields a
    /// row only when the setting exists, is not deleted and has enabled = true; otherwise the query
    /// returns no rows at all. Worked example: APPROVED/PAID accruals 1000 and paid 400 give
    /// statementsSide 600, and GL credits 1000 less debits 400 on that account give glBalance 600,
    /// so the two tie.
    /// </summary>
    internal const string PayableTiesSql =
        "WITH cfg AS (SELECT COALESCE(value->'accounts'->>'payable', '2410') AS payable FROM app_setting\r\n"
        + "             WHERE company_id = @CompanyId AND key = 'commission.config' AND NOT is_deleted AND (value->>'enabled') = 'true')\r\n"
        + "SELECT cfg.payable AS \"payableAccount\",\r\n"
        + "       COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id\r\n"
        + "                  WHERE g.company_id = @CompanyId AND a.code = cfg.payable AND NOT g.is_deleted), 0) AS \"glBalance\",\r\n"
        + "       COALESCE((SELECT SUM(s.accrual_amount) FROM commission_statement s WHERE s.company_id = @CompanyId AND s.status IN ('APPROVED','PAID') AND NOT s.is_deleted), 0)\r\n"
        + "         - COALESCE((SELECT SUM(s.paid_amount) FROM commission_statement s WHERE s.company_id = @CompanyId AND s.status IN ('APPROVED','PAID') AND NOT s.is_deleted), 0) AS \"statementsSide\"\r\n"
        + "FROM cfg";

    /// <summary>
    /// Paths are relative to the supplied builder. The {id:guid} constraint means a non-GUID id
    /// never reaches a handler and fails at routing instead.
    /// </summary>
    public static void MapTalroriaCommission(this IEndpointRouteBuilder api)
    {
        api.MapGet("commission/status", StatusAsync);
        api.MapGet("commission/settings", GetSettingsAsync);
        api.MapPut("commission/settings", SaveSettingsAsync);
        api.MapPost("commission/standard-accounts", CreateStandardAccountsAsync);
        api.MapPost("commission/settings/convert-pos", ConvertPosAsync);
        api.MapPost("commission/calculate", CalculateAsync);
        api.MapGet("commission/statements", ListAsync);
        api.MapGet("commission/statements/{id:guid}", GetOneAsync);
        api.MapPost("commission/statements/{id:guid}/submit", SubmitAsync);
        api.MapPost("commission/statements/{id:guid}/reopen", ReopenAsync);
        api.MapPost("commission/statements/{id:guid}/approve", ApproveAsync);
        api.MapPost("commission/statements/{id:guid}/pay", PayAsync);
        api.MapPost("commission/statements/{id:guid}/void", VoidAsync);
        api.MapPost("commission/statements/{id:guid}/adjustments", AdjustAsync);
        api.MapPost("commission/payouts/{id:guid}/reverse", ReversePayoutAsync);
        api.MapGet("commission/advances", ListAdvancesAsync);
        api.MapPost("commission/advances", CreateAdvanceAsync);
        api.MapPost("commission/advances/{id:guid}/reverse", ReverseAdvanceAsync);
        api.MapGet("commission/my", MyAsync);
        api.MapGet("commission/my/{id:guid}", GetStatementAsync);
        api.MapGet("commission/exceptions", ExceptionsAsync);
        api.MapGet("commission/reports/summary", SummaryReportAsync);
        api.MapGet("commission/reports/payable", PayableReportAsync);
    }

    /// <summary>
    /// Yields null when the Commission feature is allowed, so a handler returns the result only
    /// when it is non-null, as GetSettingsAsync does first.
    /// </summary>
    private static IResult Gate(IEntitlements ent) => ApiErrors.FeatureGate(ent, Feature.Commission);

    /// <summary>
    /// Null or empty SQL output becomes the literal null, so the body is still valid JSON under the
    /// application/json content type.
    /// </summary>
    private static IResult Json(string json) => Results.Content(string.IsNullOrEmpty(json) ? "null" : json, "application/json");

    /// <summary>
    /// Shared conflict response with code COMMISSION_OFF for handlers that require the feature
    /// switched on in settings.
    /// </summary>
    private static IResult NotEnabled() => ApiErrors.Conflict("COMMISSION_OFF", "Sales commission is not switched on. Turn it on in Settings > Commission.");

    /// <summary>
    /// Collapses null or whitespace-only input to null and trims the rest, so "  A1 " becomes "A1".
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // A short SHA256 prefix of a string — never the value itself.
    private static string Hash(string? s) => s is null ? "none" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..16];

    /// <summary>
    /// Returns both the parsed settings and the raw JSON text; raw is null when no undeleted row
    /// exists. The optional transaction lets a caller already inside one read the setting in that
    /// same transaction.
    /// </summary>
    internal static async Task<(CommissionSettings S, string? Raw)> LoadSettingsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingKey }, tx, cancellationToken: ct));
        return (CommissionMath.ParseSettings(raw).Item1, raw);
    }

    /// <summary>
    /// Reads only and needs no enabled check, so an administrator can see the configuration while
    /// commission is switched off.
    /// </summary>
    public static async Task<IResult> GetSettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct)
    {
        var gate = Gate(ent); if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (s, raw) = await LoadSettingsAsync(conn, companyId, ct);
        // Pick-lists for the settings form, each ordered by code and empty as [] rather than null.
        // Employees are limited to active ones, and customers to CUSTOMER or BOTH parties, capped
        // at the first 500 codes.
        var options = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT jsonb_build_object(\r\n  'employees', (SELECT COALESCE(jsonb_agg(jsonb_build_object('code', code, 'name', name) ORDER BY code), '[]') FROM employee WHERE company_id = @C AND NOT is_deleted AND is_active),\r\n  'itemGroups', (SELECT COALESCE(jsonb_agg(jsonb_build_object('code', code, 'name', name) ORDER BY code), '[]') FROM item_group WHERE company_id = @C AND NOT is_deleted),\r\n  'brands', (SELECT COALESCE(jsonb_agg(jsonb_build_object('code', code, 'name', name) ORDER BY code), '[]') FROM item_brand WHERE company_id = @C AND NOT is_deleted),\r\n  'customers', (SELECT COALESCE(jsonb_agg(jsonb_build_object('code', code, 'name', name) ORDER BY code), '[]') FROM (SELECT code, name FROM party WHERE company_id = @C AND NOT is_deleted AND kind IN ('CUSTOMER','BOTH') ORDER BY code LIMIT 500) pc),\r\n  'categories', (SELECT COALESCE(jsonb_agg(jsonb_build_object('code', code, 'name', name) ORDER BY code), '[]') FROM item_category WHERE company_id = @C AND NOT is_deleted),\r\n  'branches', (SELECT COALESCE(jsonb_agg(jsonb_build_object('code', code, 'name', name) ORDER BY code), '[]') FROM branch WHERE company_id = @C AND NOT is_deleted))::text",
            new { C = companyId }, cancellationToken: ct));
        // config is null when nothing is saved or the saved text is blank, so clients fall back to
        // defaults. branchEdge is taken from app configuration, not from the database.
        return Results.Ok(new
        {
            enabled = s.Enabled,
            branchEdge = SystemJournal.IsBranchEdge(cfg),
            config = string.IsNullOrWhiteSpace(raw) ? (JsonElement?)null : JsonSerializer.Deserialize<JsonElement>(raw),
            defaults = JsonSerializer.Deserialize<JsonElement>(DefaultSettingsJson),
            options = JsonSerializer.Deserialize<JsonElement>(options!),
        });
    }
}
