using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// VOUCHER REGISTER — the paged, filtered list endpoint for the voucher types
/// (RV/PV/JV/EXP/CONTRA/ADR/ADP/AP). It reads the <c>doc</c> rows of the requested
/// <c>doc_type</c>; the total is the <c>grand_total</c> column, while account lines
/// (account / Dr / Cr / party) are read from the JSON in <c>doc.extra.lines</c>.
/// </summary>
internal static class VoucherRegisterApi
{
    private sealed class TotalsRow
    {
        /// <summary>
        /// Count is cast to int in SQL so it maps onto this property.
        /// </summary>
        public int Total { get; set; }
        public decimal PostedAmount { get; set; }
    }

    /// <summary>
    /// Used when pageSize is absent; the value is still clamped to 10..MaxPageSize.
    /// </summary>
    public const int DefaultPageSize = 50;
    public const int MaxPageSize = 200;

    private static readonly HashSet<string> VoucherTypes = new(StringComparer.Ordinal)
        { "RV", "PV", "JV", "EXP", "CONTRA", "ADR", "ADP", "AP" };

    public static void MapTalroriaVoucherRegister(this IEndpointRouteBuilder api)
    {
        api.MapGet("docs/register", RegisterAsync);
    }

    public static async Task<IResult> RegisterAsync(
        string? type, string? from, string? to, string? partyCode, string? accountCode,
        string? q, string? status, string? source, bool? rcmOnly, int? page, int? pageSize,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? branchCode = null)
    {
        // Type is matched case-insensitively by upper-casing before the ordinal set lookup.
        var docType = type?.Trim().ToUpperInvariant();
        if (docType is null || !VoucherTypes.Contains(docType))
            return ApiErrors.Validation(
                "type must be one of " + string.Join(", ", VoucherTypes.OrderBy(t => t)) + ".");

        var gated = ApiErrors.FeatureGate(ent, DocsApi.FeatureFor(docType));
        if (gated is not null) return gated;

        string? statusFilter = null;
        if (!string.IsNullOrWhiteSpace(status))
        {
            statusFilter = status.Trim().ToUpperInvariant();
            // Any value outside these four is rejected rather than ignored, so a typo never
            // silently widens the list.
            if (statusFilter is not ("DRAFT" or "SUBMITTED" or "AMENDED" or "CANCELLED"))
                return ApiErrors.Validation("status must be DRAFT, SUBMITTED, AMENDED or CANCELLED.");
        }

        if (!TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a date (yyyy-MM-dd).");
        if (!TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a date (yyyy-MM-dd).");
        // Either bound may be missing; the ordering check only applies when both are given, and
        // equal dates are allowed.
        if (fromDate is not null && toDate is not null && fromDate > toDate)
            return ApiErrors.Validation("from must not be after to.");

        // Per-user visibility: the signed-in user needs this screen's own view permission (403, not
        // an empty list, when missing); non-admins are further limited by their read scope, which is
        // applied INSIDE the DB query below. Admins get the unrestricted read scope.
        var actor = await scope.UserAsync(ct);
        // A null actor skips the permission check and, below, the read scope and branch
        // restriction.
        if (actor is not null && !actor.CanDoc(docType, "view"))
            return ApiErrors.Forbidden($"Missing permission {Talroria.Edge.Security.PermissionCatalog.DocPermission(docType, "view")}.");
        // Only a known actor without all-branch access gets a non-empty AllowedBranchIds; everyone
        // else sends an empty array.
        var branchRestricted = actor is not null && !actor.EffectiveAllBranches;

        // Page size is forced into 10..200: 5 becomes 10, 500 becomes 200, absent becomes 50. Page
        // numbers below 1 become 1.
        var size = Math.Clamp(pageSize ?? DefaultPageSize, 10, MaxPageSize);
        var pageNo = Math.Max(page ?? 1, 1);

        var companyId = await scope.CompanyIdAsync(ct);
        // Codes are upper-cased here and compared against UPPER(...) in SQL, making the party,
        // account, branch and source filters case-insensitive.
        var party = string.IsNullOrWhiteSpace(partyCode) ? null : partyCode.Trim().ToUpperInvariant();
        var account = string.IsNullOrWhiteSpace(accountCode) ? null : accountCode.Trim().ToUpperInvariant();
        // Branch filter: branch lives on the header (doc.branch_id FK), so match the doc's branch id
        // against branches whose code matches.
        var branch = string.IsNullOrWhiteSpace(branchCode) ? null : branchCode.Trim().ToUpperInvariant();
        // The search text keeps its case; ILIKE handles case in the query.
        var needle = string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        // Source channel filter (extra->>'source').
        var srcFilter = string.IsNullOrWhiteSpace(source) ? null : source.Trim().ToUpperInvariant();

        // The filters are decided ONCE in `filterWhere` and shared by the COUNT and the page query —
        // both must use the same predicates or pagination and Total silently drift.
        var filterWhere = "d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type = @Type"
            + (actor is null || actor.IsAdmin ? "" : actor.EffectiveScope.Read.DocSql("d"))
            + (statusFilter is null ? "" : "\n  AND d.status = @Status")
            + (fromDate is null ? "" : "\n  AND d.doc_date >= @From::date")
            + (toDate is null ? "" : "\n  AND d.doc_date <= @To::date")
            + (party is null ? "" : "\n  AND UPPER(p.code) = @PartyCode")
            + (srcFilter is null ? "" : "\n  AND UPPER(d.extra->>'source') = @Source")
            + (branch is null ? "" : "\n  AND d.branch_id IN (SELECT b.id FROM branch b WHERE b.company_id = @CompanyId AND UPPER(b.code) = @Branch AND NOT b.is_deleted)")
            + (rcmOnly == true ? "\n  AND d.rcm_applied" : "")
            + (account is null ? "" : "\n  AND " + AccountPredicate())
            + (needle is null ? "" : "\n  AND " + SearchPredicate());

        // Ordering ends on d.id so rows sharing a date and row_version keep a stable order across
        // pages.
        var dataSql = $@"
SELECT d.id                    AS Id,
       d.doc_no               AS DocNo,
       d.doc_type             AS Type,
       d.doc_date::text       AS Date,
       p.code                 AS PartyCode,
       p.name                 AS PartyName,
       d.grand_total          AS GrandTotal,
       d.status               AS Status,
       d.currency             AS Currency,
       {NarrationExpr} AS Notes,
       {ManualRefExpr} AS ManualNo,
       COALESCE(d.approval_state, 'NONE') AS ApprovalState,
       d.extra->>'kind'       AS Kind,
       d.extra->>'mode'       AS Mode,
       d.extra->>'reference'  AS Reference,
       d.extra->>'bankAccountCode' AS BankAccountCode,
       (SELECT dl->>'accountCode' FROM jsonb_array_elements(
            CASE WHEN jsonb_typeof(d.extra->'lines') = 'array' THEN d.extra->'lines' ELSE '[]'::jsonb END) dl
        WHERE COALESCE(NULLIF(dl->>'credit', '')::numeric, 0) > 0 LIMIT 1) AS FromAccountCode,
       COALESCE(d.extra->>'toAccountCode',
         (SELECT dl->>'accountCode' FROM jsonb_array_elements(
            CASE WHEN jsonb_typeof(d.extra->'lines') = 'array' THEN d.extra->'lines' ELSE '[]'::jsonb END) dl
          WHERE COALESCE(NULLIF(dl->>'debit', '')::numeric, 0) > 0 LIMIT 1)) AS ToAccountCode,
       COALESCE(d.extra->>'inTransit', '') = 'true' AS InTransit,
       COALESCE(d.extra->>'cleared', '') = 'true'   AS Cleared,
       d.extra->>'source'     AS Source

FROM doc d
LEFT JOIN party p ON p.id = d.party_id
WHERE {filterWhere}
ORDER BY d.doc_date DESC, d.row_version DESC, d.id DESC
LIMIT @Take OFFSET @Skip";

        // Joins party exactly as the page query does, since the party filter and the search refer
        // to p; dropping the join would break those predicates here.
        var totalsSql = @"SELECT COUNT(*)::int AS Total,
       COALESCE(SUM(d.grand_total) FILTER (WHERE d.status IN ('SUBMITTED','AMENDED')), 0) AS PostedAmount
FROM doc d LEFT JOIN party p ON p.id = d.party_id
WHERE " + filterWhere;

        // Unused parameters are still sent, as NULL or an empty array, so the same object serves
        // both queries regardless of which fragments filterWhere included.
        var args = new
        {
            CompanyId = companyId,
            Type = docType,
            Status = statusFilter,
            From = fromDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            To = toDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            PartyCode = party,
            Source = srcFilter,
            Branch = branch,
            Account = account,
            Q = needle is null ? null : "%" + EscapeLike(needle) + "%",
            // Per-branch visibility.
            AllowedBranchIds = branchRestricted ? actor!.AllowedBranchIds.ToArray() : Array.Empty<Guid>(),
            Take = size,
            Skip = (pageNo - 1) * size,
        };

        await using var conn = await db.OpenConnectionAsync(ct);
        // Totals run first because the page count they yield decides the final Skip for the data
        // query.
        var totals = await conn.QuerySingleAsync<TotalsRow>(new CommandDefinition(
            totalsSql, args, cancellationToken: ct));

        // Rounds up: 0 matches still yields one page, and 101 rows at size 50 give (101 + 49) / 50
        // = 3 pages. A page number past the end is pulled back to the last page rather than
        // returning an empty list.
        var pageCount = Math.Max((totals.Total + size - 1) / size, 1);
        if (pageNo > pageCount)
        {
            pageNo = pageCount;
            // The anonymous type cannot be mutated, so the arguments are rebuilt with only Skip
            // changed; the data query must keep every other parameter identical to the totals
            // query or Rows and Total disagree.
            args = new
            {
                args.CompanyId,
                args.Type,
                args.Status,
                args.From,
                args.To,
                args.PartyCode,
                args.Source,
                args.Branch,
                args.Account,
                args.Q,
                args.AllowedBranchIds,
                Take = size,
                Skip = (pageNo - 1) * size,
            };
        }

        var rows = (await conn.QueryAsync<VoucherRegisterRowDto>(new CommandDefinition(
            dataSql, args, cancellationToken: ct))).AsList();

        return Results.Ok(new VoucherRegisterDto(rows, totals.Total, pageNo, size, pageCount, totals.PostedAmount));
    }

    /// <summary>
    /// THE narration expression the register returns as <c>Notes</c>: a non-blank <c>d.notes</c>
    /// wins; otherwise, for a voucher with <c>doc.extra.allocations</c>, <c>Against </c> followed by
    /// the allocated (non-deleted) documents' numbers joined with commas. Blank (empty string,
    /// never NULL) when neither applies, so callers never have to deal with a NULL Notes.
    /// </summary>
    internal const string NarrationExpr =
        @"COALESCE(NULLIF(BTRIM(d.notes), ''),
  (SELECT 'Against ' || string_agg(x.doc_no, ', ' ORDER BY x.doc_no)
   FROM jsonb_array_elements(CASE WHEN jsonb_typeof(d.extra->'allocations') = 'array' THEN d.extra->'allocations' ELSE '[]'::jsonb END) al
   JOIN doc x ON x.id::text = al->>'docId' AND NOT x.is_deleted), '')";

    /// <summary>
    /// THE Manual No: <c>doc.extra.manualRefNo</c>, then the older keys <c>manualNo</c> and
    /// <c>manualNumber</c>, then the cheque's <c>no</c> / <c>ref</c>; blank (never NULL) when none is set.
    /// </summary>
    internal const string ManualRefExpr =
        @"COALESCE(NULLIF(BTRIM(d.extra->>'manualRefNo'), ''), NULLIF(BTRIM(d.extra->>'manualNo'), ''), NULLIF(BTRIM(d.extra->>'manualNumber'), ''),
         NULLIF(BTRIM(d.extra->'cheque'->>'no'), ''), NULLIF(BTRIM(d.extra->'cheque'->>'ref'), ''), '')";

