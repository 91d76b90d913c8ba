/*
 * Serves the UAE e-invoicing endpoints: a draft PINT-AE XML download, copying the company's
 * identity into the saved e-invoice settings, and a readiness report. Each public handler first
 * checks the EInvoice feature gate, then resolves the company from the request scope. It then
 * opens one connection and passes it to the shared loaders. Settings live as JSON under the key
 * "einvoice.uae" in app_setting. The readiness report and its invoice list judge documents with
 * PlainProblems, the same check the draft download returns, so their states agree. A sandbox
 * provider connector picks its outcome from the provider's base URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// UAE e-invoicing: draft PINT-AE files, the accredited provider queue, and a "not sent yet" banner.
/// </summary>
internal static partial class EInvoiceApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the settings JSON is both
    /// read and written with these options, so the stored shape round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>Document types that can be turned into an e-invoice file. Anything else is out.</summary>
    private static readonly HashSet<string> SupportedDocTypes = new(StringComparer.Ordinal) { "SI", "SR" };

    private sealed record QueueStored(
        Guid Id,
        string Status,
        string Mode,
        string AspCode,
        string IdempotencyKey,
        string PayloadHash,
        Guid InvoiceUuid);

    private sealed partial record ArchiveStored(Guid Id, string ContentHash);

    /// <summary>
    /// NotFound defaults to false and lets a caller tell a missing record apart from other queue
    /// failures without parsing the message.
    /// </summary>
    private sealed class EInvoiceQueueException(string message, bool notFound = false) : Exception(message)
    {
        public bool NotFound { get; } = notFound;
    }

    /// <summary>
    /// Never contacts a network; the outcome comes from the configured BaseUrl prefix and the
    /// Sandbox flag, checked in a fixed order.
    /// </summary>
    private sealed class SandboxAspConnector(EInvoiceAspSettingsDto asp) : IAspConnector
    {
        public Task<AspSubmitResult> SubmitAsync(AspSubmitRequest request, CancellationToken ct)
        {
            // The rest of the method is synchronous, so this is the only point where cancellation
            // is honoured.
            ct.ThrowIfCancellationRequested();
            // A null BaseUrl becomes empty, so every prefix check below simply fails and the
            // Sandbox flag decides.
            var endpoint = (asp.BaseUrl ?? "").Trim();
            // The "N" format writes the UUID as 32 hex digits without hyphens, so a provider code
            // "X" gives "X-" followed by those digits.
            var id = $"{asp.Code}-{request.InvoiceUuid:N}";
            // The fail and reject prefixes are tested before the Sandbox flag, so they win even
            // when Sandbox is true.
            if (endpoint.StartsWith("mock://fail", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("mock ASP endpoint is unavailable");
            if (endpoint.StartsWith("mock://reject", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(AspSubmitResult.AsRejected(id, "Rejected by sandbox ASP: mandatory-field validation failed."));
            // With Sandbox set, any URL that is not a fail or reject mock is accepted.
            if (asp.Sandbox || endpoint.StartsWith("mock://accept", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(AspSubmitResult.AsAccepted(id, "Sandbox ASP accepted the invoice."));

            // Neither sandbox nor an accept mock: a Failed result is returned rather than an
            // exception, unlike the mock fail URL.
            return Task.FromResult(AspSubmitResult.AsFailed(
                $"No live ASP connector is installed for {asp.Code}; enable sandbox or park mode until credentials are connected."));
        }
    }

    /// <summary>
    /// Read-only: builds the draft in memory and writes nothing back to the database.
    /// </summary>
    public static async Task<IResult> DraftXmlAsync(
        Guid docId,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // FeatureGate yields an error result when the company is not entitled; the pattern match
        // returns it unchanged.
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.EInvoice) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var doc = await LoadDocForQueueAsync(conn, null, companyId, docId, ct);
        if (doc is null)
            return ApiErrors.NotFound($"Document {docId} was not found.");
        // A found document that is not an SI or SR in SUBMITTED status gets a validation error,
        // not a not-found error.
        if (!SupportedDocTypes.Contains(doc.Header.DocType) || doc.Header.Status != "SUBMITTED")
            return ApiErrors.Validation("Only an issued invoice or credit note can be turned into an e-invoice file.");

        var settings = await LoadSettingsAsync(conn, companyId, ct);
        // Problems travel with the file instead of blocking it, so a draft is produced even when
        // details are missing.
        var problems = PlainProblems(doc);
        // When the document has no stored UUID a new one is made on every call, so two downloads
        // of such a document carry different UUIDs.
        var invoiceUuid = doc.Header.InvoiceUuid ?? Guid.NewGuid();
        // Fold the UUID into the document so the file a person downloads carries it.
        var documentForFile = doc with { Header = doc.Header with { InvoiceUuid = invoiceUuid } };
        var body = BuildXml(settings, documentForFile);
        // Plain, recognisable, validator-ignored statement that this file is from Talroria Garage Pro.
        var draft = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                    + "<!-- DRAFT PINT-AE file made by Talroria Garage Pro. Not validated by an accredited service provider. Not sent. -->\n"
                    + body;
        const string note = "Draft - your accredited provider has to check this file before it can be sent. Nothing has been sent.";
        // The file name is the document number plus "-draft.xml", for example "SI-0042" gives
        // "SI-0042-draft.xml".
        return Results.Ok(new EInvoiceDraftXmlDto(docId, doc.Header.DocNo, doc.Header.DocNo + "-draft.xml", draft, problems, note));
    }

    /// <summary>
    /// Replaces only the Identity part of the saved settings with the company profile, keeping
    /// every other saved field.
    /// </summary>
    public static async Task<IResult> UseCompanyDetailsAsync(
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.EInvoice) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Soft-deleted rows are skipped, so a deleted setting counts as absent and defaults are
        // used.
        var raw = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(@"SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
                new { CompanyId = companyId, Key = "einvoice.uae" }, flags: CommandFlags.Buffered, cancellationToken: ct));
        EInvoiceSettingsDto saved;
        // Blank text or a JSON null gives the defaults; malformed JSON also falls back to
        // defaults, and the upsert below then overwrites the bad row.
        try { saved = string.IsNullOrWhiteSpace(raw) ? EInvoiceSettingsDto.Defaults : (JsonSerializer.Deserialize<EInvoiceSettingsDto>(raw!, JsonOpts) ?? EInvoiceSettingsDto.Defaults).Normalized(); }
        catch (JsonException) { saved = EInvoiceSettingsDto.Defaults; }
        var row = await CompanyIdentityAsync(conn, companyId, ct);
        // Identity is normalized, and then the whole settings object is normalized again before it
        // is saved.
        var next = (saved with { Identity = IdentityFrom(row, new EInvoiceIdentitySettingsDto("", "", "", "", "", "DU", "AE")).Normalized() }).Normalized();
        // The upsert relies on a unique (company_id, key) and clears is_deleted, so a previously
        // deleted setting is revived.
        await conn.ExecuteAsync(
            new CommandDefinition(
                @"INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false",
                new { CompanyId = companyId, Key = "einvoice.uae", Value = JsonSerializer.Serialize(next, JsonOpts), UserId = userId },
                flags: CommandFlags.Buffered, cancellationToken: ct));

        // The response is exactly what was stored.
        return Results.Ok(next);
    }

    public static async Task<IResult> ReadinessAsync(
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.EInvoice) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var identity = await CompanyIdentityAsync(conn, companyId, ct);
        var settings = await LoadSettingsAsync(conn, companyId, ct);
        // Only the 300 most recent invoices are examined, so the Draft, Ready, Sent, Rejected and
        // NotRequired figures cover at most that many.
        var list = await BuildInvoiceListAsync(conn, companyId, 300, ct);

        // Non-digit characters such as spaces or dashes are removed before the result is checked
        // against 15.
        var trnOk = IsDigits(new string((identity.Trn ?? "").Where(char.IsDigit).ToArray()), 15);
        var emirate = UaeEmirates.Normalize(identity.EmirateCode);
        // The address column may hold JSON text, so an empty object or a literal null counts as
        // missing.
        var addressOk = !string.IsNullOrWhiteSpace(identity.Address) && identity.Address != "{}" && identity.Address != "null";
        // Customers invoiced in the last year that have no tax number, cash customers aside.
        var noTrn = await conn.ExecuteScalarAsync<int>(
            new CommandDefinition(@"SELECT COUNT(DISTINCT p.id)::int
FROM party p
JOIN doc d ON d.party_id = p.id AND d.company_id = p.company_id AND NOT d.is_deleted
          AND d.status = 'SUBMITTED' AND d.doc_type = 'SI' AND d.doc_date >= (current_date - 365)
WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind IN ('CUSTOMER', 'BOTH')
  AND COALESCE(NULLIF(btrim(p.trn), ''), NULLIF(btrim(p.tin), '')) IS NULL
  AND p.type <> 'CASH'",
                new { CompanyId = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Counts lines, not documents, and includes credit notes, unlike the customer query above,
        // which looks only at invoices.
        var noTax = await conn.ExecuteScalarAsync<int>(
            new CommandDefinition(@"SELECT COUNT(*)::int
FROM doc_line l JOIN doc d ON d.id = l.doc_id
WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND NOT l.is_deleted AND d.status = 'SUBMITTED'
  AND d.doc_type IN ('SI', 'SR') AND l.tax_code_id IS NULL AND d.doc_date >= (current_date - 365)",
                new { CompanyId = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));

        // The display name is preferred, then the provider code; an empty result means no provider
        // has been chosen.
        var providerName = string.IsNullOrWhiteSpace(settings.Asp?.DisplayName)
            ? settings.Asp?.Code ?? ""
            : settings.Asp.DisplayName;
        var providerChosen = !string.IsNullOrWhiteSpace(providerName);
        var checks = new List<EInvoiceCheckDto>
        {
            trnOk
                ? new EInvoiceCheckDto("company-trn", "OK", "Your company's tax registration number (TRN) is set.", "It is 15 digits.", null, null)
                : new EInvoiceCheckDto("company-trn", "FIX", "Your company's tax registration number (TRN) is missing.",
                    "Every e-invoice carries it. It is 15 digits and is printed on your VAT certificate.", "/settings/company", null),
            (emirate is not null && addressOk)
                ? new EInvoiceCheckDto("company-address", "OK", "Your company's address and emirate are set.", "They go on every invoice.", null, null)
                : new EInvoiceCheckDto("company-address", "FIX", "Your company's address or emirate is missing.",
                    "Set the address and the emirate in the company profile.", "/settings/company", null),
            noTrn == 0
                ? new EInvoiceCheckDto("customer-trn", "OK", "Every customer you invoiced this year has a TRN.", "Private persons can be left without one.", null, null)
                : new EInvoiceCheckDto("customer-trn", "INFO", "Some customers you invoiced this year have no TRN.",
                    "Companies and fleets need one on their invoice. A private person does not.", "/sales/customers", noTrn),
            noTax == 0
                ? new EInvoiceCheckDto("item-tax", "OK", "Every invoice line has a VAT code.", "Parts and labour all say how they are taxed.", null, null)
                : new EInvoiceCheckDto("item-tax", "FIX", "Some invoice lines have no VAT code.",
                    "Open the parts and services and give each a VAT code.", "/inventory/items", noTax),
            providerChosen
                ? new EInvoiceCheckDto("provider", "OK", "You have chosen a provider.", providerName, null, null)
                : new EInvoiceCheckDto("provider", "FIX", "Choose your accredited e-invoicing provider.",
                    "Type the name of the provider you will use. You can change it later.", null, null),
            new EInvoiceCheckDto("provider-key", "COMING", "Connecting to your provider is not available yet.",
                "When it is, you will enter the provider's key here. Until then nothing is sent.", null, null),
            list.Draft == 0
                ? new EInvoiceCheckDto("invoices", "OK", "No recent invoice is waiting on missing details.", "", null, null)
                : new EInvoiceCheckDto("invoices", "FIX", "Some recent invoices are missing details.",
                    "Open the list below to see what each one needs.", null, list.Draft),
        };
        // Only OK counts as ready; the provider-key check is always COMING, so ready can reach at
        // most one less than the number of checks.
        var ready = checks.Count(x => x.Status == "OK");
        // Launched is fixed to false and the status is always "UNCONFIRMED".
        return Results.Ok(new EInvoiceReadinessDto(
            checks,
            ready,
            checks.Count,
            providerName,
            providerChosen,
            list.Draft,
            list.Ready,
            list.Sent,
            list.Rejected,
            false /*Launched*/,
            SendBanner,
            DeadlineNote,
            "UNCONFIRMED",
            list.NotRequired));
    }

    /// <summary>
    /// The invoice list with its state worked out - shared by the page and the readiness count.
    /// An invoice whose only gap is a private customer's missing tax number is "not required".
    /// </summary>
    private static async Task<EInvoiceInvoiceListDto> BuildInvoiceListAsync(
        NpgsqlConnection conn, Guid companyId, int take, CancellationToken ct)
    {
        // The columns the page needs.
        const string sql = @"SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS DocType, d.doc_date::text AS DocDate,
       COALESCE(p.legal_name, p.name) AS Party, d.grand_total AS Total, d.currency AS Currency,
       q.id AS QueueId, q.status AS QueueStatus, q.error_text AS ErrorText,
       p.type AS PartyType, upper(p.extra->>'garageType') AS GarageType
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN einvoice_queue q ON q.doc_id = d.id AND q.company_id = d.company_id
                           AND q.direction = 'OUTBOUND' AND NOT q.is_deleted
WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status = 'SUBMITTED'
  AND d.doc_type IN ('SI', 'SR')
ORDER BY d.doc_date DESC, d.doc_no DESC
LIMIT @Take";
        // The rows are buffered into a list so the reader is closed before the loop runs further
        // queries on the same connection, which Npgsql does not allow while a reader is open.
        var rows = (await conn.QueryAsync<RecentDocRow>(
            new CommandDefinition(sql, new { CompanyId = companyId, Take = take }, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        var items = new List<EInvoiceInvoiceRowDto>(rows.Count);
        // Each row costs a separate document load, so one call makes up to take extra round trips.
        foreach (var r in rows)
        {
            // What is still missing on it, straight from the document - the same check the
            // file-builder runs, so a "ready" here cannot disagree with it later.
            var doc = await LoadDocForQueueAsync(conn, null, companyId, r.Id, ct);
            // A document that cannot be loaded gets one problem, so it shows as DRAFT unless its
            // queue status says otherwise.
            var problems = doc is null ? new List<string> { "The invoice could not be read." } : PlainProblems(doc);
            // A garage's own customer - the INDIVIDUAL type or a cash customer - may have no tax
            // number. So a garage invoice whose only gap is the missing TRN is "not required", not
            // a problem.
            var noTrnAllowed = r.GarageType == "INDIVIDUAL" || r.PartyType == "CASH" || r.Party is null;
            // At least one problem is required, and every problem must be the private-customer TRN
            // one or the missing-name one; for a cash customer with only those two the row is
            // NOT_REQUIRED, but adding a missing VAT code makes it DRAFT.
            var trnOnlyGap = noTrnAllowed && problems.Count > 0
                             && problems.All(x => x == PrivateCustomerProblem || x == "The customer has no name on the invoice.");

            // The label comes from the queue row, else from what is missing.
            var state = r.QueueStatus switch
            {
                "ACCEPTED" or "SENT" or "SENDING" => "SENT",
                "REJECTED" or "FAILED" => "REJECTED",
                _ when trnOnlyGap => "NOT_REQUIRED",
                _ => problems.Count == 0 ? "READY" : "DRAFT",
            };
            // A DRAFT row carries the missing details; any other state leaves the list empty.
            var shown = state == "DRAFT" ? problems : new List<string>();
            // Currency is trimmed because the stored value may carry padding.
            items.Add(new EInvoiceInvoiceRowDto(r.Id, r.DocNo, r.DocType, r.DocDate,
                r.Party ?? "", r.Total, r.Currency.Trim(), state, shown, r.QueueId, r.ErrorText));
        }
        // The counts are taken from the rows built here, so the totals always match the returned
        // list.
        return new EInvoiceInvoiceListDto(
            items,
            items.Count(r => r.State == "DRAFT"),
            items.Count(r => r.State == "READY"),
            items.Count(r => r.State == "SENT"),
            items.Count(r => r.State == "REJECTED"),
            items.Count(r => r.State == "NOT_REQUIRED"));
    }
}
