/*
 * Serves the Daily Sales Report as a JSON print payload and as a rendered PDF, both built by
 * BuildAsync from one day's POS shifts. BuildAsync checks the Sales feature and the date, resolves
 * an optional branch code, and lists the day's shifts within the caller's branch access. It then
 * builds one Z report per shift through PosApi and hands them to DailyReportPayload. The PDF path
 * also picks a DAILY document template, applies the company brand theme to it and renders it with
 * TemplatePdf.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Daily Sales Report (DOCUMENT template, doc_type DAILY). Source is pos_shift, one day for the selected
/// branch (or every branch the user can see when none is chosen): each shift of the day keeps its own Z report.</summary>
internal static class DailyReportApi
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/pos/day-report/print-payload", PayloadAsync);
        api.MapGet("/pos/day-report/pdf", PdfAsync);
    }

    public static async Task<Microsoft.AspNetCore.Http.IResult> PayloadAsync(
        string date, string? branch, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var (data, err) = await BuildAsync(date, branch, ent, conn, scope, ct, includeImages: true);
        return err ?? Results.Ok(data!.ToPayload(true));
    }

    /// <summary>
    /// A template id from the query wins; otherwise one is resolved from the format, paper and
    /// whether lang is "ar" (any letter case).
    /// </summary>
    public static async Task<Microsoft.AspNetCore.Http.IResult> PdfAsync(
        string date, string? branch, Guid? templateId, string? format, string? paper, string? lang,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var (data, err) = await BuildAsync(date, branch, ent, conn, scope, ct, includeImages: true);
        if (err != null) return err;
        var companyId = await scope.CompanyIdAsync(ct);
        var want = templateId ?? await TemplatesApi.ResolveTemplateIdAsync(conn, companyId, "DAILY",
            format, string.Equals(lang, "ar", StringComparison.OrdinalIgnoreCase), ct, paper);
        // With a chosen id, only that id matches; without one, any DAILY template does.
        // Company-owned and global templates both qualify, and ordering prefers is_default first,
        // then company rows ahead of global ones (NULLS LAST).
        var tpl = await conn.QuerySingleOrDefaultAsync<(string layout, bool isGlobal)?>(new CommandDefinition(
            """
            SELECT layout::text, (company_id IS NULL) FROM print_template
            WHERE kind = 'DOCUMENT' AND NOT is_deleted AND (company_id = @CompanyId OR company_id IS NULL)
              AND ((@Chosen IS NOT NULL AND id = @Chosen) OR (@Chosen IS NULL AND doc_type = 'DAILY'))
            ORDER BY is_default DESC, company_id NULLS LAST LIMIT 1
            """, new { CompanyId = companyId, Chosen = want }, cancellationToken: ct));
        if (tpl is null) return ApiErrors.Validation("No Daily Sales Report template is available - create one in Designers > Documents.");
        var layout = await BrandTheme.ApplyAsync(conn, companyId, tpl.Value.layout, tpl.Value.isGlobal, ct);
        // The parsed layout is disposed only after rendering, because RootElement is read during
        // RenderAsync.
        using var layoutDoc = System.Text.Json.JsonDocument.Parse(layout);
        var bytes = await TemplatePdf.RenderAsync(layoutDoc.RootElement, data!, ct);
        // Date is already validated by BuildAsync, so the file name carries the trimmed yyyy-MM-dd
        // text.
        return Results.File(bytes, "application/pdf", $"Daily Sales Report {(date ?? "").Trim()}.pdf");
    }

    /// <summary>
    /// Mapping target for the shift query; the SQL aliases Id and Cashier must match these property
    /// names.
    /// </summary>
    private sealed class ShiftRow { public Guid Id { get; set; } public string Cashier { get; set; } = ""; }

    /// <summary>
    /// Returns either data with a null error, or a null data with the error result that callers
    /// return unchanged.
    /// </summary>
    private static async Task<(TemplateData? data, Microsoft.AspNetCore.Http.IResult? err)> BuildAsync(
        string date, string? branch, IEntitlements ent, NpgsqlConnection conn, RequestScope scope,
        CancellationToken ct, bool includeImages)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Sales) is { } gate) return (null, gate);
        // Exact yyyy-MM-dd in the invariant culture after trimming; null becomes empty and is
        // rejected.
        if (!DateOnly.TryParseExact((date ?? "").Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var day))
            return (null, ApiErrors.Validation("date must be a YYYY-MM-DD date."));
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        // One branch (by code) or all of the company's branches the caller can see.
        Guid? branchId = null;
        string? branchName = null;
        if (!string.IsNullOrWhiteSpace(branch))
        {
            var b = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Name)?>(new CommandDefinition(
                "SELECT id, name FROM branch WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = branch!.Trim() }, cancellationToken: ct));
            // An unknown or deleted code fails the whole request rather than falling back to all
            // branches.
            if (b is null) return (null, ApiErrors.Validation($"branch '{branch}' not found."));
            branchId = b.Value.Id; branchName = b.Value.Name;
        }
        // Null when there is no user or the user sees all branches, which switches the SQL filter
        // off. A restricted user with no allowed branches gets an empty array, and ANY over it
        // matches no shift.
        var allowed = actor is { AllBranches: false } ? actor.AllowedBranchIds.ToArray() : null;
        // Shifts count for the day they were opened. The cashier name falls back from a blank full
        // name to the username, then to "".
        var rows = (await conn.QueryAsync<ShiftRow>(new CommandDefinition(
            """
            SELECT s.id AS Id, COALESCE(NULLIF(u.full_name, ''), u.username, '') AS Cashier
            FROM pos_shift s
            LEFT JOIN app_user u ON u.id = s.opened_by
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND s.opened_at::date = @Day
              AND (@BranchId IS NULL OR s.branch_id = @BranchId)
              AND (@Allowed::uuid[] IS NULL OR s.branch_id = ANY(@Allowed))
            ORDER BY s.opened_at, s.terminal
            """, new { CompanyId = companyId, Day = day.ToDateTime(TimeOnly.MinValue), BranchId = branchId, Allowed = allowed },
            cancellationToken: ct))).AsList();
        var shifts = new List<DailyReportPayload.ShiftZ>();
        foreach (var r in rows)
        {
            // Any shift's Z-report error aborts the whole report; a null report with no error just
            // leaves that shift out.
            var (rep, err) = await PosApi.BuildZReportAsync(conn, companyId, r.Id, ct, scope);
            if (err != null) return (null, err);
            if (rep != null) shifts.Add(new DailyReportPayload.ShiftZ(rep, r.Cashier));
        }
        // Without a chosen branch the report is titled by the first shift's branch.
        branchName ??= rows.Count > 0
            ? await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT b.name FROM pos_shift s JOIN branch b ON b.id = s.branch_id WHERE s.id = @Id",
                new { Id = rows[0].Id }, cancellationToken: ct))
            : null;
        // Actor may be null, so the username passed on may be null.
        var data = await DailyReportPayload.BuildAsync(conn, companyId, day, branchName, shifts, actor?.Username, ct, includeImages: includeImages);
        return (data, null);
    }
}
