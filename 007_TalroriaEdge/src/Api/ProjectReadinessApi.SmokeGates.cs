/*
 * Derives four release-readiness items for one company from evidence already stored in PostgreSQL:
 * UAE e-invoicing production readiness, route and workflow smoke automation, remote browser
 * access, and the live pilot API journey. Each async gate method runs one Dapper query that
 * returns a single row of qualifying-row counts plus a latest-evidence timestamp. Zero counts
 * become RED or AMBER with a list of what is missing, and otherwise the gate reports GREEN. A
 * paired factory builds the result with fixed key, labels and description, so only status, notes,
 * next action and the two timestamps differ between outcomes.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Scores in three tiers. RED means no enabled settings or no qualifying invoice XML. AMBER
    /// means another evidence item is missing, or no live provider setting exists. GREEN requires
    /// all eleven counted signals to be positive.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> EInvoiceProductionGateAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Every subquery is scoped by @CompanyId and skips soft-deleted rows. Absent JSON keys
        // fail their checks, except countryCode: it defaults to 'AE', so a setting with no country
        // passes. parkMode and asp.sandbox default to true, so a setting must state parkMode false
        // to be transmit-ready and sandbox false to count as live. Queue counts use COUNT(DISTINCT
        // q.id) because the archive join can return several matching artifacts for one queue
        // entry.
        const string sql = """
SELECT
  COALESCE((
    SELECT COUNT(*)::int
    FROM app_setting
    WHERE company_id = @CompanyId AND key = @EInvoiceKey AND NOT is_deleted
      AND COALESCE((value->>'enabled')::bool, false)
      AND COALESCE(value->'asp'->>'code', '') <> ''
      AND COALESCE(value->'identity'->>'legalName', '') <> ''
      AND (COALESCE(value->'identity'->>'tin', '') <> ''
           OR COALESCE(value->'identity'->>'trn', '') <> '')
      AND COALESCE(value->'identity'->>'peppolParticipantId', '') <> ''
      AND COALESCE(value->'identity'->>'endpointSchemeId', '') <> ''
      AND COALESCE(value->'identity'->>'countryCode', 'AE') = 'AE'
  ), 0) AS EnabledSettingsRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM app_setting
    WHERE company_id = @CompanyId AND key = @EInvoiceKey AND NOT is_deleted
      AND COALESCE((value->>'enabled')::bool, false)
      AND NOT COALESCE((value->>'parkMode')::bool, true)
      AND COALESCE(value->'asp'->>'code', '') <> ''
      AND COALESCE(value->'asp'->>'baseUrl', '') <> ''
      AND COALESCE(value->'asp'->>'clientId', '') <> ''
      AND COALESCE(value->'identity'->>'legalName', '') <> ''
      AND (COALESCE(value->'identity'->>'tin', '') <> ''
           OR COALESCE(value->'identity'->>'trn', '') <> '')
      AND COALESCE(value->'identity'->>'peppolParticipantId', '') <> ''
      AND COALESCE(value->'identity'->>'endpointSchemeId', '') <> ''
      AND COALESCE(value->'identity'->>'countryCode', 'AE') = 'AE'
  ), 0) AS TransmitReadySettingsRows,
  -- A LIVE accredited ASP, as opposed to the built-in sandbox. Every "accepted by the
  -- ASP" artifact this gate counts can be produced by SandboxAspConnector, which
  -- answers in-process and never opens a socket. Without this signal the gate reports
  -- a production connector GREEN on entirely simulated traffic.
  COALESCE((
    SELECT COUNT(*)::int
    FROM app_setting
    WHERE company_id = @CompanyId AND key = @EInvoiceKey AND NOT is_deleted
      AND COALESCE((value->>'enabled')::bool, false)
      AND NOT COALESCE((value->'asp'->>'sandbox')::bool, true)
      AND COALESCE(value->'asp'->>'baseUrl', '') NOT LIKE 'mock://%'
      AND COALESCE(value->'asp'->>'baseUrl', '') LIKE 'https://%'
  ), 0) AS LiveAspRows,
  COALESCE((
    SELECT COUNT(DISTINCT q.id)::int
    FROM einvoice_queue q
    JOIN doc d ON d.id = q.doc_id AND d.company_id = q.company_id
    JOIN einvoice_archive a ON a.queue_id = q.id AND a.company_id = q.company_id
    WHERE q.company_id = @CompanyId
      AND q.direction = 'OUTBOUND'
      AND d.doc_type = 'SI'
      AND a.artifact_type = 'XML'
      AND a.content LIKE '%PINT-AE%'
      AND a.content LIKE '%<cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode>%'
      AND COALESCE(q.validation->>'local', '') = 'PASS'
      AND length(trim(COALESCE(q.idempotency_key, ''))) > 20
      AND length(trim(COALESCE(q.payload_hash, ''))) >= 32
      AND NOT q.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
  ), 0) AS InvoiceXmlRows,
  COALESCE((
    SELECT COUNT(DISTINCT q.id)::int
    FROM einvoice_queue q
    JOIN doc d ON d.id = q.doc_id AND d.company_id = q.company_id
    JOIN einvoice_archive a ON a.queue_id = q.id AND a.company_id = q.company_id
    WHERE q.company_id = @CompanyId
      AND q.direction = 'OUTBOUND'
      AND d.doc_type = 'SR'
      AND a.artifact_type = 'XML'
      AND a.content LIKE '%PINT-AE%'
      AND a.content LIKE '%<cbc:CreditNoteTypeCode>381</cbc:CreditNoteTypeCode>%'
      AND a.content LIKE '%<cac:BillingReference>%'
      AND length(trim(COALESCE(q.idempotency_key, ''))) > 20
      AND NOT q.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
  ), 0) AS CreditNoteXmlRows,
  COALESCE((
    SELECT COUNT(DISTINCT q.id)::int
    FROM einvoice_queue q
    WHERE q.company_id = @CompanyId
      AND q.direction = 'OUTBOUND'
      AND q.mode = 'TRANSMIT'
      AND q.status = 'ACCEPTED'
      AND q.accepted_at IS NOT NULL
      AND q.attempts > 0
      AND EXISTS (
        SELECT 1 FROM einvoice_archive a
        WHERE a.queue_id = q.id AND a.company_id = q.company_id
          AND a.artifact_type = 'ASP_REQUEST' AND NOT a.is_deleted
      )
      AND EXISTS (
        SELECT 1 FROM einvoice_archive a
        WHERE a.queue_id = q.id AND a.company_id = q.company_id
          AND a.artifact_type = 'MLR'
          AND length(trim(COALESCE(a.provider_msg_id, ''))) > 0
          AND NOT a.is_deleted
      )
      AND NOT q.is_deleted
  ), 0) AS AcceptedDispatchRows,
  COALESCE((
    SELECT COUNT(DISTINCT q.id)::int
    FROM einvoice_queue q
    WHERE q.company_id = @CompanyId
      AND q.direction = 'OUTBOUND'
      AND q.mode = 'TRANSMIT'
      AND q.status = 'REJECTED'
      AND q.rejected_at IS NOT NULL
      AND q.attempts > 0
      AND length(trim(COALESCE(q.error_text, ''))) > 0
      AND EXISTS (
        SELECT 1 FROM einvoice_archive a
        WHERE a.queue_id = q.id AND a.company_id = q.company_id
          AND a.artifact_type = 'ASP_RESPONSE' AND NOT a.is_deleted
      )
      AND NOT q.is_deleted
  ), 0) AS RejectedDispatchRows,
  COALESCE((
    SELECT COUNT(DISTINCT q.id)::int
    FROM einvoice_queue q
    JOIN doc d ON d.id = q.doc_id AND d.company_id = q.company_id
    WHERE q.company_id = @CompanyId
      AND q.direction = 'INBOUND'
      AND q.status = 'ACCEPTED'
      AND d.doc_type = 'PI'
      AND d.status = 'DRAFT'
      AND COALESCE((q.validation->>'matchedLines')::int, 0) > 0
      AND EXISTS (
        SELECT 1 FROM einvoice_archive a
        WHERE a.queue_id = q.id AND a.company_id = q.company_id
          AND a.artifact_type = 'INBOUND_XML' AND NOT a.is_deleted
      )
      AND EXISTS (
        SELECT 1
        FROM doc_line l
        WHERE l.doc_id = d.id AND l.ref_line_id IS NOT NULL AND NOT l.is_deleted
      )
      AND EXISTS (
        SELECT 1
        FROM doc_source_link l
        JOIN doc source_doc ON source_doc.id = l.source_doc_id
        WHERE l.doc_id = d.id
          AND source_doc.doc_type = 'GRN'
          AND NOT l.is_deleted
          AND NOT source_doc.is_deleted
      )
      AND NOT q.is_deleted AND NOT d.is_deleted
  ), 0) AS InboundMatchedRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.einvoice-schematron'
      AND COALESCE((data->>'invoiceValid')::bool, false)
      AND COALESCE((data->>'creditNoteValid')::bool, false)
      AND COALESCE((data->>'mandatoryFields')::bool, false)
      AND NOT is_deleted
  ), 0) AS SchematronRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.einvoice-retry'
      AND COALESCE((data->>'networkKill')::bool, false)
      AND COALESCE((data->>'queueDrained')::bool, false)
      AND COALESCE((data->>'idempotentNoDupes')::bool, false)
      AND NOT is_deleted
  ), 0) AS RetryRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.einvoice-rejection-flow'
      AND COALESCE((data->>'errorShown')::bool, false)
      AND COALESCE((data->>'creditNoteReissuePath')::bool, false)
      AND COALESCE((data->>'originalXmlArchived')::bool, false)
      AND NOT is_deleted
  ), 0) AS RejectionFlowRows,
  COALESCE((
    SELECT MAX(at)
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event IN (
        'admin.readiness.einvoice-schematron',
        'admin.readiness.einvoice-retry',
        'admin.readiness.einvoice-rejection-flow')
      AND NOT is_deleted
  ), NULL) AS LastAuditEvidenceAt,
  NULLIF(GREATEST(
      COALESCE((
        SELECT MAX(updated_at)
        FROM app_setting
        WHERE company_id = @CompanyId AND key = @EInvoiceKey AND NOT is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(updated_at)
        FROM einvoice_queue
        WHERE company_id = @CompanyId AND NOT is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(archived_at)
        FROM einvoice_archive
        WHERE company_id = @CompanyId AND NOT is_deleted
      ), '-infinity'::timestamptz),
      COALESCE((
        SELECT MAX(at)
        FROM audit_log
        WHERE company_id = @CompanyId
          AND event IN (
            'admin.readiness.einvoice-schematron',
            'admin.readiness.einvoice-retry',
            'admin.readiness.einvoice-rejection-flow')
          AND NOT is_deleted
      ), '-infinity'::timestamptz)
    ), '-infinity'::timestamptz) AS LastEvidenceAt
""";

        // The SELECT has no FROM clause, so it always yields exactly one row of scalar subqueries,
        // as QuerySingleAsync requires. Dapper maps that row onto EInvoiceProductionGateRow by
        // column alias. All settings counts read the single key "einvoice.uae".
        var row = await conn.QuerySingleAsync<EInvoiceProductionGateRow>(new CommandDefinition(
            sql,
            new { CompanyId = companyId, EInvoiceKey = "einvoice.uae" },
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

        // Items are appended in a fixed order, and that order carries into the notes and
        // next-action text. LiveAspRows is not added here; it is checked on its own, and only
        // after everything else passes.
        var missing = new List<string>();
        // Besides enabled, this needs an ASP code, a legal name, a TIN or TRN, a Peppol
        // participant id and an endpoint scheme id. The transmit-ready count also needs an ASP
        // base URL and client id.
        if (row.EnabledSettingsRows <= 0) missing.Add("enabled UAE e-invoicing settings and Peppol identity");
        if (row.TransmitReadySettingsRows <= 0) missing.Add("transmit-ready ASP settings with park mode off");
        // The invoice XML must belong to an outbound SI queue entry with local validation PASS.
        // After trimming, its idempotency key must be longer than 20 characters and its payload
        // hash at least 32.
        if (row.InvoiceXmlRows <= 0) missing.Add("PINT-AE tax invoice XML with local validation");
        // Unlike the invoice check, this needs no local validation or payload hash. It does need
        // the BillingReference element and the same idempotency-key length.
        if (row.CreditNoteXmlRows <= 0) missing.Add("PINT-AE credit note XML with original invoice reference");
        // Needs TRANSMIT mode, accepted_at set, at least one attempt, an ASP_REQUEST archive, and
        // an MLR archive with a non-blank provider message id.
        if (row.AcceptedDispatchRows <= 0) missing.Add("accepted ASP dispatch with request and MLR archive");
        // Needs REJECTED status, rejected_at set, at least one attempt, non-blank error text and
        // an ASP_RESPONSE archive.
        if (row.RejectedDispatchRows <= 0) missing.Add("rejected ASP response in fix queue");
        // Needs an accepted inbound entry whose document is a DRAFT PI with matchedLines above
        // zero. It must also have an INBOUND_XML archive, at least one line with a ref_line_id,
        // and a source link to a non-deleted GRN.
        if (row.InboundMatchedRows <= 0) missing.Add("inbound supplier XML drafted to matched PI");
        // Each audit check counts only rows where all three of its flags are true in one row;
        // flags spread across separate runs do not combine. Any number of passing rows satisfies
        // the check.
        if (row.SchematronRows <= 0) missing.Add("recorded mandatory-field check on invoice and credit note");
        if (row.RetryRows <= 0) missing.Add("network retry/idempotency/no-duplicate evidence");
        if (row.RejectionFlowRows <= 0) missing.Add("rejection correction and reissue workflow evidence");

        // LastEvidenceAt is the newest of the settings update, queue update, archive time and
        // readiness audit time. Each falls back to -infinity, and NULLIF turns an all-empty result
        // back into NULL. For example, a lone settings row updated at T gives T, and no rows at
        // all gives NULL.
        var lastEvidenceAt = ToOffset(row.LastEvidenceAt);
        // RED depends only on these two counts. Settings enabled but no validated SI XML gives RED
        // even if every other count is positive. Both present with only RetryRows zero gives
        // AMBER.
        if (row.EnabledSettingsRows <= 0 || row.InvoiceXmlRows <= 0)
        {
            // verifiedAt is null on every non-GREEN outcome. updatedAt still carries the latest
            // evidence time, so recent activity shows even while the gate fails.
            return EInvoiceProductionGate(
                "RED",
                $"Derived from UAE e-invoicing evidence: missing {string.Join(", ", missing)}.",
                "Enable UAE e-invoicing, complete Peppol identity/ASP settings and queue one locally validated SI XML.",
                null,
                lastEvidenceAt);
        }

        // Reached only with settings and invoice XML present, so missing holds between one and
        // eight of the remaining items.
        if (missing.Count > 0)
        {
            // The same missing list feeds both the notes and the next action, so both show
            // identical items in identical order.
            return EInvoiceProductionGate(
                "AMBER",
                $"Derived from UAE e-invoicing evidence: settings/XML evidence exists, but missing {string.Join(", ", missing)}.",
                $"Complete compliance launch evidence: {string.Join(", ", missing)}.",
                null,
                lastEvidenceAt);
        }

        // The local lane is complete: settings, XML, dispatch, rejection and inbound matching
        // all produce artifacts. But every one of those "accepted by the ASP" artifacts can
        // come from the built-in sandbox connector, which answers in-process and never
        // contacts a provider. Without a live accredited ASP the gate would otherwise turn
        // GREEN with zero real network traffic behind it.
        if (row.LiveAspRows <= 0)
        {
            return EInvoiceProductionGate(
                "AMBER",
                "Every local step passes, but this evidence was produced against the built-in sandbox connector, "
                + "which answers in-process and never contacts an ASP. No invoice has been transmitted to an "
                + "accredited provider from this installation.",
                "Connect an accredited ASP (real https endpoint, sandbox off) and re-run the lane end to end.",
                null,
                lastEvidenceAt);
        }

        // GREEN is the only outcome that sets verifiedAt, and it uses the same latest-evidence
        // time as updatedAt.
        return EInvoiceProductionGate(
            "GREEN",
            "Derived from UAE e-invoicing evidence against a live accredited ASP: transmit-ready settings, PINT-AE invoice and credit-note XML, accepted/rejected ASP artifacts, inbound supplier PI matching, a recorded mandatory-field check, retry/idempotency and rejection-flow evidence are present.",
            "Keep accredited-provider credentials and evidence current, and re-run the mandatory-field and retry fixtures before customer go-live.",
            lastEvidenceAt,
            lastEvidenceAt);
    }

    /// <summary>
    /// Arguments are positional, so their order decides which DTO field receives each value.
    /// Swapping the notes and nextAction parameters, for example, would put each text in the
    /// other's field.
    /// </summary>
    private static ProjectReadinessItemDto EInvoiceProductionGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt) => new(
            GapEInvoiceProductionKey,
            "8. UAE compliance/e-invoicing",
            "Compliance",
            "PINT AE",
            "Production e-invoicing connector",
            "/settings/e-invoicing",
            "COMPLIANCE",
            status,
            1,
            "SI, SR, inbound supplier PI, ASP accept/reject, retry/idempotency, a recorded mandatory-field check and an immutable XML/MLR archive are evidenced for the UAE PINT AE lane, against a live accredited ASP rather than the built-in sandbox.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);

    /// <summary>
    /// Two-level gate: route and workflow smoke evidence lift it out of RED, and report-catalog
    /// plus browser/API evidence are needed on top of those for GREEN.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> RouteSmokeAutomationGateAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // The route, workflow and report thresholds are literals, while the browser route
        // thresholds come from the @CriticalBrowserRouteCount and @PilotBrowserRouteCount
        // parameters. pending defaults to 999999, so a report run that omits it fails.
        // LastEvidenceAt takes the newest of the four events whether or not that run passed.
        const string sql = """
SELECT
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.route-smoke'
      AND COALESCE((data->>'navRoutes')::int, 0) >= 100
      AND COALESCE((data->>'readinessRoutes')::int, 0) >= 100
      AND COALESCE((data->>'criticalRoutes')::int, 0) >= 18
      AND COALESCE((data->>'pilotRoutes')::int, 0) >= 13
      AND COALESCE((data->>'explicitAppRoutes')::int, 0) >= 120
      AND COALESCE((data->>'passed')::bool, false)
      AND NOT is_deleted
  ), 0) AS RouteSmokeRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.workflow-smoke'
      AND COALESCE((data->>'workflowContracts')::int, 0) >= 7
      AND COALESCE((data->>'explicitRoutes')::int, 0) >= 120
      AND COALESCE((data->>'edgeEndpoints')::int, 0) >= 200
      AND COALESCE((data->>'passed')::bool, false)
      AND NOT is_deleted
  ), 0) AS WorkflowSmokeRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.report-catalog-smoke'
      AND COALESCE((data->>'reports')::int, 0) >= 200
      AND COALESCE((data->>'endpointBacked')::int, 0) >= 200
      AND COALESCE((data->>'pending')::int, 999999) = 0
      AND COALESCE((data->>'passed')::bool, false)
      AND NOT is_deleted
  ), 0) AS ReportSmokeRows,
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.browser-api-smoke'
      AND COALESCE((data->>'loginRender')::bool, false)
      AND COALESCE((data->>'dashboardRender')::bool, false)
      AND COALESCE((data->>'criticalRoutesRender')::int, 0) >= @CriticalBrowserRouteCount
      AND COALESCE((data->>'pilotFormsOpen')::int, 0) >= @PilotBrowserRouteCount
      AND COALESCE((data->>'pilotTextChecks')::int, 0) >= @PilotBrowserRouteCount
      AND COALESCE((data->>'mobileViewport')::bool, false)
      AND COALESCE((data->>'apiHealth')::bool, false)
      AND NOT is_deleted
  ), 0) AS BrowserApiSmokeRows,
  COALESCE((
    SELECT MAX(at)
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event IN (
        'admin.readiness.route-smoke',
        'admin.readiness.workflow-smoke',
        'admin.readiness.report-catalog-smoke',
        'admin.readiness.browser-api-smoke')
      AND NOT is_deleted
  ), NULL) AS LastEvidenceAt
""";

        // The anonymous object's property names are inferred from the class members and must match
        // the @-parameter names in the SQL for Dapper to bind them.
        var row = await conn.QuerySingleAsync<RouteSmokeAutomationGateRow>(new CommandDefinition(
            sql,
            new
            {
                CompanyId = companyId,
                CriticalBrowserRouteCount,
                PilotBrowserRouteCount
            },
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

        // The order of these checks sets the order of items in the notes and next-action text.
        var missing = new List<string>();
        if (row.RouteSmokeRows <= 0) missing.Add("route smoke evidence");
        if (row.WorkflowSmokeRows <= 0) missing.Add("pilot workflow smoke evidence");
        if (row.ReportSmokeRows <= 0) missing.Add("report catalog smoke evidence");
        if (row.BrowserApiSmokeRows <= 0) missing.Add("browser visual/API smoke evidence");

        // Because LastEvidenceAt ignores the pass conditions, a failing run still refreshes
        // updatedAt here.
        var lastEvidenceAt = ToOffset(row.LastEvidenceAt);
        // Route and workflow passing with no browser evidence gives AMBER that lists only "browser
        // visual/API smoke evidence". Missing either of the first two gives RED, whatever else is
        // present.
        if (row.RouteSmokeRows <= 0 || row.WorkflowSmokeRows <= 0)
        {
            return RouteSmokeAutomationGate(
                "RED",
                $"Derived from smoke automation evidence: missing {string.Join(", ", missing)}.",
                "Run npm route and workflow smoke, capture the counts in readiness evidence, then run browser/API smoke.",
                null,
                lastEvidenceAt);
        }

        // Reached only with route and workflow evidence, so missing can hold only the
        // report-catalog and browser/API items.
        if (missing.Count > 0)
        {
            return RouteSmokeAutomationGate(
                "AMBER",
                $"Derived from smoke automation evidence: route and workflow smoke passed, but missing {string.Join(", ", missing)}.",
                $"Complete release smoke evidence: {string.Join(", ", missing)}.",
                null,
                lastEvidenceAt);
        }

        // Reached only when all four smoke counts are positive.
        return RouteSmokeAutomationGate(
            "GREEN",
            "Derived from smoke automation evidence: route coverage, pilot workflow contracts, report catalog backing and browser/API critical workflow smoke are present.",
            "Keep route, workflow, report and browser/API smoke in every release candidate build.",
            lastEvidenceAt,
            lastEvidenceAt);
    }

    /// <summary>
    /// Same fixed-metadata shape as the e-invoicing factory, with only status, notes, next action
    /// and the two timestamps varying.
    /// </summary>
    private static ProjectReadinessItemDto RouteSmokeAutomationGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt) => new(
            GapRouteSmokeAutomationKey,
            "1. Menu-by-menu QA",
            "Release",
            "Automation",
            "Automated route and workflow smoke",
            "/admin/readiness",
            "TEST",
            status,
            2,
            "Web builds run route, pilot workflow and report catalog smoke; browser/API smoke proves critical routes render and core forms open on desktop/mobile.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);

    /// <summary>
    /// Binary gate: a single passing web-gateway smoke row gives GREEN, and none gives RED. This
    /// gate has no AMBER state.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> RemoteBrowserAccessGateAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // A row passes only with the passed flag true, an HTTP status between 200 and 399, and
        // five non-empty identifiers. An absent status defaults to 0 and fails. LastEvidenceAt
        // counts every non-deleted web-gateway-smoke row, failing or not.
        const string sql = """
SELECT
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.web-gateway-smoke'
      AND COALESCE((data->>'passed')::bool, false)
      AND COALESCE((data->>'httpStatus')::int, 0) BETWEEN 200 AND 399
      AND COALESCE(data->>'platformBaseUrl', '') <> ''
      AND COALESCE(data->>'licenceId', '') <> ''
      AND COALESCE(data->>'activationId', '') <> ''
      AND COALESCE(data->>'edgeDeviceId', '') <> ''
      AND COALESCE(data->>'edgePath', '') <> ''
      AND NOT is_deleted
  ), 0) AS EvidenceRows,
  COALESCE((
    SELECT MAX(at)
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.web-gateway-smoke'
      AND NOT is_deleted
  ), NULL) AS LastEvidenceAt
""";

        // The single-row SELECT guarantees exactly one result for QuerySingleAsync.
        var row = await conn.QuerySingleAsync<RemoteBrowserAccessGateRow>(new CommandDefinition(
            sql,
            new { CompanyId = companyId },
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

        // On the RED branch this can still be non-null when only failing runs were recorded.
        var lastEvidenceAt = ToOffset(row.LastEvidenceAt);
        if (row.EvidenceRows <= 0)
        {
            // verifiedAt is null because no passing evidence exists.
            return RemoteBrowserAccessGate(
                "RED",
                "Derived from remote browser evidence: no passing web-gateway smoke has been recorded against Platform.Api, Relay and a connected installed Edge.",
                "Run npm run smoke:web-gateway with portal credentials, licence id and activation id, then post admin.readiness.web-gateway-smoke evidence.",
                null,
                lastEvidenceAt);
        }

        // Both timestamps take the newest web-gateway-smoke time, which may come from a later
        // failing run rather than the passing one.
        return RemoteBrowserAccessGate(
            "GREEN",
            "Derived from remote browser evidence: a portal-authenticated browser gateway session proxied an outside-network request through Platform.Api and Relay to a connected installed Edge.",
            "Keep web-gateway smoke evidence current for every deployed Platform/Relay/Edge release candidate.",
            lastEvidenceAt,
            lastEvidenceAt);
    }

    /// <summary>
    /// Fixed metadata; only status, notes, next action and the two timestamps vary.
    /// </summary>
    private static ProjectReadinessItemDto RemoteBrowserAccessGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt) => new(
            GapRemoteBrowserAccessKey,
            "Cross-cutting remote access",
            "Platform",
            "Remote web",
            "Browser access outside shop",
            "/settings/remote-access",
            "DEPLOYMENT",
            status,
            1,
            "Customers can open Talroria Garage Pro in a browser from outside the shop through an authenticated hosted web gateway or relay, without router port forwarding, public IP, VPN or sharing the LAN-only URL.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);

    /// <summary>
    /// Binary gate on one audit event: at least one fully passing pilot run gives GREEN, and
    /// otherwise RED.
    /// </summary>
    private static async Task<ProjectReadinessItemDto> PilotApiSmokeGateAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // A passing row needs at least 20 passed steps, and failedSteps exactly 0; failedSteps
        // defaults to 999999, so an absent key fails. It also needs all nine area flags true and a
        // non-empty pilotDate. All conditions must hold in the same row.
        const string sql = """
SELECT
  COALESCE((
    SELECT COUNT(*)::int
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.pilot-api-smoke'
      AND COALESCE((data->>'passed')::bool, false)
      AND COALESCE((data->>'stepsPassed')::int, 0) >= 20
      AND COALESCE((data->>'failedSteps')::int, 999999) = 0
      AND COALESCE((data->>'items')::bool, false)
      AND COALESCE((data->>'purchase')::bool, false)
      AND COALESCE((data->>'salesPos')::bool, false)
      AND COALESCE((data->>'payments')::bool, false)
      AND COALESCE((data->>'dayEnd')::bool, false)
      AND COALESCE((data->>'reports')::bool, false)
      AND COALESCE((data->>'templates')::bool, false)
      AND COALESCE((data->>'backupRestoreVerified')::bool, false)
      AND COALESCE((data->>'auditLog')::bool, false)
      AND COALESCE(data->>'pilotDate', '') <> ''
      AND NOT is_deleted
  ), 0) AS EvidenceRows,
  COALESCE((
    SELECT MAX(at)
    FROM audit_log
    WHERE company_id = @CompanyId
      AND event = 'admin.readiness.pilot-api-smoke'
      AND NOT is_deleted
  ), NULL) AS LastEvidenceAt
""";

        // The result row is mapped onto PilotApiSmokeGateRow by column alias.
        var row = await conn.QuerySingleAsync<PilotApiSmokeGateRow>(new CommandDefinition(
            sql,
            new { CompanyId = companyId },
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

        var lastEvidenceAt = ToOffset(row.LastEvidenceAt);
        // A run that passed every step but left backupRestoreVerified false or absent still lands
        // here as RED.
        if (row.EvidenceRows <= 0)
        {
            // lastEvidenceAt may come from a failing run, so updatedAt can move while the gate
            // stays RED.
            return PilotApiSmokeGate(
                "RED",
                "Derived from live pilot evidence: no passing live API journey with backup restore-test evidence has been recorded.",
                "Run the live pilot API smoke with a backup passphrase on the installed/QA Edge and post readiness evidence.",
                null,
                lastEvidenceAt);
        }

        // As with the other gates, verifiedAt and updatedAt share the newest event time, not
        // necessarily that of the passing run.
        return PilotApiSmokeGate(
            "GREEN",
            "Derived from live pilot evidence: Items, Purchase, Sales/POS, Receipt/Payment, Day End, Reports, Templates, Backup restore-test and Audit Log checks all passed against a running Edge.",
            "Keep this live pilot API smoke evidence current for every release candidate and pilot shop database.",
            lastEvidenceAt,
            lastEvidenceAt);
    }

    /// <summary>
    /// Positional arguments follow the DTO constructor order; only status, notes, next action and
    /// the timestamps vary.
    /// </summary>
    private static ProjectReadinessItemDto PilotApiSmokeGate(
        string status,
        string notes,
        string nextAction,
        DateTimeOffset? verifiedAt,
        DateTimeOffset? updatedAt) => new(
            PilotApiSmokeKey,
            "0. Controlled pilot slice",
            "Release",
            "Live API",
            "Live pilot API journey",
            "/admin/readiness",
            "TEST",
            status,
            1,
            "The live installed Edge completes Items -> Purchase -> Sales/POS -> Receipt/Payment -> Day End -> Reports -> Templates -> Backup restore-test -> Audit Log through authenticated APIs.",
            nextAction,
            "",
            notes,
            verifiedAt,
            updatedAt);
}
