using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using static Talroria.Edge.Api.ApiErrors;

namespace Talroria.Edge.Api;

/// <summary>
/// Shared drafting/posting helpers for vouchers that SYSTEM SCREENS post on the owner's
/// behalf - refund receipts (on customer/supplier credit notes), card settlements, sales
/// commission. Everything here either delegates to the posting engine or enforces
/// rules the settings screen already owns (books-lock date, base currency, bank-account
/// GL master).
/// </summary>
internal static class SystemJournal
{
    /// <summary>
    /// Web defaults give camelCase names, matching the keys the voucher modal sends.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>One JV line in the shape the Post strategy reads.</summary>
    internal sealed record Line(string AccountCode,
        decimal Debit,
        decimal Credit,
        string Narration,
        string? PartyId = null,
        string? TaxCode = null,
        string? VatDirection = null,
        decimal? Taxable = null,
        decimal? Vat = null);

    /// <summary>Wire shape for one JV line (camelCase, as the modal's own lines arrive).</summary>
    internal static object ToWire(Line l)
    {
        var d = new Dictionary<string, object?>
        {
            ["accountCode"] = l.AccountCode,
            ["debit"] = l.Debit,
            ["credit"] = l.Credit,
            ["narration"] = l.Narration,
            ["partyId"] = l.PartyId
        };
        // Tax fields are written only for a taxed line. Without a direction the line defaults to
        // INPUT, and missing amounts default to zero so the wire shape stays complete.
        if (l.TaxCode != null)
        {
            d["taxCode"] = l.TaxCode;
            d["vatDirection"] = l.VatDirection ?? "INPUT";
            d["taxable"] = l.Taxable ?? 0m;
            d["vat"] = l.Vat ?? 0m;
        }
        return d;
    }

    /// <summary>
    /// Draft a system JV and submit it through the posting engine. <paramref name="extraProps"/>
    /// lands in doc.extra (the generator's provenance key); <paramref name="dedupe"/>, when given,
    /// reuses an existing DRAFT from the same generator so a failed voucher does not
    /// leave a pile of identical drafts behind.
    /// The draft is committed before the submit runs. When the submit fails, the draft is
    /// handed to the refused-draft discard and the original failure is rethrown.
    /// </summary>
    internal static async Task<SubmitResult> PostAsync(NpgsqlDataSource db, IPostingEngine posting,
        Guid companyId, Guid userId, DateOnly date, Guid? branchId, IReadOnlyList<Line> lines,
        string source, IDictionary<string, object?> extraProps, string? notes, CancellationToken ct,
        (string Key, string Value)? dedupe = null)
    {
        // The posting lines and the source always override the provenance properties, so a
        // reused draft carries the fresh lines, never those of an earlier attempt.
        var extra = new Dictionary<string, object?>(extraProps) { ["lines"] = lines.Select(ToWire).ToList(), ["source"] = source };

        Guid docId;
        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // With no branch given, the active branch whose code is MAIN in any case is chosen,
            // otherwise the lowest code. This can still be null when the company has no active
            // branch.
            var branch = branchId
                ?? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT id FROM branch WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY (upper(code) = 'MAIN') DESC, code LIMIT 1",
                    new { CompanyId = companyId }, tx, cancellationToken: ct));

            var baseCurrency = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, tx, cancellationToken: ct)));
            // A blank or non-three-letter base currency falls back to AED, so the new draft always
            // carries a three-character code. For example, " usd " becomes "USD".
            var currency = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
            if (currency.Length != 3) currency = "AED";

            var existing = dedupe is null ? null : await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
SELECT id FROM doc WHERE company_id = @CompanyId AND doc_type = 'JV' AND status = 'DRAFT' AND NOT is_deleted
  AND extra->>'source' = @Source AND extra->>@Key = @Value ORDER BY updated_at DESC LIMIT 1
