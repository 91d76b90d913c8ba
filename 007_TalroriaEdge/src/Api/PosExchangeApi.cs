/*
 * Serves the till's receipt endpoints: looking up a posted POS receipt with what is still
 * returnable, recording a reprint, building a plain-text share message and e-mailing the receipt
 * as a PDF. Lookup, share and e-mail all go through LoadReceiptAsync, which reads the head, lines
 * and payments and subtracts quantities already returned on posted SR documents. Share and e-mail
 * then format that DTO with BuildReceiptText. Every handler shown checks the PosSales feature gate
 * first and refuses a document whose status is not SUBMITTED or AMENDED. Reprint takes a
 * transaction-scoped advisory lock per receipt and merges its counter into the document's extra
 * JSON through StampAsync. The helpers near the end read a status, ApiError or PosSaleResult out
 * of an IResult and build the 503 EXCHANGE_INCOMPLETE response.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The retail return/exchange leg of the till, plus the receipt actions the UI carries: counter lookup, reprint, the
/// WhatsApp share message and a PDF e-mail.<para/>
/// <b>Exchange</b> is ONE call that is TWO real documents: an <c>SR</c> (POS return) against the original
/// <c>POS</c> posts first, then a normal sale collects what is due. If the return posts and the settlement then
/// fails, the API reports the exchange as incomplete and names the return that was posted.
/// </summary>
public static partial class PosExchangeApi
{
    /// <summary>
    /// Web defaults; here they only serialize the string dictionary StampAsync merges into
    /// doc.extra.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions WebJson =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// The paths are relative, so any prefix such as an API version comes from the builder passed
    /// in.
    /// </summary>
    public static void MapTalroriaPosExchange(this IEndpointRouteBuilder api)
    {
        // docNo and id bind from the query string; either one alone is enough.
        api.MapGet("pos/receipts/lookup", LookupAsync);
        api.MapPost("pos/exchanges", ExchangeAsync);
        api.MapPost("pos/receipts/{id:guid}/reprint", ReprintAsync);
        api.MapGet("pos/receipts/{id:guid}/share", ShareAsync);
        api.MapPost("pos/receipts/{id:guid}/email", EmailAsync);
    }

    // =========================================================================================================== LOOKUP

    /// <summary>Lookup is by doc_no (case-insensitive) and an exact internal id is also accepted. The answer is a
    /// <see cref="PosReceiptDto"/> that carries per line what is still returnable.</summary>
    public static async Task<IResult> LookupAsync(
        string? docNo, Guid? id,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The gate runs before any scope or database work, so a company without the feature gets
        // the gate's own result and nothing is read.
        if (ApiErrors.FeatureGate(ent, Feature.PosSales) is { } blocked) return blocked;

        // A blank or whitespace docNo is treated as absent. If both docNo and id are given, the
        // head query accepts a doc matching either one.
        var no = docNo?.Trim();
        if (id == null && string.IsNullOrWhiteSpace(no))
            return ApiErrors.Validation("docNo (or id) is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Null when no POS doc of this company matches; an SR return never matches because the
        // head query filters on doc_type 'POS'.
        var loaded = await LoadReceiptAsync(conn, companyId, id, no, ct);
        if (loaded == null) return ApiErrors.NotFound($"POS receipt '{no ?? id!.ToString()}' was not found.");
        var (head, receipt) = loaded.Value;

        // Any status other than SUBMITTED or AMENDED is refused before the branch check runs.
        if (head.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"POS receipt {head.DocNo} is {head.Status}; only a posted receipt can be used here.");
        // A counter user assigned to branch A must not pull branch B's receipt.
        if (head.BranchId is { } branch && actor != null && !actor.CanUseBranch(branch))
            return Results.Json(new ApiError("PERMISSION_DENIED",
                "This user is not assigned to this receipt's branch."), statusCode: 403);

        // The DTO goes out as built, including the per-line quantity still returnable.
        return Results.Ok(receipt);
    }

    // ============================================================================================================= REPRINT

    /// <summary>Recording the reprint is what makes a cashier's second print distinguishable as an abuse control, so
    /// it writes an audit row and counts it on the receipt itself.</summary>
    public static async Task<IResult> ReprintAsync(
        Guid id, PosReprintRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PosSales) is { } blocked) return blocked;

        // After trimming, fewer than 3 characters is refused: "  ok " becomes "ok" (2) and fails.
        // A 250-character reason is cut to its first 200.
        var reason = req?.Reason?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(reason) || reason.Length < 3)
            return ApiErrors.Validation("a reason is required to reprint a receipt.");
        if (reason.Length > 200) reason = reason[..200];

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Reprints of the same receipt take turns from the read below until the stamp is saved.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // pg_advisory_xact_lock waits for any other transaction holding the same key and is
        // released on commit or rollback. hashtext maps the uuid's text to an integer key, so two
        // different receipts can share a key and merely wait for each other.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext(@Id::text))", new { Id = id }, tx, cancellationToken: ct));

        // Read inside the transaction, after the lock, so a concurrent reprint of the same receipt
        // sees the count the previous one stored.
        var doc = await conn.QuerySingleOrDefaultAsync<(string DocNo, string DocType, string Status, string? Extra)?>(
            new CommandDefinition("""
SELECT doc_no, doc_type, status, extra::text
FROM doc
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""", new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));

        // Each early return disposes the uncommitted transaction, which rolls it back and releases
        // the lock.
        if (doc is null) return ApiErrors.NotFound($"Receipt {id} not found.");
        // Unlike lookup, share and e-mail, which load only POS documents, reprint also accepts SR
        // returns.
        if (doc.Value.DocType is not ("POS" or "SR"))
            return ApiErrors.Validation("only POS receipts and POS returns can be reprinted here.");
        if (doc.Value.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"{doc.Value.DocNo} is {doc.Value.Status}; only a posted receipt can be reprinted.");

        // A receipt never reprinted before gets count 1.
        var count = 1;
        try
        {
            // A null or blank extra is parsed as an empty object, so the property lookup below
            // simply finds nothing.
            using var extra = System.Text.Json.JsonDocument.Parse(
                string.IsNullOrWhiteSpace(doc.Value.Extra) ? "{}" : doc.Value.Extra!);
            // StampAsync writes every value as a JSON string, so the counter is read with
            // GetString and parsed invariantly: a stored "2" gives count 3. A missing or
            // non-numeric value leaves count at 1.
            if (extra.RootElement.TryGetProperty("reprintCount", out var existing)
                && int.TryParse(existing.GetString(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
                count = n + 1;
        }
        catch (System.Text.Json.JsonException)
        {
            /* A corrupt historical extra must not block a reprint; count from 1. */
        }

        // Round-trip "O" format in UTC; the same string is stored in the stamp and returned to the
        // caller.
        var stampedAt = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        // The four keys overwrite earlier ones of the same name, so only the latest reason, time
        // and user survive while the count keeps growing.
        await StampAsync(db, companyId, userId, id, new()
        {
            ["reprintCount"] = count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["lastReprintReason"] = reason,
            ["lastReprintAt"] = stampedAt,
            ["lastReprintBy"] = userId.ToString()
        }, ct);
        // Committed with CancellationToken.None so a cancelled request cannot abort the commit
        // once the stamp has been written.
        await tx.CommitAsync(CancellationToken.None);

        // The audit row is written after the commit; terminal comes straight from the request and
        // may be null.
        await audit.WriteAsync("pos.receipt.reprint", "doc", id,
            new { doc.Value.DocNo, reason, terminal = req?.Terminal, count }, CancellationToken.None);

        return Results.Ok(new PosReprintResult(doc.Value.DocNo!, count, stampedAt));
    }

    // ============================================================================================================== SHARE

    /// <summary>Builds the exact text a cashier can paste into a WhatsApp chat — the receipt rendered as plain lines,
    /// plus the GET path that streams the PDF. Refused for an unposted document: share what the ledger agrees
    /// with.</summary>
    public static async Task<IResult> ShareAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PosSales) is { } blocked) return blocked;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Loaded by id only; docNo is passed as null so the doc_no branch of the query cannot
        // match.
        var loaded = await LoadReceiptAsync(conn, companyId, id, null, ct);
        if (loaded is null) return ApiErrors.NotFound($"Receipt {id} not found.");
        var (doc, dto) = loaded.Value;

        if (doc.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"{doc.DocNo} is {doc.Status}; only a posted receipt can be shared.");

        // The company's decimal places decide how many digits every amount in the message shows.
        var money = await PosApi.CompanyMoneyAsync(conn, companyId, ct);
        // If the company row is missing, the name becomes "" and the TRN null, so BuildReceiptText
        // skips both header lines.
        var co = await conn.QuerySingleOrDefaultAsync<(string? Name, string? Trn)?>(new CommandDefinition(
            "SELECT name, trn FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, cancellationToken: ct));
        // Without a party on the receipt, both contact fields below come out null.
        var party = doc.PartyId is { } pid
            ? await conn.QuerySingleOrDefaultAsync<(string? Phone, string? Email)?>(new CommandDefinition(
                "SELECT phone, email FROM party WHERE id = @Id", new { Id = pid }, cancellationToken: ct))
            : null;

        var message = BuildReceiptText(dto, co?.Name ?? "", co?.Trn, money.Decimals);
        // Gives "Receipt {doc no} - {company name}", or just "Receipt {doc no}" when the company
        // has no name.
        var subject = $"Receipt {dto.DocNo}" + (string.IsNullOrWhiteSpace(co?.Name) ? "" : $" - {co!.Value.Name}");

        // Blank phone or e-mail becomes null rather than an empty string. The last value is a
        // relative path to the generic document PDF route for this doc id.
        return Results.Ok(new PosReceiptShareDto(
            dto.DocId, dto.DocNo, subject, message,
            string.IsNullOrWhiteSpace(party?.Phone) ? null : party!.Value.Phone!.Trim(),
            string.IsNullOrWhiteSpace(party?.Email) ? null : party!.Value.Email!.Trim(),
            $"/api/v1/docs/{dto.DocId}/pdf"));
    }

    /// <summary>
    /// Plain-text receipt for a share message — not the PDF, and not HTML in a message box. Kept to a fixed,
    /// terse shape because a till pastes it as-is.
    /// </summary>
    internal static string BuildReceiptText(PosReceiptDto r, string company, string? trn, int decimals)
    {
        // Invariant culture with a fixed digit count: with decimals 2, 12.5 prints "12.50"; with
        // 3, "12.500"; the separator is always a period.
        string M(decimal n) => n.ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(company)) sb.AppendLine(company);
        if (!string.IsNullOrWhiteSpace(trn)) sb.AppendLine($"TRN {trn}");
        sb.AppendLine($"Receipt {r.DocNo}");
        sb.AppendLine(r.Date);
        // The registered party's name wins over the walk-in customerName kept in extra; if both
        // are blank no Customer line is written.
        var who = !string.IsNullOrWhiteSpace(r.PartyName) ? r.PartyName
                 : !string.IsNullOrWhiteSpace(r.CustomerName) ? r.CustomerName : null;
        if (who != null) sb.AppendLine($"Customer: {who}");
        sb.AppendLine("--------------------");
        // Qty is the sold quantity in the line's own unit, not the returnable one. "0.####" drops
        // trailing zeros: 2 prints "2", 1.5 prints "1.5", 0.33333 prints "0.3333".
        foreach (var l in r.Lines)
            sb.AppendLine($"{l.Qty.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} x {l.Name} = {M(l.LineTotal)}");
        sb.AppendLine("--------------------");
        sb.AppendLine($"Subtotal (excl. VAT): {M(r.Subtotal)}");
        sb.AppendLine($"VAT: {M(r.VatTotal)}");
        sb.AppendLine($"TOTAL {r.Currency}: {M(r.GrandTotal)}");
        // One line per payment row, in the doc_payment id order LoadReceiptAsync returned.
        foreach (var p in r.Payments)
            sb.AppendLine($"Paid ({p.Mode}): {M(p.Amount)}");

        // Written only when the receipt names a return and that SR's total was found. Example:
        // GrandTotal 100, credit 30, decimals 2 gives "Net paid: 70.00".
        if (!string.IsNullOrWhiteSpace(r.ExchangeReturnDocNo) && r.ExchangeReturnTotal is { } credit)
        {
            sb.AppendLine($"Includes credit {M(credit)} from returned goods ({r.ExchangeReturnDocNo})");
            sb.AppendLine($"Net paid: {M(r.GrandTotal - credit)}");
        }

        sb.AppendLine("Thank you.");
        // TrimEnd drops the newline the last AppendLine added, so the pasted text ends on "Thank
        // you.".
        return sb.ToString().TrimEnd();
    }

    // ============================================================================================================== EMAIL

    /// <summary>Renders the receipt to a PDF, queues a share_log row with that file attached and dispatches it as an
    /// e-mail.</summary>
    public static async Task<IResult> EmailAsync(
        Guid id, PosReceiptEmailRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        SmtpSecretStore secrets, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.PosSales) is { } blocked) return blocked;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var loaded = await LoadReceiptAsync(conn, companyId, id, null, ct);
        if (loaded is null) return ApiErrors.NotFound($"Receipt {id} not found.");
        var (doc, dto) = loaded.Value;

        if (doc.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"{doc.DocNo} is {doc.Status}; only a posted receipt can be e-mailed.");

        // An explicit To wins; a blank one falls back to the customer's party e-mail, trimmed.
        var to = req?.To?.Trim();
        if (string.IsNullOrWhiteSpace(to) && doc.PartyId is { } pid)
            to = (await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition("SELECT email FROM party WHERE id = @Id", new { Id = pid }, cancellationToken: ct)))?.Trim();
        // The only checks are that an '@' is present and the length is at most 254, so "a@b"
        // passes.
        if (string.IsNullOrWhiteSpace(to) || !to.Contains('@') || to.Length > 254)
            return ApiErrors.Validation("a valid e-mail address is required (the receipt has no customer e-mail on file).");

        var money = await PosApi.CompanyMoneyAsync(conn, companyId, ct);
        var co = await conn.QuerySingleOrDefaultAsync<(string? Name, string? Trn)?>(new CommandDefinition(
            "SELECT name, trn FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, cancellationToken: ct));
        // The body is the same plain text the share endpoint returns.
        var body = BuildReceiptText(dto, co?.Name ?? "", co?.Trn, money.Decimals);
        var subject = $"Receipt {dto.DocNo}" + (string.IsNullOrWhiteSpace(co?.Name) ? "" : $" - {co!.Value.Name}");

        // Render once and attach that one file.
        var attachment = await SharingApi.WriteDocumentPdfByIdAsync(conn, companyId, id, ct);

        // The row is written as QUEUED with the doc type as report_key and no transaction, then
        // handed to the dispatcher under the id it returns.
        var shareId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO share_log
  (company_id, event_type, entity_type, entity_id, report_key, channel, to_address,
   subject, body, attachment_path, status, created_by, updated_by)
VALUES
  (@CompanyId, 'POS_RECEIPT_EMAIL', 'DOC', @DocId, @DocType, 'EMAIL', @To,
   @Subject, @Body, @Attachment, 'QUEUED', @UserId, @UserId)
RETURNING id
""", new
        {
            CompanyId = companyId,
            DocId = id,
            doc.DocType,
            To = to,
            Subject = subject,
            Body = body,
            Attachment = attachment,
            UserId = userId
        }, cancellationToken: ct));

        // The endpoint returns whatever result DispatchEmailAsync produces for that share_log row.
        return await SharingApi.DispatchEmailAsync(conn, companyId, userId,
            new ShareLogDto(shareId, "POS_RECEIPT_EMAIL", "EMAIL", to, "QUEUED",
                subject, body, attachment, null, null, 0, null), secrets, ct);
    }

    // ================================================================================================== shared bits

    /// <summary>One receipt's head + lines + payments. Each line's qty carried alongside is what is still returnable
    /// after earlier returns against the SAME receipt, so a till can tell the customer what is still available to
    /// return.</summary>
    private static async Task<(ReceiptHead Head, PosReceiptDto Dto)?> LoadReceiptAsync(
        NpgsqlConnection conn, Guid companyId, Guid? id, string? docNo, CancellationToken ct)
    {
        // Matches by exact id or by doc_no with both sides upper-cased, so "pos-1" finds "POS-1".
        // PostedAt falls back to updated_at when posted_at is null, and dates come back as text.
        var head = await conn.QuerySingleOrDefaultAsync<ReceiptHead?>(
            new CommandDefinition("""
SELECT d.id AS Id, d.branch_id AS BranchId, d.party_id AS PartyId, d.doc_no AS DocNo, d.doc_type AS DocType,
       d.status AS Status, d.doc_date::text AS Date, COALESCE(d.posted_at, d.updated_at)::text AS PostedAt,
       d.currency AS Currency, d.taxable AS Taxable, d.vat_total AS VatTotal, d.grand_total AS GrandTotal,
       d.extra->>'terminal' AS Terminal, d.extra->>'shiftId' AS ShiftId,
       d.extra->>'customerName' AS CustomerName, p.code AS PartyCode, p.name AS PartyName,
       d.extra->>'exchangeReturnDocNo' AS ExchangeReturnDocNo
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
WHERE d.company_id = @CompanyId AND d.doc_type = 'POS' AND NOT d.is_deleted
  AND ((@Id::uuid IS NOT NULL AND d.id = @Id) OR (@DocNo::text IS NOT NULL AND upper(d.doc_no) = upper(@DocNo)))
LIMIT 1
""", new { CompanyId = companyId, Id = id, DocNo = docNo }, cancellationToken: ct));
        // No matching POS head means no lines or payments are read.
        if (head == null) return null;

        // Name falls back to the item name when the line description is null or empty, and a null
        // factor counts as 1. The line_no order fixes which lines receive the remaining returnable
        // quantity first below.
        var rows = (await conn.QueryAsync<ReceiptLineRow>(
                new CommandDefinition("""
SELECT dl.item_id AS ItemId, i.code AS ItemCode, COALESCE(NULLIF(dl.description, ''), i.name) AS Name,
       COALESCE(u.code, '') AS UomCode, dl.qty AS Qty, COALESCE(dl.factor, 1) AS Factor,
       dl.rate AS Rate, dl.disc_pct AS DiscPct, COALESCE(t.code, '') AS TaxCode,
       COALESCE(t.rate, 0) AS TaxRate, dl.vat_amt AS VatAmt, dl.line_total AS LineTotal
FROM doc_line dl
JOIN item i ON i.id = dl.item_id
LEFT JOIN uom u ON u.id = dl.uom_id
LEFT JOIN tax_code t ON t.id = dl.tax_code_id
WHERE dl.doc_id = @DocId AND NOT dl.is_deleted
ORDER BY dl.line_no
""", new { DocId = head.Id }, cancellationToken: ct)))
            .AsList();

        // Base-unit quantity (qty × factor) already returned per item, counting only undeleted
        // SUBMITTED or AMENDED SR documents whose ref_doc_id is this receipt.
        var exchanged = (await conn.QueryAsync<(Guid ItemId, decimal Qty)>(
                new CommandDefinition("""
SELECT dl.item_id, SUM(dl.qty * COALESCE(dl.factor, 1))
FROM doc d
JOIN doc_line dl ON dl.doc_id = d.id AND NOT dl.is_deleted
WHERE d.company_id = @CompanyId AND d.doc_type = 'SR' AND d.ref_doc_id = @DocId
  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
GROUP BY dl.item_id
""", new { CompanyId = companyId, DocId = head.Id }, cancellationToken: ct)))
            .ToDictionary(r => r.ItemId, r => r.Qty);

        // Per-line returnable = sold - already returned, in BASE units.
        var soldableByLine = rows.GroupBy(r => r.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Qty * r.Factor));
        // Clamped at zero, so an item returned beyond what was sold shows nothing left. Sold 15
        // base units, returned 14: remaining 1.
        var remaining = soldableByLine
            .ToDictionary(kv => kv.Key,
                kv => Math.Max(0, kv.Value - (exchanged.TryGetValue(kv.Key, out var done) ? done : 0m)));

        var lines = new List<PosReceiptLineDto>();
        // The item's remaining quantity is handed out in line order. With the example above, a
        // first line of 2 × factor 6 (12 base) takes min(12, 1) = 1 and a second line of 3 ×
        // factor 1 gets 0.
        foreach (var r in rows)
        {
            var baseQty = r.Qty * r.Factor;
            // remaining always has this key because it was built from these same rows.
            var returnable = Math.Min(baseQty, remaining[r.ItemId]);
            remaining[r.ItemId] -= returnable;
            // Converts back into the line's unit: 1 base unit on a factor-6 line is 1/6 before
            // MoneyMath.Round4. A zero factor yields 0 rather than dividing.
            var exchangedQty = r.Factor == 0 ? 0 : MoneyMath.Round4(returnable / r.Factor);
            lines.Add(new PosReceiptLineDto(r.ItemCode, r.Name, r.UomCode, r.Qty, exchangedQty, r.Rate,
                r.DiscPct, r.TaxCode, r.TaxRate, r.VatAmt, r.LineTotal));
        }

        // Mode falls back to the raw dp.mode text when no payment_mode row is linked.
        var payments = (await conn.QueryAsync<PosReceiptPaymentDto>(
                new CommandDefinition("""
SELECT COALESCE(pm.name, dp.mode) AS Mode, pm.code AS ModeCode, dp.amount AS Amount, dp.ref_no AS Ref
FROM doc_payment dp
LEFT JOIN payment_mode pm ON pm.id = dp.mode_id
WHERE dp.doc_id = @DocId AND NOT dp.is_deleted
ORDER BY dp.id
""", new { DocId = head.Id }, cancellationToken: ct)))
            .AsList();

        var money = await PosApi.CompanyMoneyAsync(conn, companyId, ct);
        // The credit the return part earned is read off the paired SR doc rather than off this receipt's own payments.
        decimal? refund = null;
        // The credit is looked up by the SR's doc_no; if no such SR exists the scalar is null and
        // the DTO carries no credit.
        if (!string.IsNullOrWhiteSpace(head.ExchangeReturnDocNo))
            refund = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition("""
SELECT grand_total FROM doc WHERE company_id = @CompanyId AND doc_type = 'SR' AND doc_no = @DocNo AND NOT is_deleted
""", new { CompanyId = companyId, DocNo = head.ExchangeReturnDocNo }, cancellationToken: ct));

        // Head totals and the credit are rounded to company money, while line amounts are passed
        // through as stored.
        var dto = new PosReceiptDto(head.Id, head.DocNo, head.Status, head.Date, head.PostedAt, head.Currency,
            head.Terminal, head.ShiftId, head.PartyCode, head.PartyName, head.CustomerName,
            money.Round(head.Taxable), money.Round(head.VatTotal), money.Round(head.GrandTotal), lines, payments,
            head.ExchangeReturnDocNo, refund is { } credit ? money.Round(credit) : null);
        return (head, dto);
    }

    /// <summary>
    /// Opens its own connection from the data source. jsonb || merges at top level, so keys in the
    /// dictionary overwrite same-named keys and every other key in extra is kept; a null extra
    /// starts from an empty object. A wrong id or company updates no row.
    /// </summary>
    private static async Task StampAsync(NpgsqlDataSource db, Guid companyId, Guid userId, Guid docId,
        Dictionary<string, string> keys, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // Merges the keys into doc.extra rather than replacing it.
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc
SET extra = COALESCE(extra, '{}'::jsonb) || @Extra::jsonb, updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId
""", new
        {
            Id = docId,
            CompanyId = companyId,
            UserId = userId,
            Extra = JsonSerializer.Serialize(keys, WebJson)
        }, cancellationToken: ct));
    }

    /// <summary>
    /// True only when the result carries a PosSaleResult value, as a successful sale's Ok result
    /// does; otherwise posted is left null.
    /// </summary>
    private static bool TryPosted(IResult result, out PosSaleResult posted)
    {
        if (result is IValueHttpResult { Value: PosSaleResult p }) { posted = p; return true; }
        posted = null!;
        return false;
    }

    /// <summary>
    /// A result that exposes no status code counts as 500, and one whose StatusCode is null counts
    /// as 200. The error is set only when the result's value is an ApiError.
    /// </summary>
    private static (int Status, ApiError? Error) Describe(IResult result) =>
        (result is IStatusCodeHttpResult s ? s.StatusCode ?? 200 : 500,
         (result as IValueHttpResult)?.Value as ApiError);

    /// <summary>True when the refusal is definite: the request was rejected outright and repeating it cannot
    /// succeed.</summary>
    private static bool IsDefiniteRefusal(int status, ApiError? error) =>
        status is 400 or 402 or 403 or 422 ||
        (status == 409 && error != null && Definite409.Contains(error.Code));

    /// <summary>
    /// Ordinal, so codes must match case exactly. IsDefiniteRefusal treats 400, 402, 403 and 422 as
    /// definite on their own, but a 409 only when its code is listed: 409 with "SHIFT_CLOSED" is
    /// definite, 409 with any other code or with no ApiError is not.
    /// </summary>
    private static readonly HashSet<string> Definite409 = new(StringComparer.Ordinal)
    {
        // Retrying into a closed period / a filed VAT return / a shift or day already closed cannot
        // succeed however often it is repeated.
        "PERIOD_CLOSED", "PERIOD_FILED", "DOC_STATE", "CHAIN_CHILDREN",
        "SHIFT_CLOSED", "DAY_ALREADY_CLOSED",
        // Same idempotency key, different basket: the caller must pick a fresh reference, never retry.
        "DOC_IDEMPOTENCY_CONFLICT"
    };

    /// <summary>
    /// Built as a 503 with code EXCHANGE_INCOMPLETE; the message names the posted return and what
    /// did not happen after it.
    /// </summary>
    private static IResult Incomplete(string returnDocNo, string what) =>
        Results.Json(new ApiError("EXCHANGE_INCOMPLETE",
            $"Return {returnDocNo} is posted but {what}. Retry the same exchange to finish it; nothing will be posted twice."),
            statusCode: 503);

    /// <summary>
    /// Dapper fills this by the column aliases of the head query in LoadReceiptAsync; Date and
    /// PostedAt arrive already cast to text.
    /// </summary>
    private sealed class ReceiptHead
    {
        public Guid Id { get; set; }
        public Guid? BranchId { get; set; }
        public Guid? PartyId { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public string Date { get; set; } = "";
        public string PostedAt { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal GrandTotal { get; set; }
        public string? Terminal { get; set; }
        public string? ShiftId { get; set; }
        public string? CustomerName { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string? ExchangeReturnDocNo { get; set; }
    }

    /// <summary>
    /// One doc_line row as read by LoadReceiptAsync; Factor converts Qty to base units and is 1
    /// when the line stored none.
    /// </summary>
    private sealed class ReceiptLineRow
    {
        public Guid ItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string Name { get; set; } = "";
        public string UomCode { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal Factor { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public string TaxCode { get; set; } = "";
        public decimal TaxRate { get; set; }
        public decimal VatAmt { get; set; }
        public decimal LineTotal { get; set; }
    }
}
