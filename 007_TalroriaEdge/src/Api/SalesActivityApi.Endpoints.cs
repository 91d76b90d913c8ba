/*
 * Registers the Sales Activity HTTP routes on an endpoint route builder and supplies the small
 * helpers the handlers share. The helpers cover a feature check, trimming blank text to null,
 * turning snake_case column names into camelCase keys, running Dapper queries whose rows come back
 * as camelCase dictionaries, and strict year-month-day date parsing. RowAsync builds on RowsAsync,
 * which uses Camel for every key, so single-row and list endpoints return the same key shape.
 */
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Sales Activity endpoints: lookups, settings, teams, prospects, call cycles, enquiries
/// with status, follow-ups, quotations and attachments, plans and plan lines with approval,
/// day view and visit logging with a sync endpoint, tasks, reports and analysis.
/// Gated by the Sales Activity feature.
/// </summary>
public static partial class SalesActivityApi
{
    /// <summary>
    /// Each route is registered relative to the builder passed in, so any prefix or group already
    /// set on it comes before "sales-activity/". Routes with {id:guid} or {attachmentId:guid} match
    /// only when that segment parses as a GUID, so any other value fails routing before a handler
    /// runs.
    /// </summary>
    public static void MapTalroriaSalesActivity(this IEndpointRouteBuilder api)
    {
        // Setup — lookups, settings, teams, salesmen.
        api.MapGet("sales-activity/lookups", LookupsAsync);
        api.MapPost("sales-activity/lookups", CreateLookupAsync);
        api.MapPut("sales-activity/lookups/{id:guid}", UpdateLookupAsync);
        api.MapGet("sales-activity/settings", GetSettingsAsync);
        api.MapPut("sales-activity/settings", SaveSettingsAsync);
        api.MapGet("sales-activity/teams", TeamsAsync);
        api.MapPost("sales-activity/teams", AddTeamAsync);
        api.MapDelete("sales-activity/teams/{id:guid}", RemoveTeamAsync);
        api.MapGet("sales-activity/salesmen", SalesmenAsync);

        // Prospects.
        api.MapGet("sales-activity/prospects", ProspectsAsync);
        api.MapPost("sales-activity/prospects", CreateProspectAsync);
        api.MapPut("sales-activity/prospects/{id:guid}", UpdateProspectAsync);
        api.MapPost("sales-activity/prospects/{id:guid}/link-customer", LinkProspectAsync);

        // Call cycles.
        api.MapGet("sales-activity/cycles", CyclesAsync);
        api.MapPost("sales-activity/cycles", CreateCycleAsync);
        api.MapPut("sales-activity/cycles/{id:guid}", UpdateCycleAsync);
        api.MapDelete("sales-activity/cycles/{id:guid}", DeleteCycleAsync);

        // Enquiries — status, follow-ups, quotation, trace, attachments.
        api.MapGet("sales-activity/enquiries", ListAsync);
        api.MapGet("sales-activity/enquiries/{id:guid}", EnquiryAsync);
        api.MapPost("sales-activity/enquiries", CreateEnquiryAsync);
        api.MapPut("sales-activity/enquiries/{id:guid}", UpdateEnquiryAsync);
        api.MapPost("sales-activity/enquiries/{id:guid}/status", EnquiryStatusAsync);
        api.MapPost("sales-activity/enquiries/{id:guid}/follow-up", EnquiryFollowUpAsync);
        api.MapPost("sales-activity/enquiries/{id:guid}/quotation", RaiseQuotationAsync);
        api.MapGet("sales-activity/enquiries/{id:guid}/trace", EnquiryTraceAsync);
        api.MapGet("sales-activity/enquiries/{id:guid}/attachments", ListAttachmentsAsync);
        api.MapPost("sales-activity/enquiries/{id:guid}/attachments", UploadAttachmentAsync);
        // Download and delete are addressed by the attachment's own id, not by the enquiry id used
        // for listing and uploading.
        api.MapGet("sales-activity/attachments/{attachmentId:guid}/file", DownloadAttachmentAsync);
        api.MapDelete("sales-activity/attachments/{attachmentId:guid}", DeleteAttachmentAsync);

        // Plans.
        api.MapGet("sales-activity/plans", PlansAsync);
        api.MapGet("sales-activity/plans/{id:guid}", PlanAsync);
        api.MapPost("sales-activity/plans", CreatePlanAsync);
        api.MapPut("sales-activity/plans/{id:guid}", UpdatePlanAsync);
        api.MapPost("sales-activity/plans/{id:guid}/generate", GeneratePlanAsync);
        api.MapPost("sales-activity/plans/{id:guid}/submit", SubmitPlanAsync);
        api.MapPost("sales-activity/plans/{id:guid}/approve", ApprovePlanAsync);
        api.MapPost("sales-activity/plans/{id:guid}/reject", RejectPlanAsync);
        api.MapPost("sales-activity/plans/{id:guid}/reopen", ReopenPlanAsync);

        // Plan lines — add/edit/delete, miss/reschedule/cancel actions.
        api.MapPost("sales-activity/plans/{id:guid}/lines", AddPlanLineAsync);
        api.MapPost("sales-activity/plan-lines", AddDayLineAsync);
        api.MapPut("sales-activity/plan-lines/{id:guid}", UpdatePlanLineAsync);
        api.MapDelete("sales-activity/plan-lines/{id:guid}", DeletePlanLineAsync);
        api.MapPost("sales-activity/plan-lines/{id:guid}/miss", MissPlanLineAsync);
        api.MapPost("sales-activity/plan-lines/{id:guid}/reschedule", ReschedulePlanLineAsync);
        api.MapPost("sales-activity/plan-lines/{id:guid}/cancel", CancelPlanLineAsync);

        // Day view + visit logging, with a sync endpoint.
        api.MapGet("sales-activity/day", DayAsync);
        api.MapGet("sales-activity/visits", ListVisitsAsync);
        api.MapGet("sales-activity/visits/{id:guid}", VisitAsync);
        api.MapPost("sales-activity/visits", CreateVisitAsync);
        api.MapPut("sales-activity/visits/{id:guid}", UpdateVisitAsync);
        api.MapPost("sales-activity/visits/sync", Sync);

        // Tasks.
        api.MapGet("sales-activity/tasks", TasksAsync);

        // Reports + analysis.
        api.MapGet("sales-activity/reports/{name}", ReportAsync);
        // Reports and analysis take an unconstrained {name} segment, so any string reaches the
        // handler, which has to pick the report or analysis itself.
        api.MapGet("sales-activity/analysis/{name}", AnalysisAsync);
    }

