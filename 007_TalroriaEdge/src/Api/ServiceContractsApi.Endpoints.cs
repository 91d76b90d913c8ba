using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Service Contracts module API — master data, contracts and visits.</summary>
public static partial class ServiceContractsApi
{
    public static void MapTalroriaServiceContracts(this IEndpointRouteBuilder api)
    {
        // Every route below sits behind both filters, in this order: the module must be switched
        // on before the branch guard runs.
        var g = api.MapGroup("service-contracts")
            .AddEndpointFilter(ModulesApi.RequireOn("serviceContracts", "Service Contracts"))
            .AddEndpointFilter(BranchGuardFilterAsync);

        // Literal segments such as "overview" and "board" can share a prefix with the {id:guid}
        // routes without clashing, because the guid constraint rejects non-guid text.
        g.MapGet("overview", OverviewAsync);

        g.MapGet("settings", GetSettingsAsync);
        g.MapPut("settings", SaveSettingsAsync);
        g.MapGet("settings/billing-users", BillingUsersAsync);

        // ---- My Day & Dispatch Board -------------------------
        g.MapGet("my-day", MyDayAsync);
        g.MapGet("board", BoardAsync);

        // ---- Visit progress attachments ----------------------
        g.MapGet("visits/{id:guid}/attachments", VisitAttachmentsAsync);
        g.MapPost("visits/{id:guid}/attachments", AddVisitAttachmentAsync);

        // ---- Contract document attachments ------------------
        g.MapGet("contracts/{id:guid}/attachments", ContractAttachmentsAsync);
        g.MapPost("contracts/{id:guid}/attachments", AddContractAttachmentAsync);

        // ---- Attachment file + delete ------------------------
        g.MapGet("attachments/{id:guid}/file", AttachmentFileAsync);
        g.MapDelete("attachments/{id:guid}", DeleteAttachmentAsync);

        // ---- Notifications & scheduled reports ---------------
        g.MapPost("messages/run", RunMessagesAsync);
        g.MapGet("messages", MessagesAsync);
        g.MapGet("reports/{name}", ReportAsync);
        // Registered on the same group, so calendar feed requests pass through the same module and
        // branch filters as the JSON endpoints.
        g.MapGet("calendar.ics", CalendarIcsAsync);

        // ---- Lookups -----------------------------------------
        g.MapGet("lookups", LookupsAsync);
        g.MapPost("lookups", CreateLookupAsync);
        g.MapPut("lookups/{id:guid}", UpdateLookupAsync);

        // ---- Sites -------------------------------------------
        g.MapGet("sites", SitesAsync);
        g.MapPost("sites", CreateSiteAsync);
        g.MapPut("sites/{id:guid}", UpdateSiteAsync);

        // ---- Teams -------------------------------------------
        g.MapGet("teams", TeamsAsync);
        g.MapPost("teams", CreateTeamAsync);
        g.MapPut("teams/{id:guid}", UpdateTeamAsync);

        // ---- Contracts ---------------------------------------
        g.MapGet("contracts", ContractsAsync);
        g.MapGet("contracts/{id:guid}", ContractAsync);
        g.MapPost("contracts", CreateContractAsync);
        g.MapPut("contracts/{id:guid}", UpdateContractAsync);
        // Takes a docId rather than a contract id; the route parameter name must match the
        // handler's parameter.
        g.MapPost("contracts/from-order/{docId:guid}", ContractFromOrderAsync);
        g.MapPost("contracts/{id:guid}/activate", ActivateAsync);
        g.MapPost("contracts/{id:guid}/hold", HoldContractAsync);
        g.MapPost("contracts/{id:guid}/resume", ResumeContractAsync);
        g.MapPost("contracts/{id:guid}/cancel", CancelContractAsync);
        g.MapPost("contracts/{id:guid}/renew", RenewContract);
        g.MapPost("contracts/{id:guid}/regenerate-visits", RegenerateVisitsAsync);

        // ---- Visits ------------------------------------------
        g.MapGet("visits", VisitsAsync);
        g.MapGet("visits/{id:guid}", VisitAsync);
        g.MapPost("visits", CreateVisit);
        g.MapPut("visits/{id:guid}", UpdateVisitAsync);
        g.MapPost("visits/{id:guid}/start", StartVisitAsync);
        g.MapPost("visits/{id:guid}/complete", Complete);
        g.MapPost("visits/{id:guid}/miss", MissAsync);
        g.MapPost("visits/{id:guid}/reschedule", RescheduleVisitAsync);
        g.MapPost("visits/{id:guid}/cancel", CancelVisitAsync);
        g.MapGet("visits/{id:guid}/report/pdf", VisitReportPdfAsync);
        g.MapGet("contracts/{id:guid}/pdf", ContractPdfAsync);
        g.MapGet("contracts/{id:guid}/visit-log/pdf", VisitLogPdfAsync);

        // ---- Billing -----------------------------------------
        g.MapGet("billing/due", BillingDueAsync);
        g.MapPost("billing/generate", BillingGenerateAsync);
        g.MapPost("billing/{id:guid}/release", BillingReleaseAsync);
    }

