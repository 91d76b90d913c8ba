/*
 * Serves a read-only GET endpoint that returns a document's discount-related print figures. The
 * handler resolves the company and user from the request scope, confirms the document exists for
 * that company and is not soft-deleted, and runs the view access check. It then builds the full
 * template payload, picks the totals, the discount summary and the per-line rate and discount
 * values out of it, and adds the company's show-discount flag.
 */
using System.Data;
using Dapper;
using Npgsql;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>Read-only seam: the document's discount figures (subtotal, per-line discounts,
/// summary, voucher amounts) plus the company discount policy.</summary>
internal static class PrintFiguresApi
{
    internal sealed record PrintFiguresDto(
        bool ShowDiscount, object Subtotal, object Discount, object DiscountAfterTax,
        object TotalBeforeAfterTaxDiscount, string DiscountSummary,
        object VoucherDiscount, object VoucherDiscountNet, object VoucherDiscountVat,
        string VoucherDiscountMode, object VoucherSettled,
        IReadOnlyList<PrintFigureLineDto> Lines);

    internal sealed record PrintFigureLineDto(int LineNo, object Rate, object DiscPct, object DiscAmt);

    internal static void MapTalroriaPrintFigures(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder api)
    {
        api.MapGet("/docs/{id:guid}/print-figures", GetAsync);
    }

    internal static async Task<Microsoft.AspNetCore.Http.IResult> GetAsync(
        Guid id, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The query is filtered by company and excludes deleted rows, so a document from another
        // company gets the same 404 as a missing one.
        var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId)?>(new CommandDefinition(@"SELECT doc_type AS DocType, branch_id AS BranchId FROM doc
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (DocsApi.RequireDocAccess(actor, head.Value.DocType, "view", head.Value.BranchId) is { } deny) return deny;
        // The payload can still come back null after the head row was found, which is also
        // reported as 404.
        var data = await TemplatePayload.BuildAsync(conn, companyId, id, ct, false);
        if (data is null) return ApiErrors.NotFound($"Document {id} not found.");
        // These casts and the key lookups below assume the payload always has these keys; a
        // missing key throws instead of yielding null.
        var totals = (IReadOnlyDictionary<string, object?>)data.Root["totals"]!;
        var doc = (IReadOnlyDictionary<string, object?>)data.Root["doc"]!;
        var show = await PrintDiscountPolicy.ResolveForDocAsync(conn, companyId, id, ct);
        // Numeric figures pass through with their stored runtime type, while the two string fields
        // fall back to "" when null or not a string. Convert.ToInt32 turns a null line number into
        // 0.
        return Microsoft.AspNetCore.Http.Results.Ok(new PrintFiguresDto(
            show, totals["subtotal"], totals["discount"],
            totals["discountAfterTax"], totals["totalBeforeAfterTaxDiscount"],
            doc["discountSummary"] as string ?? "",
            totals["voucherDiscount"], totals["voucherDiscountNet"], totals["voucherDiscountVat"],
            totals["voucherDiscountMode"] as string ?? "", totals["voucherSettled"],
            data.Lines.Select(l => new PrintFigureLineDto(
                Convert.ToInt32(l["lineNo"]), l["rate"], l["discPct"], l["discAmt"])).ToList()));
    }
}