    /// <summary>The free-text search over doc-no, narration (<see cref="NarrationExpr"/>), party name,
    /// party code, Manual No (<see cref="ManualRefExpr"/>) and <c>doc.extra.reference</c>.</summary>
    internal static string SearchPredicate() =>
        $"""
        (d.doc_no ILIKE @Q ESCAPE '\'
         OR {NarrationExpr} ILIKE @Q ESCAPE '\'
         OR COALESCE(p.name, '') ILIKE @Q ESCAPE '\'
         OR COALESCE(p.code, '') ILIKE @Q ESCAPE '\'
         OR {ManualRefExpr} ILIKE @Q ESCAPE '\'
         OR COALESCE(d.extra->>'reference', '') ILIKE @Q ESCAPE '\')
        """;

    /// <summary>The account-code predicate: the document's gl_entry lines or its own <c>extra.lines</c>.</summary>
    internal static string AccountPredicate() =>
        """
        (EXISTS (SELECT 1 FROM gl_entry g JOIN account ga ON ga.id = g.account_id
         WHERE g.doc_id = d.id AND NOT g.is_deleted AND UPPER(ga.code) = @Account)
         OR EXISTS (SELECT 1 FROM jsonb_array_elements(
              CASE WHEN jsonb_typeof(d.extra->'lines') = 'array' THEN d.extra->'lines' ELSE '[]'::jsonb END) dl
            WHERE UPPER(dl->>'accountCode') = @Account))
        """;