    // ------------------------------------------------------------------
    // Feature gate + shared helpers
    // ------------------------------------------------------------------

    private static IResult Gate(IEntitlements ent) =>
        ApiErrors.FeatureGate(ent, Feature.ServiceContracts);

    /// <summary>Trims an optional query/body string; null when blank.</summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // True "today" / "now" for contract & visit dates (existing columns are date type). The server clock is kept on UTC across
    // the platform, but SC dates are entered and understood in the company's local time, so we reinterpret UtcNow into the
    // company time zone (see CompanyNow) rather than using the raw UTC date. The test-only ClockOverride still wins.
    internal static DateOnly Today() => DateOnly.FromDateTime(CompanyNow());

    /// <summary>The company's local "now". The internal test-only clock override
    /// takes precedence so the date rules stay deterministic.</summary>
    internal static DateTime CompanyNow() => ToCompanyTime(ClockOverrideUtc.Value ?? DateTime.UtcNow);

    /// <summary>The company's <c>(timestamptz AT TIME ZONE '&lt;Asia/Dubai&gt;')::date)</c> expression for a given timestamp column — so that date-range filters and
    /// cutoffs classify each record by the company's local date, not the raw UTC instant. Use it instead of a bare
    /// <c>(timestamp AT TIME ZONE 'UTC')::date</c>.</summary>
    internal static string CompanyDateSql(string column) => $"({column} AT TIME ZONE '{CompanyZoneSqlName}')::date";

    /// <summary>
    /// Turns snake_case column names into camelCase: each underscore is dropped and the next
    /// character upper-cased, e.g. "contract_end_date" becomes "contractEndDate". Characters after
    /// a non-underscore are kept as they are, so "Site_ID" becomes "SiteID".
    /// </summary>
    private static string Camel(string s)
    {
        // Sized to the input, since the result is never longer than the source.
        var sb = new System.Text.StringBuilder(s.Length);
        var upper = false;
        foreach (var ch in s)
        {
            // A run of underscores still upper-cases only the one character after it ("a__b"
            // becomes "aB"), and a trailing underscore is simply dropped.
            if (ch == '_')
            {
                upper = true;
            }
            else
            {
                sb.Append(upper ? char.ToUpperInvariant(ch) : ch);
                upper = false;
            }
        }

        return sb.ToString();
    }

    private static async Task<List<Dictionary<string, object?>>> RowsAsync(
        NpgsqlConnection conn, string sql, object? args, CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        // The arguments pass through WithToday before reaching Dapper, so every query made through
        // these helpers gets the same company-local date handling.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, WithToday(sql, args), tx, cancellationToken: ct));
        // Dapper's untyped rows implement IDictionary<string, object?>, so this cast holds; keys
        // are the raw column names, which are camel-cased here so callers read "next_visit_date"
        // as "nextVisitDate".
        return rows.Cast<IDictionary<string, object?>>()
            .Select(r => r.ToDictionary(kv => Camel(kv.Key), kv => kv.Value))
            .ToList();
    }

    /// <summary>
    /// Returns the first row or null when the query yields none; it does not fail when several rows
    /// come back, so the SQL must narrow the result itself.
    /// </summary>
    private static async Task<Dictionary<string, object?>?> RowAsync(
        NpgsqlConnection conn, string sql, object? args, CancellationToken ct, NpgsqlTransaction? tx = null)
        => (await RowsAsync(conn, sql, args, ct, tx)).FirstOrDefault();
}