    /// <summary>
    /// The decision and the result it produces are both left to ApiErrors.FeatureGate for the Sales
    /// Activity feature.
    /// </summary>
    private static IResult Gate(IEntitlements ent) => ApiErrors.FeatureGate(ent, Feature.SalesActivity);

    /// <summary>
    /// Returns null for null, empty or whitespace-only input and the trimmed text otherwise, so "
    /// abc " becomes "abc".
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Drops every underscore and upper-cases the character that follows it, leaving all other
    /// characters as they are. For example, "plan_line_id" becomes "planLineId", "Some_Name"
    /// becomes "SomeName" because the first letter is never lowered, and "a__b" becomes "aB".
    /// </summary>
    internal static string Camel(string s)
    {
        // The result is never longer than the input, so the input length is enough capacity.
        var sb = new StringBuilder(s.Length);
        var up = false;
        foreach (var c in s)
        {
            if (c == '_') { up = true; continue; }
            sb.Append(up ? char.ToUpperInvariant(c) : c);
            // The flag is cleared after each appended character, so only the one character right
            // after an underscore run is upper-cased. A trailing underscore is simply dropped.
            up = false;
        }
        return sb.ToString();
    }

    /// <summary>Query rows → camelCase dictionaries.</summary>
    internal static async Task<List<Dictionary<string, object?>>> RowsAsync(
        NpgsqlConnection conn, string sql, object? args, CancellationToken ct,
        NpgsqlTransaction? tx = null)
    {
        // Passing tx makes the query run inside the caller's transaction when there is one.
        // Dapper's non-generic QueryAsync returns rows that can be cast to IDictionary<string,
        // object?>.
        var rows = await conn.QueryAsync(new CommandDefinition(sql, args, tx, cancellationToken: ct));
        // If two columns map to the same key after conversion, such as "a_b" and "aB",
        // ToDictionary throws an ArgumentException.
        return rows.Cast<IDictionary<string, object?>>()
            .Select(r => r.ToDictionary(kv => Camel(kv.Key), kv => kv.Value))
            .ToList();
    }

    /// <summary>
    /// Returns the first row, or null when the query returns none. The whole result is still read
    /// and converted before the first row is taken.
    /// </summary>
    internal static async Task<Dictionary<string, object?>?> RowAsync(
        NpgsqlConnection conn, string sql, object? args, CancellationToken ct,
        NpgsqlTransaction? tx = null) => (await RowsAsync(conn, sql, args, ct, tx)).FirstOrDefault();

    /// <summary>
    /// The input is trimmed and must match four-digit year, two-digit month and two-digit day
    /// exactly, so a single-digit month without a leading zero fails. Null input returns false, and
    /// on failure d holds the default DateOnly.
    /// </summary>
    internal static bool TryDate(string? s, out DateOnly d) =>
        DateOnly.TryParseExact(s?.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out d);
}