""", new { CompanyId = companyId, Source = source, Key = dedupe.Value.Key, Value = dedupe.Value.Value },
                tx, cancellationToken: ct));
            // When a same-source draft carries the dedupe key, it is overwritten in place, so
            // repeated failures leave one draft rather than many. Its currency and document number
            // are kept; only the date, extra, notes, branch and editor change.
            if (existing is { } rid)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
UPDATE doc SET doc_date = @DocDate::date, extra = @Extra::jsonb, notes = @Notes, branch_id = @BranchId, updated_by = @UserId WHERE id = @Id
""", new { Id = rid, DocDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Extra = JsonSerializer.Serialize(extra, WebJson), Notes = notes, BranchId = branch, UserId = userId },
                    tx, cancellationToken: ct));
                docId = rid;
            }
            else
            {
                // The draft number is a unique placeholder of "DRAFT-" plus 32 hex digits. This
                // keeps doc_no filled and distinct until the posting engine gives the voucher its
                // real number.
                docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                    """
INSERT INTO doc (company_id, branch_id, doc_type, doc_no, doc_date, status, currency, fx_rate, extra, notes, updated_by)
VALUES (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT', @Currency, 1, @Extra::jsonb, @Notes, @UserId)
RETURNING id
""", new
                {
                    CompanyId = companyId,
                    BranchId = branch,
                    DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"),
                    DocDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Currency = currency,
                    Extra = JsonSerializer.Serialize(extra, WebJson),
                    Notes = notes,
                    UserId = userId
                }, tx, cancellationToken: ct));
            }

            // The commit must come before the submit. The posting engine reads the draft on its
            // own, so an uncommitted row would not be visible to it.
            await tx.CommitAsync(ct);
        }

        // SUBMIT runs after the commit: no transaction is left open across the posting call.
        try
        {
            return await posting.SubmitAsync(docId, userId, ct);
        }
        catch
        {
            // The discard gets its own token so that a cancelled request still cleans up the draft
            // it just committed. Any error from the discard is swallowed so the rethrow below
            // reports the posting failure rather than the cleanup one.
            try { await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, CancellationToken.None); }
            catch { /* the original posting refusal is what the caller needs */ }
            throw;
        }
    }

    /// <summary>
    /// The posted voucher a deduped generator already recorded - only a SUBMITTED or AMENDED
    /// JV from the same source and key counts, never a CANCELLED or still-DRAFT one.
    /// The most recently updated match wins.
    /// </summary>
    internal static async Task<(Guid Id, string DocNo)?> FindPostedAsync(NpgsqlConnection conn, Guid companyId, string source, string key, string value, CancellationToken ct, NpgsqlTransaction? tx = null)
        => await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo)?>(new CommandDefinition(
            """
SELECT id, doc_no FROM doc WHERE company_id = @CompanyId AND doc_type = 'JV' AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
  AND extra->>'source' = @Source AND extra->>@Key = @Value ORDER BY updated_at DESC LIMIT 1
""", new { CompanyId = companyId, Source = source, Key = key, Value = value }, tx, cancellationToken: ct));

    /// <summary>
    /// Is the voucher in the CANCELLED status? False when it is not, or when it does not exist.
    /// </summary>
    internal static async Task<bool> IsCancelledAsync(NpgsqlConnection conn, Guid docId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT status = 'CANCELLED' FROM doc WHERE id = @Id", new { Id = docId }, cancellationToken: ct));

    /// <summary>
    /// The period-lock rule as a pure pre-check, so a generator can refuse a
    /// locked date BEFORE drafting anything. Null when unlocked.
    /// </summary>
    internal static async Task<string?> BooksLockMessageAsync(NpgsqlConnection conn, Guid companyId, DateOnly date, CancellationToken ct)
    {
        // The books-lock setting is read here, not through the posting engine, so a generator can
        // refuse a locked date before anything is drafted.
        var posting = await AppSettingsApi.LoadPostingControlsAsync(conn, null, companyId, ct);
        var lockedUpTo = posting.BooksLockedUpTo;
        // The lock date is inclusive: a voucher dated on the lock date itself is refused. A lock
        // value that does not parse as yyyy-MM-dd is treated as unlocked.
        if (lockedUpTo != null && DateOnly.TryParseExact(lockedUpTo, "yyyy-MM-dd", out var lockDate) && date <= lockDate)
            return $"The books are locked up to {lockedUpTo}; {date:yyyy-MM-dd} is inside the locked period.";
        return null;
    }

    /// <summary>The posting account for a journal line: it must exist, be active and not a group.</summary>
    internal static async Task<(string Code, string Root)?> PostingAccountAsync(NpgsqlConnection conn, Guid companyId, string code, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<(string Code, string Root)?>(new CommandDefinition(
            """
SELECT code, root FROM account
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted AND NOT is_group
""", new { CompanyId = companyId, Code = code }, cancellationToken: ct));

    /// <summary>
    /// Resolve a bank account by MASTER CODE to its bank-ledger GL posting code. A plain GL
    /// account code is also accepted as a fallback - with no bank id attached.
    /// </summary>
    internal static async Task<(Guid? Id, string GlCode)?> ResolveBankAsync(NpgsqlConnection conn, Guid companyId, string code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // The code is upper-cased so it matches the upper() comparisons in both queries. Codes are
        // therefore case-insensitive for bank masters and for the GL fallback alike.
        code = code.Trim().ToUpperInvariant();

        var bank = await conn.QuerySingleOrDefaultAsync<(Guid Id, string GlCode)?>(new CommandDefinition(
            """
SELECT b.id, a.code FROM bank_account b
JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id
WHERE b.company_id = @CompanyId AND upper(b.code) = @Code AND b.is_active AND NOT b.is_deleted
  AND a.is_active AND NOT a.is_deleted AND NOT a.is_group
""", new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        // A bank master takes precedence over a GL account with the same code. Its ledger must be
        // an active, non-group account in the same company, or the bank does not resolve.
        if (bank is { } b) return (b.Id, b.GlCode);

        var glOnly = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT code FROM account WHERE company_id = @CompanyId AND upper(code) = @Code AND is_active AND NOT is_deleted AND NOT is_group",
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        // The fallback returns no bank id, so callers cannot tie the line to a bank master. A
        // blank code or an unknown code yields null.
        return glOnly is null ? null : (null, glOnly);
    }

    /// <summary>
    /// Resolves the base currency and its decimal places, with AED and 2 as defaults. Unlike the
    /// drafting path, a code that is not three letters is kept as it is.
    /// </summary>
    internal static async Task<(string Code, int Decimals)> BaseCurrencyAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));
        code = string.IsNullOrWhiteSpace(code) ? "AED" : code.Trim().ToUpperInvariant();
        // The currency lookup is not scoped by company, and the first undeleted match by code is
        // used.
        var decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE upper(code) = @Code AND NOT is_deleted LIMIT 1", new { Code = code }, cancellationToken: ct));
        return (code, MoneyMath.NormalizeDecimals(decimals ?? 2));
    }

    /// <summary>
    /// A BRANCH edge cannot settle cards or post commission. Returns the 409
    /// to send, or null when this edge may post.
    /// </summary>
    internal static IResult? BranchEdgeGuard(IConfiguration cfg)
        => string.Equals(cfg["Talroria:EdgeRole"], "BRANCH", StringComparison.OrdinalIgnoreCase)
            ? Conflict("BRANCH_EDGE_READ_ONLY", "This is a branch Edge. Card settlements and sales commission are posted on the main (head office) Edge only; here they are read-only.")
            : null;

    /// <summary>
    /// This uses the same role test as BranchEdgeGuard, for callers that need a plain flag instead
    /// of an HTTP result.
    /// </summary>
    internal static bool IsBranchEdge(IConfiguration cfg)
        => string.Equals(cfg["Talroria:EdgeRole"], "BRANCH", StringComparison.OrdinalIgnoreCase);
}
