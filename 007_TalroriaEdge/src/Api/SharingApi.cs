/*
 * Sends operational documents, garage estimates, checklists and sales-invoice notices to customers
 * by e-mail or WhatsApp, and records each send it queues as a row in share_log. Most entry points
 * check the feature, branch and permission gates first. They then render a PDF into a per-company
 * folder, insert a QUEUED row and pass it to a channel dispatcher, which moves the row to SENT or
 * FAILED or leaves it QUEUED. A WhatsApp Desktop send only builds and stores a wa.me link, while
 * e-mail goes out through the company's SMTP settings and saved password. PDFs come from a
 * built-in layout, then a stored print template, then a plain text page, and the share folder is
 * pruned of old files each time it is resolved.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;
using Microsoft.AspNetCore.Mvc;
using System.Net.Mail;
using System.Text.RegularExpressions;
using GarageDocPrint = Talroria.Edge.Printing.GarageDocPrint;
using GarageEstimatePrint = Talroria.Edge.Printing.GarageEstimatePrint;
using GarageEstimatesApi = Talroria.Edge.Api.Garage.GarageEstimatesApi;
using GarageInsurancePrint = Talroria.Edge.Printing.GarageInsurancePrint;
using GarageChecklistReader = Talroria.Edge.Data.Garage.GarageChecklistReader;
using GaragePhone = Talroria.Edge.Api.Garage.GaragePhone;

namespace Talroria.Edge.Api;

public static partial class SharingApi
{
    /// <summary>
    /// Upper bound on a phone number typed by the operator.
    /// </summary>
    private const int MaxTypedNumberChars = 40;


    /// <summary>
    /// Registers the four routes relative to the given builder; the estimate and checklist share
    /// methods further down are not mapped here.
    /// </summary>
    public static void MapTalroriaSharing(this IEndpointRouteBuilder api)
    {
        api.MapGet("sharing/logs", ListAsync);
        // The {id:guid} constraint makes a segment that is not a GUID fail route matching instead
        // of reaching the handler.
        api.MapPost("sharing/logs/{id:guid}/dispatch", DispatchAsync);
        api.MapPost("sharing/docs/{id:guid}/whatsapp", ShareDocumentWhatsAppAsync);
        api.MapGet("sharing/docs/{id:guid}/pdf", DocumentPdfAsync);
    }

    /// <summary>
    /// Maps a document type code to the licensed feature that gates sharing it; any code not listed
    /// falls back to CoreAccounting.
    /// </summary>
    private static Feature FeatureFor(string docType) => docType switch
    {
        "SQ" or "SO" or "DN" or "SI" or "SR" or "PFI" => Feature.Invoicing,
        "POS" => Feature.PosLite,
        "PO" or "PI" or "PR" or "GRN" or "LCV" => Feature.Purchase,
        "WRJ" or "STN" or "ADJ" or "IMR" or "REPACK" => Feature.Inventory,
        "JC" or "AWV" => Feature.Garage,
        _ => Feature.CoreAccounting,
    };

    /// <summary>
    /// Queues INVOICE_SUBMIT shares for a sales invoice when the company's sharing settings enable
    /// that event, and returns how many share_log rows were actually inserted. It returns 0 and
    /// writes nothing when the event is off, the document is not a live SUBMITTED or AMENDED SI of
    /// this company, or no recipient is found. Rows are only queued here, never dispatched.
    /// </summary>
    public static async Task<int> QueueInvoiceSubmitIfEnabledAsync(Guid docId, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var settings = await LoadSharingSettingsAsync(conn, companyId, ct);
        // Only the first enabled INVOICE_SUBMIT event is used; a null Events list counts as no
        // event.
        var ev = settings.Events?
            .FirstOrDefault(e => e.EventType == "INVOICE_SUBMIT" && e.Enabled);
        if (ev is null) return 0;

        // The LEFT JOIN keeps invoices without a party; the party e-mail is coalesced to empty so
        // the fallback check below sees no address.
        var invoice = await conn.QuerySingleOrDefaultAsync<InvoiceShareRow>(new CommandDefinition("""
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_date::text AS Date,
                   c.name AS CompanyName, COALESCE(c.trn, '') AS CompanyTrn,
                   p.code AS PartyCode, p.name AS PartyName,
                   COALESCE(p.email, '') AS PartyEmail, p.mobile AS PartyMobile, p.phone AS PartyPhoneRaw,
                   d.currency AS Currency, ROUND(d.taxable, 2) AS Taxable,
                   ROUND(d.vat_total, 2) AS VatTotal, ROUND(d.grand_total, 2) AS GrandTotal
            FROM doc d
            JOIN company c ON c.id = d.company_id
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.id = @DocId AND d.company_id = @CompanyId
              AND d.doc_type = 'SI' AND d.status IN ('SUBMITTED','AMENDED')
              AND NOT d.is_deleted
            """, new { DocId = docId, CompanyId = companyId }, cancellationToken: ct));
        if (invoice is null) return 0;

        // Configured addresses win; the party's own e-mail is used only when none are configured.
        var emails = SplitRecipients(ev.EmailTo).ToList();
        if (emails.Count == 0 && !string.IsNullOrWhiteSpace(invoice.PartyEmail))
            emails.Add(invoice.PartyEmail);

        // Configured numbers are normalised against the company's dialling
        // code. Without any, the customer's mobile is used first (a WhatsApp
        // target), the landline as the fallback.
        var dialCode = await CompanyDialCodeAsync(conn, companyId, ct);

        // Where Normalize gives null, the configured text is kept unchanged, and Distinct then
        // queues one row when two entries end up as the same string.
        var phones = SplitRecipients(ev.WhatsAppTo)
            .Select(p => Garage.GaragePhone.Normalize(p, dialCode) ?? p)
            .Distinct(StringComparer.Ordinal).ToList();
        if (phones.Count == 0 && GaragePhone.Preferred(
                invoice.PartyMobile, invoice.PartyPhoneRaw, dialCode) is { } mobile )
            phones.Add(mobile);

        if (emails.Count == 0 && phones.Count == 0) return 0;

        var subject = "Invoice " + invoice.DocNo;
        // Invariant formatting always prints a '.' decimal point and two places, e.g. a total of
        // 1250 prints as 'Total AED 1250.00'.
        var body = FormattableString.Invariant(
            $"Invoice {invoice.DocNo} for {invoice.PartyName} is ready. Total {invoice.Currency} {invoice.GrandTotal:0.00}.");
        // The PDF is rendered once and its path is stored on every row, for e-mail and WhatsApp
        // alike; it is written even when every insert below turns out to be a duplicate.
        var attachmentPath = await WriteInvoicePdfAsync(conn, companyId, invoice, ct);
        var queued = 0;

        // Each insert returns 1, or 0 when a matching live row already exists, so queued counts
        // only new rows.
        foreach (var to in emails)
            queued += await InsertShareLogAsync(conn, companyId, userId, docId, "EMAIL", to, subject, body, attachmentPath, ct);
        // ApiEnabled picks one WhatsApp channel for every phone row of this run.
        var whatsAppChannel = ev.ApiEnabled ? "WHATSAPP_API" : "WHATSAPP_DESKTOP";
        foreach (var to in phones)
            queued += await InsertShareLogAsync(conn, companyId, userId, docId, whatsAppChannel, to, subject, body, attachmentPath, ct);
        return queued;
    }

    /// <summary>
    /// Lists the company's share_log rows, most recently updated first, together with totals per
    /// status.
    /// </summary>
    public static async Task<IResult> ListAsync(
        [FromQuery] string? status, [FromQuery] int? limit,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.CoreAccounting);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        // Status is trimmed and upper-cased before matching, e.g. ' sent ' becomes SENT; an empty
        // value means every status.
        var normalizedStatus = (status ?? "").Trim().ToUpperInvariant();
        if (normalizedStatus.Length > 0 &&
            normalizedStatus is not ("QUEUED" or "SENT" or "FAILED" or "CANCELLED"))
        {
            return ApiErrors.Validation("status must be QUEUED, SENT, FAILED or CANCELLED.");
        }

        // Examples: no limit gives 100, 0 or a negative gives 1, and 900 gives 500.
        var take = Math.Clamp(limit ?? 100, 1, 500);
        // Estimate and job-card shares carry amounts in the body — mask the
        // body, attachment path and link for roles without the price right.
        var user = await scope.UserAsync(ct);
        var mask = !GarageAccess.CanSeePrices(user);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Masking happens in SQL, so the hidden columns never leave the database. ProviderMsgId is
        // masked too because WhatsApp rows store the full wa.me link with the message text there.
        // The id tie-break keeps rows with equal updated_at in a stable order.
        var rows = (await conn.QueryAsync<ShareLogDto>(new CommandDefinition("""
            SELECT id AS Id, event_type AS EventType, channel AS Channel, to_address AS To,
                   status AS Status, subject AS Subject,
                   CASE WHEN @Mask AND (event_type = 'GARAGE_ESTIMATE' OR report_key IN ('JC', 'AWV')) THEN NULL ELSE body END AS Body,
                   CASE WHEN @Mask AND (event_type = 'GARAGE_ESTIMATE' OR report_key IN ('JC', 'AWV')) THEN NULL ELSE attachment_path END AS AttachmentPath,
                   CASE WHEN @Mask AND (event_type = 'GARAGE_ESTIMATE' OR report_key IN ('JC', 'AWV')) THEN NULL ELSE provider_msg_id END AS ProviderMsgId,
                   error_text AS ErrorText,
                   attempts AS Attempts, sent_at::text AS SentAt
            FROM share_log
            WHERE company_id = @CompanyId AND NOT is_deleted
              AND (@Status = '' OR status = @Status)
            ORDER BY updated_at DESC, id
            LIMIT @Take
            """, new { CompanyId = companyId, Status = normalizedStatus, Take = take, Mask = mask },
            cancellationToken: ct))).AsList();
        // The counts cover every live row of the company, not the filtered and limited list, so
        // they do not change with status or limit.
        var summary = await conn.QuerySingleAsync<ShareLogListSummaryDto>(new CommandDefinition("""
            SELECT COUNT(*) FILTER (WHERE status = 'QUEUED')::int AS Queued,
                   COUNT(*) FILTER (WHERE status = 'SENT')::int AS Sent,
                   COUNT(*) FILTER (WHERE status = 'FAILED')::int AS Failed,
                   COUNT(*) FILTER (WHERE status = 'CANCELLED')::int AS Cancelled
            FROM share_log
            WHERE company_id = @CompanyId AND NOT is_deleted
            """, new { CompanyId = companyId }, cancellationToken: ct));

        return TypedResults.Ok(new ShareLogListDto(summary, rows));
    }

    /// <summary>
    /// Sends or re-sends one share_log row through its channel. Rows already SENT or CANCELLED are
    /// returned as they stand, QUEUED and FAILED rows go to the dispatcher for their channel, and
    /// any other channel value is a validation error.
    /// </summary>
    public static async Task<IResult> DispatchAsync(
        Guid id, ShareDispatchRequest? req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        SmtpSecretStore secrets, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.CoreAccounting);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The company filter makes an id that belongs to another company read as not found.
        var log = await conn.QuerySingleOrDefaultAsync<ShareLogDto>(new CommandDefinition("""
            SELECT id AS Id, event_type AS EventType, channel AS Channel, to_address AS To,
                   status AS Status, subject AS Subject, body AS Body,
                   attachment_path AS AttachmentPath, provider_msg_id AS ProviderMsgId,
                   error_text AS ErrorText, attempts AS Attempts, sent_at::text AS SentAt
            FROM share_log
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (log is null) return ApiErrors.NotFound($"Share log {id} not found.");

        // share_log rows carry subjects, recipients and (for estimates) PDF
        // paths — resolve the event and check that users may read it.
        var user = await scope.UserAsync(ct);
        var mask = !GarageAccess.CanSeePrices(user);
        // The extra query runs only for users without the price right, and then refuses estimate,
        // JC and AWV rows with 403.
        if (mask && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT event_type = 'GARAGE_ESTIMATE' OR report_key IN ('JC', 'AWV') FROM share_log WHERE id = @Id",
            new { Id = id }, cancellationToken: ct)))
            return ApiErrors.Forbidden("Missing permission garage.prices.view.");

        // A finished row is never sent twice; the reply carries the stored attachment, provider id
        // and error so the caller can see the earlier outcome.
        if (log.Status is "SENT" or "CANCELLED")
            return TypedResults.Ok(new ShareDispatchResultDto(log.Id, log.Channel, log.Status, null, log.AttachmentPath, log.ProviderMsgId, log.ErrorText));

        // Only the WhatsApp Desktop path reads req, for its MarkSent flag.
        return log.Channel switch
        {
            "WHATSAPP_DESKTOP" => await DispatchWhatsAppDesktopAsync(conn, companyId, userId, log, req, ct),
            "EMAIL" => await DispatchEmailAsync(conn, companyId, userId, log, secrets, ct),
            "WHATSAPP_API" => await DispatchWhatsAppApiAsync(conn, companyId, userId, log, secrets, ct),
            "WHATSAPP_CRM" => await DispatchWhatsAppCrmAsync(conn, companyId, userId, log, secrets, ct),
            _ => ApiErrors.Validation($"Unsupported share channel {log.Channel}."),
        };
    }

    /// <summary>
    /// Share any posted operational document by WhatsApp. The PDF is rendered
    /// first, a QUEUED WHATSAPP_DESKTOP row is written, and the row then goes
    /// through the same WhatsApp Desktop dispatch as every other share.
    /// </summary>
    public static async Task<IResult> ShareDocumentWhatsAppAsync(Guid id, DocumentWhatsAppShareRequest? req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, SmtpSecretStore secrets, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Not-found, feature, branch, permission and status checks all happen in
        // LoadSharableDocumentAsync; any refusal comes back in check.
        var (doc, maskAmounts, check) = await LoadSharableDocumentAsync(conn, companyId, id, ent, scope, ct);
        if (check is not null) return check;

        // Length is checked on the trimmed input before normalising, so a 41-character entry is
        // rejected outright.
        if (!string.IsNullOrWhiteSpace(req?.To) && req.To.Trim().Length > MaxTypedNumberChars)
            return ApiErrors.Validation("That phone number is too long.");

        var dialCode = await CompanyDialCodeAsync(conn, companyId, ct);
        // A typed number overrides the customer's; without one, Preferred picks between the
        // party's mobile and landline.
        var to = string.IsNullOrWhiteSpace(req?.To)
            ? Garage.GaragePhone.Preferred(doc.PartyMobile, doc.PartyPhoneRaw, dialCode)
            : Garage.GaragePhone.Normalize(req.To, dialCode);
        if (string.IsNullOrWhiteSpace(to))
            return ApiErrors.Validation("No WhatsApp number found. Add a mobile number to the customer, or type the number in.");

        var subject = DocTitle(doc.DocType) + " " + doc.DocNo;
        // Masked shares also leave the total out of the message text, not just out of the PDF.
        var body = maskAmounts
            ? subject + " for " + doc.PartyName + " is ready."
            : FormattableString.Invariant($"{subject} for {doc.PartyName} is ready. Total {doc.Currency} {doc.GrandTotal:0.00}.");

        // Render only once we know we are sending; bytes first, then one write.
        var attachmentPath = await WriteDocumentPdfAsync(conn, companyId, doc, ct, maskAmounts,
            new GarageDocPrint.Request(req?.Paper, req?.Variant, req?.Lang));
        // The row is written QUEUED first so that the dispatcher updates an existing row, exactly
        // as a later manual dispatch would.
        var queued = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO share_log
              (company_id, event_type, entity_type, entity_id, report_key, channel, to_address,
               subject, body, attachment_path, status, created_by, updated_by)
            VALUES
              (@CompanyId, 'DOC_WHATSAPP', 'DOC', @DocId, @DocType, 'WHATSAPP_DESKTOP', @To,
               @Subject, @Body, @AttachmentPath, 'QUEUED', @UserId, @UserId)
            RETURNING id
            """, new
        {
            CompanyId = companyId,
            DocId = id,
            doc.DocType,
            To = to,
            Subject = subject,
            Body = body,
            AttachmentPath = attachmentPath,
            UserId = userId,
        }, cancellationToken: ct));

        // This in-memory copy mirrors the inserted row, so dispatch can run without reading it
        // back.
        var log = new ShareLogDto(queued, "DOC_WHATSAPP", "WHATSAPP_DESKTOP", to, "QUEUED", subject, body, attachmentPath, null, null, 0, null);
        // MarkSent defaults to false, which leaves the row QUEUED with the link recorded.
        return await DispatchWhatsAppDesktopAsync(conn, companyId, userId, log, new ShareDispatchRequest(req?.MarkSent ?? false), ct);
    }

    /// <summary>
    /// One PDF for an operational document. Garage invoices (SI) that carry an
    /// insurance block get one of the insurance invoice layouts; every other
    /// document uses the generic tax-document layout (until a designed layout
    /// exists for its type). <paramref name="maskAmounts"/> gives the share
    /// PDF the same view the screen gives a user without the price right.
    /// </summary>
    public static async Task<IResult> DocumentPdfAsync(Guid id, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? paper = null, string? variant = null, string? lang = null)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (doc, maskAmounts, check) = await LoadSharableDocumentAsync(conn, companyId, id, ent, scope, ct);
        if (check is not null) return check;
        // Nothing is written to disk on this path; the bytes go straight into the response.
        var pdf = await RenderDocumentPdfAsync(conn, companyId, doc!, ct, maskAmounts,
            new GarageDocPrint.Request(paper, variant, lang));
        // Each character the file system rejects splits the number and is replaced by '_', e.g.
        // 'INV/0012' gives 'SI-INV_0012.pdf' where '/' is invalid.
        var safeDocNo = string.Join("_", doc!.DocNo.Split(Path.GetInvalidFileNameChars()));
        return TypedResults.File(pdf, "application/pdf", $"{doc.DocType}-{safeDocNo}.pdf");
    }

    /// <summary>
    /// Load a posted operational document and run it through the same gates
    /// the share endpoints use: the document type's feature, the garage
    /// branch scope, the document's own view permission (the share PDF is a
    /// readable version of that one screen, so someone who cannot open the
    /// document cannot send its PDF either) and the export right. Returns the
    /// document with the masking flag, or a result error.
    /// </summary>
    private static async Task<(DocumentShareRow? Doc, bool MaskAmounts, IResult? Error)> LoadSharableDocumentAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, IEntitlements ent, RequestScope scope, CancellationToken ct)
    {
        // Not-found comes first, then the feature for the document's type, so a type the company
        // is not licensed for is refused before any permission is looked at.
        var doc = await LoadDocumentShareRowAsync(conn, companyId, id, ct);
        if (doc is null) return (null, false, ApiErrors.NotFound($"Document {id} not found."));
        var gate = ApiErrors.FeatureGate(ent, FeatureFor(doc.DocType));
        if (gate is not null) return (null, false, gate);

        var (branchScoped, branchIds) = await GarageAccess.BranchScopeAsync(scope, ct);
        if (!branchScoped && (doc.BranchId is not { } branch || !branchIds.Contains(branch)))
            return (null, false, ApiErrors.NotFound($"Document {id} not found."));

        // Both permission checks below apply only when a user is resolved.
        var user = await scope.UserAsync(ct);
        var viewPermission = PermissionCatalog.DocPermission(doc.DocType, "view");
        if (user is not null && !user.Has(viewPermission))
            return (null, false, Results.Json(
                new ApiError("FORBIDDEN", $"Missing permission {viewPermission}.", null, null), statusCode: 403));
        // Any one of three rights is enough: general report export, garage export, or this
        // document type's export permission.
        if (user is not null && !user.Has("reports.export") && !user.Has("garage.export")
            && !user.Has(PermissionCatalog.DocPermission(doc.DocType, "export")))
            return (null, false, ApiErrors.Forbidden("You do not have permission to send documents."));

        // Only JC and AWV documents are masked; other types show amounts to anyone who gets past
        // the gates.
        var maskAmounts = doc.DocType is "JC" or "AWV" && !GarageAccess.CanSeePrices(user);

        // The status check comes after the permission checks, so the reason a draft is refused is
        // shown only to users allowed to see the document.
        if (doc.Status is not ("SUBMITTED" or "AMENDED"))
            return (null, false, ApiErrors.Validation($"doc is {doc.Status}; only submitted/amended documents can be shared."));

        return (doc, maskAmounts, null);
    }

    /// <summary>
    /// Share one revision of a job card's estimate by WhatsApp: render the
    /// JCE estimate PDF for that snapshot into the share folder, queue a
    /// QUEUED WHATSAPP_DESKTOP row and dispatch it through the WhatsApp
    /// Desktop path.
    /// </summary>
    internal static async Task<IResult> ShareEstimateRevisionWhatsAppAsync(
        Guid jobId, int revisionNo, DocumentWhatsAppShareRequest? req, string? lang,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Estimate PDFs are never rendered masked, so a user without the price right is refused
        // before any database work.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        if (!GarageAccess.CanSeePrices(user))
            return ApiErrors.Forbidden("Missing permission garage.prices.view.");
        await using var conn = await db.OpenConnectionAsync(ct);
        // The job card is checked for this user first, and the revision is then found by its
        // number.
        var (model, check) = await LoadEstimateModelAsync(conn, companyId, jobId, revisionNo, user, ct);
        if (check is not null) return check;

        if (!string.IsNullOrWhiteSpace(req?.To) && req.To.Trim().Length > MaxTypedNumberChars)
            return ApiErrors.Validation("That phone number is too long.");

        var dialCode = await CompanyDialCodeAsync(conn, companyId, ct);
        // With no typed number, the model's PartyPhone is used as it is, without Preferred or
        // Normalize.
        var to = string.IsNullOrWhiteSpace(req?.To)
            ? model!.PartyPhone
            : Garage.GaragePhone.Normalize(req.To, dialCode);
        if (string.IsNullOrWhiteSpace(to))
            return ApiErrors.Validation("No WhatsApp number found. Add a phone number to the customer or pass 'to'.");

        // Only 'ar', in any letter case and after trimming, switches to Arabic; any other value,
        // or none, gives English.
        var arabic = string.Equals(lang?.Trim(), "ar", StringComparison.OrdinalIgnoreCase);
        var (subject, body) = GarageEstimatePrint.ShareMessage(model!, arabic);

        var folder = ShareFolder(companyId);
        // Each run of characters other than letters, digits, '_' and '-' becomes one hyphen, and
        // hyphens at the ends are trimmed, e.g. 'JC 12/A' becomes 'JC-12-A'.
        var safeDocNo = Regex.Replace(model!.DocNoDisplay, "[^A-Za-z0-9_-]+", "-").Trim('-');
        // The revision id, a UTC timestamp to the millisecond and six random hex characters give
        // each share its own file, so a re-share never overwrites an attachment that an older row
        // still points to.
        var path = Path.Combine(folder,
            $"JCE-{safeDocNo}-{model.RevisionId:N}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid().ToString("N")[..6]}.pdf");
        // Bytes first, then one write into the share folder.
        var pdf = await GarageEstimatePrint.RenderPdfAsync(conn, companyId, model,
            new GarageDocPrint.Request(req?.Paper, req?.Variant, req?.Lang ?? (arabic ? "ar" : null)), ct);
        await File.WriteAllBytesAsync(path, pdf, ct);

        // entity_id holds the revision id, not the job id, with report_key JCE; list and dispatch
        // masking key on the GARAGE_ESTIMATE event type.
        var queued = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO share_log
              (company_id, event_type, entity_type, entity_id, report_key, channel, to_address,
               subject, body, attachment_path, status, created_by, updated_by)
            VALUES
              (@CompanyId, 'GARAGE_ESTIMATE', 'GARAGE_ESTIMATE_REVISION', @RevisionId, 'JCE', 'WHATSAPP_DESKTOP', @To,
               @Subject, @Body, @AttachmentPath, 'QUEUED', @UserId, @UserId)
            RETURNING id
            """, new
        {
            CompanyId = companyId,
            RevisionId = model.RevisionId,
            To = to,
            Subject = subject,
            Body = body,
            AttachmentPath = path,
            UserId = userId,
        }, cancellationToken: ct));

        var log = new ShareLogDto(queued, "GARAGE_ESTIMATE", "WHATSAPP_DESKTOP", to, "QUEUED", subject, body, path, null, null, 0, null);
        return await DispatchWhatsAppDesktopAsync(conn, companyId, userId, log, new ShareDispatchRequest(req?.MarkSent ?? false), ct);
    }

    /// <summary>
    /// The JCE estimate PDF for one revision snapshot, read-only, for users
    /// who may see prices.
    /// </summary>
    internal static async Task<IResult> EstimateRevisionPdfAsync(
        Guid jobId, int revisionNo, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? paper = null, string? variant = null, string? lang = null)
    {
        // Same gate, price check and model load as the WhatsApp estimate share, but nothing is
        // written to disk or to share_log.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        if (!GarageAccess.CanSeePrices(user))
            return ApiErrors.Forbidden("Missing permission garage.prices.view.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var (model, check) = await LoadEstimateModelAsync(conn, companyId, jobId, revisionNo, user, ct);
        if (check is not null) return check;
        var pdf = await GarageEstimatePrint.RenderPdfAsync(conn, companyId, model!,
            new GarageDocPrint.Request(paper, variant, lang), ct);
        return TypedResults.File(pdf, "application/pdf", GarageEstimatePrint.PdfFileName(model!));
    }

    /// <summary>
    /// Share a checklist PDF by WhatsApp. Checklists carry no prices, so no
    /// price masking is involved.
    /// </summary>
    internal static async Task<IResult> ShareChecklistWhatsAppAsync(
        Guid id, DocumentWhatsAppShareRequest? req, string? lang,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Checklists take only the garage gate; no price right is checked.
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var print = await GarageChecklistReader.PrintAsync(conn, companyId, id, false, user, ct);
        // A null print from the reader is reported as not found.
        if (print is null) return ApiErrors.NotFound($"Checklist {id} not found.");
        if (!string.IsNullOrWhiteSpace(req?.To) && req.To.Trim().Length > MaxTypedNumberChars)
            return ApiErrors.Validation("That phone number is too long.");
        var dialCode = await CompanyDialCodeAsync(conn, companyId, ct);
        // If no row matches, the value tuple comes back as two nulls, no customer number is found,
        // and the number must then be typed.
        var contact = await conn.QuerySingleOrDefaultAsync<(string? Mobile, string? Phone)>(new CommandDefinition("""
            SELECT p.mobile, p.phone FROM garage_job_checklist c
            JOIN doc d ON d.id = c.garage_job_id LEFT JOIN party p ON p.id = d.party_id
            WHERE c.id = @Id AND c.company_id = @CompanyId
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        var to = string.IsNullOrWhiteSpace(req?.To)
            ? Garage.GaragePhone.Preferred(contact.Mobile, contact.Phone, dialCode)
            : Garage.GaragePhone.Normalize(req.To, dialCode);
        if (string.IsNullOrWhiteSpace(to))
            return ApiErrors.Validation("No WhatsApp number found. Add a mobile number to the customer, or type the number in.");

        var arabic = string.Equals(lang?.Trim(), "ar", StringComparison.OrdinalIgnoreCase);
        var message = ChecklistShareMessage(print, arabic);
        // A checklist without a number is named 'skipped' in the file name.
        var safeNo = Regex.Replace(print.ChecklistNo ?? "skipped", "[^A-Za-z0-9_-]+", "-").Trim('-');
        var folder = ShareFolder(companyId);
        // Same unique naming as estimate shares: the checklist id, a UTC timestamp to the
        // millisecond and six random hex characters.
        var path = Path.Combine(folder, $"CHK-{safeNo}-{id:N}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid().ToString("N")[..6]}.pdf");
        // The checklist PDF is a plain text page built from ChecklistPdfLines; no template step is
        // tried.
        await File.WriteAllBytesAsync(path, SimplePdf.BuildTextPage(ChecklistPdfLines(print), 15, 11), ct);
        // The one-line message is stored as both subject and body.
        var queued = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO share_log
              (company_id, event_type, entity_type, entity_id, report_key, channel, to_address,
               subject, body, attachment_path, status, created_by, updated_by)
            VALUES
              (@CompanyId, 'GARAGE_CHECKLIST', 'GARAGE_JOB_CHECKLIST', @Id, 'CHK', 'WHATSAPP_DESKTOP', @To,
               @Subject, @Body, @AttachmentPath, 'QUEUED', @UserId, @UserId)
            RETURNING id
            """, new
        {
            CompanyId = companyId,
            Id = id,
            To = to,
            Subject = message,
            Body = message,
            AttachmentPath = path,
            UserId = userId,
        }, cancellationToken: ct));
        var log = new ShareLogDto(queued, "GARAGE_CHECKLIST", "WHATSAPP_DESKTOP", to, "QUEUED", message, message, path, null, null, 0, null);
        return await DispatchWhatsAppDesktopAsync(conn, companyId, userId, log, new ShareDispatchRequest(req?.MarkSent ?? false), ct);
    }

    /// <summary>
    /// Any type other than QC and DELIVERY gets the inspection title.
    /// </summary>
    internal static string ChecklistTitle(string type, bool arabic) => type switch
    {
        "QC" => arabic ? "فحص الجودة" : "QUALITY CONTROL CHECK",
        "DELIVERY" => arabic ? "قائمة تسليم المركبة" : "VEHICLE HANDOVER CHECKLIST",
        _ => arabic ? "قائمة فحص المركبة" : "VEHICLE INSPECTION CHECKLIST",
    };

    /// <summary>
    /// Builds the one-line WhatsApp text, e.g. 'QUALITY CONTROL CHECK QC-7 · ABC123: 18 of 20
    /// checked, 2 need attention.'; a missing number or plate drops out rather than leaving gaps.
    /// </summary>
    internal static string ChecklistShareMessage(ChecklistPrintDto d, bool arabic)
    {
        var title = string.Join(" ", new[] { ChecklistTitle(d.Type, arabic), d.ChecklistNo }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        var vehicle = string.IsNullOrWhiteSpace(d.PlateText) ? "" : $" · {d.PlateText}";
        // A skipped checklist reports no counts.
        if (d.Status == "SKIPPED") return arabic
            ? $"{title}{vehicle}: تم تخطي القائمة."
            : $"{title}{vehicle}: skipped.";
        // Invariant formatting keeps the counts in plain digits whatever the server culture is.
        return arabic
            ? FormattableString.Invariant($"{title}{vehicle}: تم فحص {d.Summary.AnsweredCount} من {d.Summary.ItemCount}، {d.Summary.AttentionCount} تحتاج إلى انتباه.")
            : FormattableString.Invariant($"{title}{vehicle}: {d.Summary.AnsweredCount} of {d.Summary.ItemCount} checked, {d.Summary.AttentionCount} need attention.");
    }

    /// <summary>
    /// Fixed codes map to fixed labels. Otherwise free text wins, then a number with its unit, and
    /// with neither an em dash. For example, 12.5 with unit mm gives '12.5 mm', and 3.0000 with no
    /// unit gives '3'.
    /// </summary>
    static string ChecklistAnswerText(ChecklistPrintItemDto i) => i.AnswerCode switch
    {
        "OK" => "OK",
        "ATTENTION" => "Attention",
        "NA" => "N/A",
        "YES" => "Yes",
        "NO" => "No",
        _ => i.AnswerText ?? (i.AnswerNumber is { } n ? n.ToString("0.####", CultureInfo.InvariantCulture) + (string.IsNullOrWhiteSpace(i.NumberUnit) ? "" : " " + i.NumberUnit) : "—"),
    };

    /// <summary>
    /// Produces a bilingual title and header lines, then for each section a blank line, the section
    /// name and one line per item. Each item's Arabic text follows on its own indented line when
    /// present.
    /// </summary>
    static List<string> ChecklistPdfLines(ChecklistPrintDto d)
    {
        var lines = new List<string>();
        lines.Add(ChecklistTitle(d.Type, false) + " / " + ChecklistTitle(d.Type, true));
        lines.Add(d.CompanyName + (string.IsNullOrWhiteSpace(d.BranchName) ? "" : " · " + d.BranchName));
        lines.Add($"No {d.ChecklistNo ?? "—"} · Job {d.JobNo} · {d.JobDate ?? ""} · {d.Status}");
        // Blank make, model, year or colour parts are skipped, so a vehicle with only a make
        // prints just that.
        lines.Add("Vehicle " + (d.PlateText ?? "—") + " · " + string.Join(" ", new[] { d.Make, d.Model, d.Year?.ToString(CultureInfo.InvariantCulture), d.Colour }.Where(x => !string.IsNullOrWhiteSpace(x))));
        lines.Add("Customer " + (d.CustomerName ?? "—") + (d.OdometerIn is { } km ? " · Odometer " + km.ToString("0.####", CultureInfo.InvariantCulture) + " km" : ""));
        // A skipped checklist stops after the header with its skip reason; no template line,
        // summary or sections follow.
        if (d.Status == "SKIPPED") { lines.Add("Checklist skipped" + (string.IsNullOrWhiteSpace(d.SkipReason) ? "" : " — " + d.SkipReason)); return lines; }
        lines.Add(d.TemplateName + (d.VersionNo is { } v ? $" (v{v})" : ""));
        lines.Add($"{d.Summary.AnsweredCount} of {d.Summary.ItemCount} answered · OK {d.Summary.OkCount} · Attention {d.Summary.AttentionCount} · N/A {d.Summary.NaCount} · {d.Summary.PhotoCount} photos");
        foreach (var section in d.Sections)
        {
            lines.Add("");
            lines.Add(string.IsNullOrWhiteSpace(section.NameAr) ? section.Name : section.Name + " / " + section.NameAr);
            foreach (var item in section.Items)
            {
                lines.Add($"{item.LineNo}. {item.Text}: {ChecklistAnswerText(item)}{(string.IsNullOrWhiteSpace(item.Remarks) ? "" : " · " + item.Remarks)}");
                if (!string.IsNullOrWhiteSpace(item.TextAr)) lines.Add("    " + item.TextAr);
            }
        }
        lines.Add("");
        lines.Add("This checklist carries no prices. / هذه القائمة لا تتضمن أي أسعار.");
        return lines;
    }

    /// <summary>One revision snapshot for the sharing/print entry points.</summary>
    private static async Task<(GarageEstimatePrint.Model? Model, IResult? Error)> LoadEstimateModelAsync(
        NpgsqlConnection conn, Guid companyId, Guid jobId, int revisionNo, TalroriaUser? user, CancellationToken ct)
    {
        // The job check runs before the revision lookup, so a job this user may not open returns
        // LoadJobAsync's error even when the revision exists.
        var (job, error) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user,
            forUpdate: false, ct);
        if (error is not null) return (null, error);
        // revision_no is matched within this job only, and deleted revisions are ignored.
        var revisionId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM garage_estimate_revision
            WHERE company_id = @CompanyId AND garage_job_id = @JobId AND revision_no = @RevisionNo AND NOT is_deleted
            """, new { CompanyId = companyId, JobId = jobId, RevisionNo = revisionNo }, cancellationToken: ct));
        var model = revisionId is null ? null : await GarageEstimatePrint.LoadAsync(conn, companyId, revisionId.Value, ct);
        // A missing revision and a revision without a printable model give the same message, e.g.
        // 'Estimate S3 of this job card was not found.' for revisionNo 3.
        return model is null
            ? (null, ApiErrors.NotFound($"Estimate S{revisionNo} of this job card was not found."))
            : (model, null);
    }

    /// <summary>The company's dialling code ("971" for AE).</summary>
    static async Task<string?> CompanyDialCodeAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => GaragePhone.DialCodeFor(await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT country FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct)));

    /// <summary>
    /// Builds the wa.me link for a WhatsApp Desktop row and stores it; nothing is sent from the
    /// server, and the link is returned in the result. The row becomes SENT only when the request
    /// sets MarkSent; otherwise it stays QUEUED with attempts raised by one.
    /// </summary>
    private static async Task<IResult> DispatchWhatsAppDesktopAsync(NpgsqlConnection conn, Guid companyId, Guid userId, ShareLogDto log, ShareDispatchRequest? req, CancellationToken ct)
    {
        var message = ComposeMessage(log);

        // Stored numbers keep whatever was typed and are normalised only for
        // the link. A prefix-less number takes the company's country.
        var rawTo = log.To;
        var dialCode = await CompanyDialCodeAsync(conn, companyId, ct);
        // An empty result, meaning no usable number, fails the row instead of building a link with
        // no recipient.
        var digits = Garage.GaragePhone.ToWhatsApp(rawTo, dialCode) ?? "";
        if (digits.Length == 0)
            return await MarkFailedAsync(conn, companyId, userId, log, "WhatsApp recipient must contain a phone number.", ct);

        // EscapeDataString percent-encodes spaces, line breaks and non-ASCII text such as Arabic,
        // so the whole message survives in the query string.
        var url = "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(message);
        var status = req?.MarkSent ?? false ? "SENT" : "QUEUED";
        // sent_at is set only on the move to SENT and kept otherwise. error_text is cleared, so a
        // FAILED row dispatched again here no longer shows its old error.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE share_log
            SET status = @Status,
                attempts = attempts + 1,
                provider_msg_id = @Url,
                sent_at = CASE WHEN @Status = 'SENT' THEN now() ELSE sent_at END,
                error_text = NULL,
                updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId
            """, new { Id = log.Id, CompanyId = companyId, UserId = userId, Status = status, Url = url }, cancellationToken: ct));
        return TypedResults.Ok(new ShareDispatchResultDto(log.Id, log.Channel, status, url, log.AttachmentPath, url, null));
    }

    /// <summary>
    /// True only when SMTP is enabled and has a host and a from address, the same three conditions
    /// the send paths check; the saved password is not checked.
    /// </summary>
    internal static async Task<bool> SmtpReadyAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var smtp = (await LoadSharingSettingsAsync(conn, companyId, ct)).Smtp;
        return smtp is not null && smtp.Enabled && !string.IsNullOrWhiteSpace(smtp.Host) && !string.IsNullOrWhiteSpace(smtp.FromEmail);
    }

    /// <summary>
    /// Plain text with an HTML alternative; a data-uri logo in the HTML is
    /// sent as an inline linked resource.
    /// </summary>
    internal static async Task<(bool Accepted, string? Error)> SendHtmlMailAsync(NpgsqlConnection conn, Guid companyId, string to,
        string subject, string text, string html, string? logoDataUri, SmtpSecretStore secrets, CancellationToken ct)
    {
        var settings = await LoadSharingSettingsAsync(conn, companyId, ct);
        // Missing SMTP settings are treated as a disabled configuration.
        var smtp = settings.Smtp ?? new SmtpSettingsDto(false, "", 587, true);
        if (!smtp.Enabled)
            return (false, "SMTP is disabled in Settings > Sharing.");
        if (string.IsNullOrWhiteSpace(smtp.Host) || string.IsNullOrWhiteSpace(smtp.FromEmail))
            return (false, "SMTP host and from email are required.");
        try
        {
            // The plain text is the main body, and the HTML is added below as an alternate view.
            using var message = new MailMessage(smtp.FromEmail, to)
            {
                Subject = subject,
                SubjectEncoding = System.Text.Encoding.UTF8,
                Body = text,
                BodyEncoding = System.Text.Encoding.UTF8,
                IsBodyHtml = false,
            };
            var logo = LogoFromDataUri(logoDataUri);
            // The data uri is replaced by a cid: reference that matches the linked resource's
            // ContentId, so the logo travels as an inline MIME part instead of a long data uri.
            var htmlView = AlternateView.CreateAlternateViewFromString(
                logo is null ? html : html.Replace(logoDataUri!, "cid:zgp-logo", StringComparison.Ordinal),
                System.Text.Encoding.UTF8, System.Net.Mime.MediaTypeNames.Text.Html);
            if (logo is { } l)
                htmlView.LinkedResources.Add(new LinkedResource(new MemoryStream(l.Bytes), l.MediaType) { ContentId = "zgp-logo" });
            message.AlternateViews.Add(htmlView);

            // Timeout is in milliseconds, here 30 seconds.
            using var client = new SmtpClient(smtp.Host, smtp.Port)
            {
                EnableSsl = smtp.EnableSsl,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                UseDefaultCredentials = false,
                Timeout = 30_000,
            };
            // Credentials are used only when a user name is set; with none, no credentials are
            // given to the client.
            if (!string.IsNullOrWhiteSpace(smtp.Username))
            {
                var password = secrets.Read(companyId);
                if (string.IsNullOrEmpty(password))
                    return (false, $"No mail password is saved. Open Settings > Sharing and enter the password for {smtp.Username}.");
                client.Credentials = new System.Net.NetworkCredential(smtp.Username, password);
            }
            await client.SendMailAsync(message, ct);
            return (true, null);
        }
        catch (Exception ex) when (ex is SmtpException or InvalidOperationException or System.IO.IOException
            or FormatException or System.Net.Sockets.SocketException)
        {
            // The inner exception's message is appended because an SmtpException can wrap the
            // socket or TLS cause; the text is cut to its first 200 characters.
            var why = ex.InnerException is { } inner ? ex.Message + " " + inner.Message : ex.Message;
            return (false, why.Length <= 200 ? why : why[..200]);
        }
    }

    /// <summary>Split an HTML logo data uri into bytes + media type, for a MIME Content-ID inline image.</summary>
    internal static (byte[] Bytes, string MediaType)? LogoFromDataUri(string? dataUri)
    {
        // Only base64 image data uris are accepted; anything else gives null, and the HTML is then
        // sent unchanged.
        if (string.IsNullOrEmpty(dataUri) || !dataUri.StartsWith("data:image/", StringComparison.Ordinal))
            return null;
        var comma = dataUri.IndexOf(";base64,", StringComparison.Ordinal);
        if (comma < 0) return null;
        try
        {
            // For 'data:image/png;base64,...' the media type is the text between 'data:' (5
            // characters) and the marker, here 'image/png'. The base64 payload starts 8 characters
            // after the marker's index, the length of ';base64,'.
            return (Convert.FromBase64String(dataUri[(comma + 8)..]), dataUri[5..comma]);
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Queues and at once sends a plain-text e-mail with no attachment and no report key; the
    /// result is the dispatch outcome for the new row.
    /// </summary>
    internal static async Task<IResult> SendTextEmailAsync(NpgsqlConnection conn, Guid companyId, Guid userId,
        string eventType, string? entityType, Guid entityId, string to, string subject, string body,
        SmtpSecretStore secrets, CancellationToken ct)
    {
        var queued = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO share_log
              (company_id, event_type, entity_type, entity_id, report_key, channel, to_address,
               subject, body, attachment_path, status, created_by, updated_by)
            VALUES
              (@CompanyId, @EventType, @EntityType, @EntityId, NULL, 'EMAIL', @To, @Subject, @Body, NULL, 'QUEUED', @UserId, @UserId)
            RETURNING id
            """, new { CompanyId = companyId, EventType = eventType, EntityType = entityType, EntityId = entityId, To = to, Subject = subject, Body = body, UserId = userId }, cancellationToken: ct));
        var log = new ShareLogDto(queued, eventType, "EMAIL", to, "QUEUED", subject, body, null, null, null, 0, null);
        return await DispatchEmailAsync(conn, companyId, userId, log, secrets, ct);
    }

    /// <summary>With <paramref name="html"/>, the body goes out as the text part and the HTML as its alternative.</summary>
    internal static async Task<IResult> DispatchEmailAsync(NpgsqlConnection conn, Guid companyId, Guid userId, ShareLogDto log, SmtpSecretStore secrets, CancellationToken ct, string? html = null)
    {
        var settings = await LoadSharingSettingsAsync(conn, companyId, ct);
        // Missing SMTP settings are treated as disabled, which fails the row.
        var smtp = settings.Smtp ?? new SmtpSettingsDto(false, "", 587, true);
        if (!smtp.Enabled)
            return await MarkFailedAsync(conn, companyId, userId, log, "SMTP is disabled in Settings > Sharing.", ct);
        if (string.IsNullOrWhiteSpace(smtp.Host) || string.IsNullOrWhiteSpace(smtp.FromEmail))
            return await MarkFailedAsync(conn, companyId, userId, log, "SMTP host and from email are required.", ct);

        try
        {
            // An empty subject gets a fixed product subject, and an empty body reuses the subject.
            using var message = new MailMessage(smtp.FromEmail, log.To)
            {
                Subject = string.IsNullOrWhiteSpace(log.Subject) ? "Talroria Garage Pro notification" : log.Subject,
                Body = string.IsNullOrWhiteSpace(log.Body) ? log.Subject ?? "" : log.Body,
                IsBodyHtml = false,
            };
            if (html is not null)
                message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(html, System.Text.Encoding.UTF8, System.Net.Mime.MediaTypeNames.Text.Html));
            // The attachment is added only if the file still exists; a PDF pruned from the share
            // folder after ShareFileDays leaves the mail going out without it.
            if (!string.IsNullOrWhiteSpace(log.AttachmentPath) && File.Exists(log.AttachmentPath))
                message.Attachments.Add(new Attachment(log.AttachmentPath));
            using var client = new SmtpClient(smtp.Host, smtp.Port)
            {
                EnableSsl = smtp.EnableSsl,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                UseDefaultCredentials = false,
            };
            if (!string.IsNullOrWhiteSpace(smtp.Username))
            {
                var password = secrets.Read(companyId);
                // A missing password fails the row with a hint instead of attempting an
                // unauthenticated send.
                if (string.IsNullOrEmpty(password))
                    return await MarkFailedAsync(conn, companyId, userId, log,
                        $"No mail password is saved. Open Settings > Sharing and enter the password for {smtp.Username}.", ct);
                client.Credentials = new System.Net.NetworkCredential(smtp.Username, password);
            }

            await client.SendMailAsync(message, ct);
            // COALESCE keeps the first provider id, so a re-sent row keeps its original
            // smtp:host:timestamp marker.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE share_log
                SET status = 'SENT', attempts = attempts + 1, sent_at = now(),
                    provider_msg_id = COALESCE(provider_msg_id, @ProviderMsgId),
                    error_text = NULL, updated_by = @UserId
                WHERE id = @Id AND company_id = @CompanyId
                """, new { Id = log.Id, CompanyId = companyId, UserId = userId, ProviderMsgId = $"smtp:{smtp.Host}:{DateTimeOffset.UtcNow:yyyyMMddHHmmss}" }, cancellationToken: ct));
            return TypedResults.Ok(new ShareDispatchResultDto(log.Id, log.Channel, "SENT", null, log.AttachmentPath, null, null));
        }
        catch (Exception ex) when (ex is SmtpException or InvalidOperationException or System.IO.IOException
            or FormatException)
        {
            // The raw exception message is stored on the row as its error text.
            return await MarkFailedAsync(conn, companyId, userId, log, ex.Message, ct);
        }
    }

    /// <summary>
    /// Records a failed attempt and sets next_attempt_at 15 minutes ahead. It still answers 200 OK
    /// with FAILED and the error in the body, so callers must read the status, not the HTTP code.
    /// </summary>
    private static async Task<IResult> MarkFailedAsync(NpgsqlConnection conn, Guid companyId, Guid userId, ShareLogDto log, string error, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE share_log
            SET status = 'FAILED', attempts = attempts + 1, error_text = @Error,
                next_attempt_at = now() + interval '15 minutes', updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId
            """, new { Id = log.Id, CompanyId = companyId, UserId = userId, Error = error }, cancellationToken: ct));
        return TypedResults.Ok(new ShareDispatchResultDto(log.Id, log.Channel, "FAILED", null, log.AttachmentPath, null, error));
    }

    /// <summary>
    /// Inserts one QUEUED INVOICE_SUBMIT row unless a live row that is not cancelled already exists
    /// for the same document, channel and address, and returns 1 or 0. A cancelled row does not
    /// block a new one, so submitting again after a cancel queues again.
    /// </summary>
    private static Task<int> InsertShareLogAsync(NpgsqlConnection conn, Guid companyId, Guid userId,
        Guid docId, string channel, string to, string subject, string body, string attachmentPath, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO share_log
              (company_id, event_type, entity_type, entity_id, report_key, channel, to_address,
               subject, body, attachment_path, status, created_by, updated_by)
            SELECT @CompanyId, 'INVOICE_SUBMIT', 'DOC', @DocId, 'SI', @Channel, @To,
                   @Subject, @Body, @AttachmentPath, 'QUEUED', @UserId, @UserId
            WHERE NOT EXISTS (
              SELECT 1
              FROM share_log
              WHERE company_id = @CompanyId AND event_type = 'INVOICE_SUBMIT'
                AND entity_type = 'DOC' AND entity_id = @DocId
                AND channel = @Channel AND to_address = @To
                AND status <> 'CANCELLED' AND NOT is_deleted
            )
            """, new
        {
            CompanyId = companyId,
            DocId = docId,
            Channel = channel,
            To = to,
            Subject = subject,
            Body = body,
            AttachmentPath = attachmentPath,
            UserId = userId,
        }, cancellationToken: ct));

    /// <summary>
    /// Adapts the invoice row to a DocumentShareRow so invoices use the common rendering path.
    /// Status is fixed to SUBMITTED, BranchId is left unset, and amounts are not masked.
    /// </summary>
    private static async Task<string> WriteInvoicePdfAsync(NpgsqlConnection conn, Guid companyId, InvoiceShareRow invoice, CancellationToken ct)
        => await WriteDocumentPdfAsync(conn, companyId, new DocumentShareRow
        {
            Id = invoice.Id,
            DocNo = invoice.DocNo,
            DocType = "SI",
            Date = invoice.Date,
            Status = "SUBMITTED",
            CompanyName = invoice.CompanyName,
            CompanyTrn = invoice.CompanyTrn,
            PartyCode = invoice.PartyCode,
            PartyName = invoice.PartyName,
            PartyMobile = invoice.PartyMobile,
            PartyPhoneRaw = invoice.PartyPhoneRaw,
            Currency = invoice.Currency,
            Taxable = invoice.Taxable,
            VatTotal = invoice.VatTotal,
            GrandTotal = invoice.GrandTotal,
        }, ct);

    /// <summary>
    /// There is no status filter here, so drafts load and are refused later with a message. Party
    /// fields are coalesced to empty, so a document without a party renders 'Party:  - '.
    /// </summary>
    private static async Task<DocumentShareRow?> LoadDocumentShareRowAsync(NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<DocumentShareRow>(new CommandDefinition("""
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS DocType, d.doc_date::text AS Date,
                   d.status AS Status, c.name AS CompanyName, COALESCE(c.trn, '') AS CompanyTrn,
                   COALESCE(p.code, '') AS PartyCode, COALESCE(p.name, '') AS PartyName,
                   p.mobile AS PartyMobile, p.phone AS PartyPhoneRaw, d.branch_id AS BranchId, d.currency AS Currency,
                   ROUND(d.taxable, 2) AS Taxable, ROUND(d.vat_total, 2) AS VatTotal,
                   ROUND(d.grand_total, 2) AS GrandTotal
            FROM doc d
            JOIN company c ON c.id = d.company_id
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
            """, new { DocId = docId, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// The file name is fixed per document (type, cleaned number and id), so sharing the same
    /// document again overwrites its earlier PDF instead of adding a file.
    /// </summary>
    private static async Task<string> WriteDocumentPdfAsync(NpgsqlConnection conn, Guid companyId, DocumentShareRow doc,
        CancellationToken ct, bool maskAmounts = false, GarageDocPrint.Request? print = null)
    {
        var folder = ShareFolder(companyId);
        var safeDocNo = string.Join("_", doc.DocNo.Split(Path.GetInvalidFileNameChars()));
        var path = Path.Combine(folder, $"{doc.DocType}-{safeDocNo}-{doc.Id:N}.pdf");
        // Render to memory first, then a single write into the share folder.
        var pdf = await RenderDocumentPdfAsync(conn, companyId, doc, ct, maskAmounts, print);
        await File.WriteAllBytesAsync(path, pdf, ct);
        return path;
    }

    /// <summary>
    /// The folder a shared document PDF is written in: one per company under
    /// the local application data folder.
    /// </summary>
    internal static string ShareFolder(Guid companyId)
    {
        // The company id in N format, 32 hex digits without hyphens, keeps each company's files in
        // a separate folder.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalroriaGarage", "shares", companyId.ToString("N"));
        // CreateDirectory does nothing when the folder already exists, so repeating it on every
        // call is harmless.
        Directory.CreateDirectory(folder);
        // Pruning runs each time the folder is resolved, that is, before each share PDF is
        // written.
        PruneOldShareFiles(folder);
        return folder;
    }

    /// <summary>
    /// The share folder is a send cache, not a document archive: anything
    /// untouched for <see cref="ShareFileDays"/> days is dropped.
    /// </summary>
    private static void PruneOldShareFiles(string dir)
    {
        try
        {
            // With 30 days, a file last written 31 days ago is deleted, and one written 29 days
            // ago stays.
            var cutoff = DateTime.UtcNow.AddDays(-ShareFileDays);
            foreach (var file in Directory.EnumerateFiles(dir, "*.pdf"))
            {
                // A file that cannot be read or deleted is skipped and the loop goes on; an error
                // while listing the folder ends pruning without failing the share.
                try
                {
                    // Last write time is compared, so rewriting a fixed-name document PDF starts
                    // its retention period again.
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    /// <remarks>
    /// Retention window for generated share PDFs, in days.
    /// </remarks>
    internal const int ShareFileDays = 30;

    /// <summary>
    /// Builds the plain-text fallback lines first, then tries a designed layout; the text page is
    /// used only when the template path returns null.
    /// </summary>
    private static async Task<byte[]> RenderDocumentPdfAsync(NpgsqlConnection conn, Guid companyId, DocumentShareRow doc,
        CancellationToken ct, bool maskAmounts = false, GarageDocPrint.Request? print = null)
    {
        // Only the first 12 live lines by line_no appear on the fallback text page.
        var lineRows = await conn.QueryAsync<InvoiceLineShareRow>(new CommandDefinition("""
            SELECT l.line_no AS LineNo, COALESCE(i.code, '') AS ItemCode,
                   COALESCE(NULLIF(l.description, ''), i.name, '') AS Description,
                   ROUND(l.qty, 2) AS Qty, COALESCE(u.code, '') AS Uom,
                   ROUND(l.rate, 2) AS Rate, ROUND(l.vat_amt, 2) AS VatAmt,
                   ROUND(l.line_total, 2) AS LineTotal
            FROM doc_line l
            LEFT JOIN item i ON i.id = l.item_id
            LEFT JOIN uom u ON u.id = l.uom_id
            WHERE l.doc_id = @DocId AND NOT l.is_deleted
            ORDER BY l.line_no
            LIMIT 12
            """, new { DocId = doc.Id }, cancellationToken: ct));
        var lines = lineRows.AsList();
        var pdfLines = new List<string>
        {
            doc.CompanyName,
            (string.IsNullOrWhiteSpace(doc.CompanyTrn) ? DocTitle(doc.DocType) : DocTitle(doc.DocType) + " - TRN " + doc.CompanyTrn),
            "Document: " + doc.DocNo,
            "Date: " + doc.Date,
            "Party: " + doc.PartyCode + " - " + doc.PartyName,
            "",
        };
        var inv = CultureInfo.InvariantCulture;
        if (maskAmounts)
        {
            // Same view the screen gives a user without the price right:
            // descriptions and quantities, never money.
            pdfLines.AddRange(lines.Select(l => $"{l.LineNo}. {l.ItemCode} {l.Description} {l.Qty.ToString("0.##", inv)} {l.Uom}"));
        }
        else
        {
            // For example, '1. OIL-5W30 Engine oil 4 L x 25.00 = 100.00': the quantity drops
            // trailing zeros, while money always shows two decimals.
            pdfLines.AddRange(lines.Select(l => $"{l.LineNo}. {l.ItemCode} {l.Description} {l.Qty.ToString("0.##", inv)} {l.Uom} x {l.Rate.ToString("0.00", inv)} = {l.LineTotal.ToString("0.00", inv)}"));
            pdfLines.Add("");
            pdfLines.Add("Taxable " + doc.Currency + ": " + doc.Taxable.ToString("0.00", inv));
            pdfLines.Add("VAT " + doc.Currency + ": " + doc.VatTotal.ToString("0.00", inv));
            pdfLines.Add("Total " + doc.Currency + ": " + doc.GrandTotal.ToString("0.00", inv));
        }
        // Prefer a built-in or designed template; fall back to the simple
        // text layout.
        var designedBytes = await TryRenderTemplateAsync(conn, companyId, doc, ct, maskAmounts, print);
        return designedBytes ?? SimplePdf.BuildTextPage(pdfLines);
    }

    /// <summary>
    /// Render the tax-document layout in full if the company has a matching
    /// template. Returns null so the caller falls back to SimplePdf. Any
    /// error during render also returns null — sharing must not break just
    /// because the document could not be shaped by a template.
    /// </summary>
    private static async Task<byte[]?> TryRenderTemplateAsync(NpgsqlConnection conn, Guid companyId, DocumentShareRow doc,
        CancellationToken ct, bool maskAmounts = false, GarageDocPrint.Request? print = null)
    {
        // Order: the built-in layout for types that use one, then a stored print_template row. A
        // null at any step, or any exception, means the text fallback.
        try
        {
            // Types with a built-in layout render through it first.
            if (GaragePrintSettings.UsesStandard(doc.DocType))
            {
                // Sales invoices may carry an insurer's template.
                var insuranceTemplate = doc.DocType == "SI"
                    ? await GarageInsurancePrint.TemplateIdForAsync(conn, companyId, doc.Id, ct)
                    : null;
                var standard = await GarageDocPrint.RenderDocumentAsync(
                    conn, companyId, doc.Id, doc.DocType, print ?? new GarageDocPrint.Request(),
                    insuranceTemplate, maskAmounts, ct);
                if (standard is not null) return standard;
            }

            // The insurer template is looked up again for the stored-template step.
            var preferredTemplate = doc.DocType == "SI"
                ? await GarageInsurancePrint.TemplateIdForAsync(conn, companyId, doc.Id, ct)
                : null;
            // With a preferred id only that template matches; without one, the default template
            // does. The company's own row sorts before the global one, so when both have a default
            // for SI, the company's is used.
            var prefRow = await conn.QuerySingleOrDefaultAsync<(string LayoutJson, bool IsGlobalDefault)?>(new CommandDefinition("""
                SELECT layout::text, (company_id IS NULL) FROM print_template
                WHERE kind = 'DOCUMENT' AND doc_type = @DocType AND NOT is_deleted
                  AND (company_id = @CompanyId OR company_id IS NULL)
                  AND (id = @Preferred OR (@Preferred::uuid IS NULL AND is_default))
                ORDER BY company_id NULLS LAST
                LIMIT 1
                """, new { DocType = doc.DocType, CompanyId = companyId, Preferred = preferredTemplate }, cancellationToken: ct));
            if (prefRow is not { } pref)
                return null;

            // The stored layout goes through BrandTheme along with the flag saying whether the row
            // is global; an empty result means fallback.
            var layoutJson = await BrandTheme.ApplyAsync(conn, companyId, pref.LayoutJson, pref.IsGlobalDefault, ct);
            if (string.IsNullOrWhiteSpace(layoutJson)) return null;
            var data = await TemplatePayload.BuildAsync(conn, companyId, doc.Id, ct, includeImages: true,
                maskAmounts: maskAmounts);
            if (data is null) return null;

            // The parsed layout is disposed after rendering; invalid JSON throws into the catch
            // and gives the fallback.
            using var layoutDoc = System.Text.Json.JsonDocument.Parse(layoutJson);
            return await TemplatePdf.RenderAsync(layoutDoc.RootElement, data, ct);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Unknown codes print as the code itself, e.g. 'STN'.
    /// </summary>
    private static string DocTitle(string docType) => docType switch
    {
        "SQ" => "Quotation",
        "SO" => "Sales Order",
        "DN" => "Delivery Note",
        "PFI" => "Proforma Invoice",
        "SI" => "Tax Invoice",
        "SR" => "Sales Return",
        "PO" => "Purchase Order",
        "GRN" => "Goods Receipt",
        "PI" => "Purchase Invoice",
        "PR" => "Purchase Return",
        "POS" => "POS Receipt",
        "JC" => "Job Card",
        "AWV" => "Additional Work Voucher",
        "JCE" => "Estimate",
        _ => docType,
    };

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims, drops empty entries and removes
    /// case-insensitive duplicates, e.g. 'x; X\ny' gives 'x' and 'y'.
    /// </summary>
    private static IEnumerable<string> SplitRecipients(string? raw)
        => (raw ?? "")
            .Split([',', ';', '\n', '\r'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Columns of the INVOICE_SUBMIT query, filled by Dapper through the column aliases.
    /// </summary>
    private sealed class InvoiceShareRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string CompanyTrn { get; set; } = "";
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string PartyEmail { get; set; } = "";
        /// <summary>WhatsApp target. Stays free of the landline.</summary>
        public string? PartyMobile { get; set; }
        /// <summary>Landline. A valid last resort when no mobile is held.</summary>
        public string? PartyPhoneRaw { get; set; }
        public string Currency { get; set; } = "AED";
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal GrandTotal { get; set; }
    }

    /// <summary>
    /// Row for the generic document share path; unlike the invoice row it carries DocType and
    /// Status for the gates and BranchId for the branch scope.
    /// </summary>
    private sealed class DocumentShareRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string CompanyTrn { get; set; } = "";
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        /// <summary>WhatsApp target. Stays free of the landline.</summary>
        public string? PartyMobile { get; set; }
        /// <summary>Landline. A valid last resort when no mobile is held.</summary>
        public string? PartyPhoneRaw { get; set; }
        public Guid? BranchId { get; set; }
        public string Currency { get; set; } = "AED";
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal GrandTotal { get; set; }
    }

    /// <summary>
    /// One doc_line as read for the fallback text page, with rounded quantity and amounts.
    /// </summary>
    private sealed class InvoiceLineShareRow
    {
        public int LineNo { get; set; }
        public string ItemCode { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public string Uom { get; set; } = "";
        public decimal Rate { get; set; }
        public decimal VatAmt { get; set; }
        public decimal LineTotal { get; set; }
    }
}