    /// <summary>
    /// Backslash must be escaped first; otherwise the backslashes added for % and _ would
    /// themselves be doubled. Pairs with ESCAPE '\' in SearchPredicate.
    /// </summary>
    internal static string EscapeLike(string s) =>
        s.Replace(@"\", @"\\", StringComparison.Ordinal)
         .Replace("%", @"\%", StringComparison.Ordinal)
         .Replace("_", @"\_", StringComparison.Ordinal);

    /// <summary>
    /// Blank input counts as success with a null date, meaning no bound; only a present but
    /// malformed value fails. Exactly yyyy-MM-dd is accepted.
    /// </summary>
    private static bool TryDate(string? value, out DateOnly? date)
    {
        date = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed)) return false;
        date = parsed;
        return true;
    }

    // ---------------------------------------------------------------- DTOs ---

    public sealed record VoucherRegisterRowDto(
        Guid Id, string DocNo, string Type, string Date,
        string? PartyCode, string? PartyName, decimal GrandTotal,
        string Status, string Currency, string? Notes, string? ManualNo,
        string ApprovalState,
        string? Kind = null, string? Mode = null,
        string? Reference = null, string? BankAccountCode = null,
        string? FromAccountCode = null, string? ToAccountCode = null,
        bool InTransit = false, bool Cleared = false, string? Source = null);

    /// <summary>
    /// <c>PostedAmount</c> is SUM(grand_total) over the SUBMITTED/AMENDED documents matching the
    /// filter (DRAFT/CANCELLED excluded), across all pages, not just the returned one.
    /// </summary>
    public sealed record VoucherRegisterDto(
        List<VoucherRegisterRowDto> Rows, int Total, int Page, int PageSize, int PageCount, decimal PostedAmount);
}
