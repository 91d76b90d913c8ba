/*
 * Handles a whole-form update of a garage job card. It checks access, price visibility and job
 * status, then rebuilds a complete document submission from the stored header and line rows, with
 * the form's fields laid over them, and hands it to the draft-save or amend path. UpdateAsync runs
 * the gates and then calls BuildRequestAsync inside a repeatable-read transaction, which reads the
 * header and lines again and re-checks the row version. Lines are rebuilt only from stored rows,
 * each carrying its persisted key. The jsonb helpers read values from the stored extra column and
 * treat missing or malformed JSON as an empty object.
 */
using System.Data;
using System.Globalization;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>Whole-form update of a saved job card (header + lines). It takes the full form and merges
/// it over the stored document: <c>ref_doc_id</c> is kept, and the persisted <c>doc_line.garage_line_key</c>
/// rides through as each line's <c>LineKey</c> so re-saved lines keep their identity. A <c>DRAFT</c> is
/// re-saved as a draft; an open job that has not reached a terminal workflow state is amended.</summary>
internal static class GarageJobHeader
{
    /// <summary>
    /// Returned as the Forbidden message when the caller cannot see prices, before any database
    /// work.
    /// </summary>
    internal const string PricesRequiredMessage = "Missing permission garage.prices.view.";

    /// <summary>
    /// Gates run in a fixed order, and the first failure is returned: entitlement, body present,
    /// price visibility, load, cancelled, terminal workflow, then row version. Only after all pass
    /// is the submission built and routed by status.
    /// </summary>
    public static async Task<IResult> UpdateAsync(
        Guid id,
        UpdateJobHeaderRequest? req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IUserContextAccessor users,
        IPostingEngine posting,
        CancellationToken ct)
    {
        // Gate returns an error result when access is denied and null otherwise, so the
        // entitlement check comes before the body check.
        var denied = GarageAccess.Gate(ent);
        if (denied is not null) return denied;
        if (req is null) return ApiErrors.Validation("A request body is required.");
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // A job saved with every price zeroed for a prices-blind caller must not be re-sent as a
        // wholesale replace that writes the zeros back as Est amounts (the prices-blind seam).
        if (!GarageAccess.CanSeePrices(user)) return ApiErrors.Forbidden(PricesRequiredMessage);

        // This connection serves the load and the build. The save calls receive the data source
        // and are handed db, not this connection.
        await using var conn = await db.OpenConnectionAsync(ct);
        // Loaded with forUpdate false and no transaction, so nothing is locked here. That is why
        // the row version is compared again inside the transaction below.
        var (job, loadErr) = await GarageEstimatesApi.LoadJobAsync(
            conn, null, companyId, id, user, forUpdate: false, ct);
        if (loadErr is not null) return loadErr;
        // A null loadErr is taken to mean job was found, hence the null-forgiving access.
        var no = GarageJobList.JobNoOf(job!.DocNo);

        // ---- Status gates, before any body shaping ----
        if (job.Status == "CANCELLED")
            return ApiErrors.Conflict("JOB_NOT_OPEN",
                $"Job card {no} is cancelled, so its details cannot be changed.");
        // A DRAFT is never blocked by the terminal flag, while a cancelled job is blocked in every
        // status. For example, an open job whose workflow is terminal gets JOB_CLOSED, naming the
        // state's display name or, failing that, its code.
        if (job.Status != "DRAFT" && job.WorkflowTerminal)
            return ApiErrors.Conflict("JOB_CLOSED",
                $"Job {no} is {job.WorkflowStateName ?? job.WorkflowState}, so its details can no longer be changed.");
        // First version check against the loaded job. It fails fast before any transaction is
        // opened.
        if (req.RowVersion != job.RowVersion)
            return ApiErrors.Conflict("ROW_VERSION_CONFLICT",
                $"Job card {no} was changed by someone else. Reload it and try again.");

        // ---- Merge the form over the stored document ----
        DocSubmitRequest request;
        // RepeatableRead gives the header and line queries one snapshot, so lines match the header
        // whose version was checked. The transaction only reads, and returning on buildErr
        // disposes it without a commit.
        await using (var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct))
        {
            var (built, buildErr) = await BuildRequestAsync(conn, tx, companyId, id, req, ct);
            if (buildErr is not null) return buildErr;

            // BuildRequestAsync returns a non-null request whenever its error is null.
            request = built!;
            await tx.CommitAsync(ct);
        }

        // ---- Save ----
        if (job.Status == "DRAFT")
        {
            // When SaveDraftAsync returns a value result holding a DocDraftResult, it is rewrapped
            // as a DocSubmitResult with zero amounts and a null last field. Any other result,
            // errors included, passes through unchanged.
            var saved = await DocsApi.SaveDraftAsync(id, request, ent, db, scope, users, ct);
            // A saved draft answers in the same shape as an amend.
            return saved is IValueHttpResult { Value: DocDraftResult draft }
                ? Results.Ok(new DocSubmitResult(draft.DocNo, draft.Id, 0m, 0m, null))
                : saved;
        }

        // Every non-draft status that reached here has passed the cancelled and terminal gates, so
        // it goes to the amend path with the posting engine.
        return await DocsApi.AmendAsync(id, request, ent, db, scope, users, posting, ct);
    }

    /// <summary>
    /// Reads the stored header, scoped by company, doc type JC and not deleted, and checks its row
    /// version against the request. It then reads the lines and assembles a DocSubmitRequest. It
    /// returns either a request or an error, never both.
    /// </summary>
    internal static async Task<(DocSubmitRequest? Request, IResult? Error)> BuildRequestAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid jobId,
        UpdateJobHeaderRequest req,
        CancellationToken ct)
    {
        // to_char turns each date into a yyyy-MM-dd string, so dates travel as text. The price
        // list falls back to its name when it has no code, currency is trimmed, and extra is cast
        // to text for ParseObject.
        var head = await conn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(
            """
            SELECT d.status AS Status, d.row_version AS RowVersion, d.party_id AS PartyId, d.garage_vehicle_id AS AssetId,
                   e.code AS EmployeeCode, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.notes AS Notes,
                   b.code AS BranchCode, w.code AS WarehouseCode, d.warehouse_id AS WarehouseId,
                   COALESCE(pl.code, pl.name) AS PriceListCode, d.payment_terms_days AS PaymentTermsDays,
                   d.lpo_no AS LpoNo, to_char(d.lpo_date, 'YYYY-MM-DD') AS LpoDate, d.location AS Location,
                   to_char(d.expected_date, 'YYYY-MM-DD') AS ExpectedDate, to_char(d.supply_date, 'YYYY-MM-DD') AS SupplyDate,
                   d.ref_doc_id AS RefDocId, btrim(d.currency) AS Currency, d.fx_rate AS FxRate, d.extra::text AS Extra
            FROM doc d
            LEFT JOIN employee e ON e.id = d.salesman_id
            LEFT JOIN branch b ON b.id = d.branch_id
            LEFT JOIN warehouse w ON w.id = d.warehouse_id
            LEFT JOIN price_list pl ON pl.id = d.price_list_id
            WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
            """,
            new { JobId = jobId, CompanyId = companyId },
            tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // The not-found message uses the raw id, because no job number is available without the
        // row.
        if (head is null) return (null, ApiErrors.NotFound($"Job card {jobId} not found."));
        if (head.RowVersion != req.RowVersion)
            return (null, ApiErrors.Conflict("ROW_VERSION_CONFLICT",
                "This job card was changed by someone else. Reload it and try again."));

        // COALESCE gives every line a key: the stored garage_line_key, or the line's own id when
        // none was stored. The inner join to item leaves out lines whose item row is missing.
        // Ordering by line_no then id keeps the order stable when line numbers repeat.
        var lineRows = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            """
            SELECT COALESCE(l.garage_line_key, l.id) AS LineKey, i.code AS ItemCode, l.description AS Description, l.qty AS Qty,
                   l.rate AS Rate, l.disc_pct AS DiscPct, u.code AS UomCode, t.code AS TaxCode,
                   l.warehouse_id AS WarehouseId, w.code AS WarehouseCode, rk.code AS RackCode, l.ref_line_id AS RefLineId,
                   l.serial_nos AS SerialNos, l.batch_no AS BatchNo, to_char(l.expiry_date, 'YYYY-MM-DD') AS ExpiryDate,
                   l.discount_rule_id AS DiscountRuleId, rc.code AS RcmCategoryCode, l.extra::text AS Extra
            FROM doc_line l
            JOIN item i ON i.id = l.item_id
            LEFT JOIN uom u ON u.id = l.uom_id
            LEFT JOIN tax_code t ON t.id = l.tax_code_id
            LEFT JOIN warehouse w ON w.id = l.warehouse_id
            LEFT JOIN rack rk ON rk.id = l.rack_id
            LEFT JOIN rcm_category rc ON rc.id = l.rcm_category_id
            WHERE l.doc_id = @JobId AND NOT l.is_deleted
            ORDER BY l.line_no, l.id
            """, new { JobId = jobId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();

        // Parsed once and reused for the payment term, the cost, job and project center codes,
        // custom fields and the stored job card fields.
        var extra = ParseObject(head.Extra);
        var lines = lineRows.Select(l => ToLine(l, head)).ToList();
        // Positional construction follows several merge rules. Party and asset take the request
        // value when it is non-null. Date and salesperson take it only when it is non-blank, and
        // trimmed. Remarks takes it whenever it is non-null, so an empty string clears the notes.
        // LPO number and date are trimmed when sent, and an all-space value becomes empty rather
        // than falling back. The job card is merged only when the form sends one.
        var request = new DocSubmitRequest(
            lines,
            null,
            req.PartyId ?? head.PartyId,
            null,
            head.WarehouseCode,
            head.RefDocId,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            string.IsNullOrWhiteSpace(req.Date) ? head.Date : req.Date.Trim(),
            req.Remarks ?? head.Notes,
            null,
            head.BranchCode,
            head.PriceListCode,
            Text(extra, "paymentTermCode"),
            head.PaymentTermsDays,
            string.IsNullOrWhiteSpace(req.SalespersonCode) ? head.EmployeeCode : req.SalespersonCode.Trim(),
            null,
            req.LpoNo?.Trim() ?? head.LpoNo,
            req.LpoDate?.Trim() ?? head.LpoDate,
            head.Location,
            head.ExpectedDate,
            head.SupplyDate,
            Text(extra, "costCenterCode"),
            Text(extra, "jobCenterCode"),
            Text(extra, "projectCenterCode"),
            null,
            head.Currency,
            head.FxRate,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            true,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            req.IdempotencyKey,
            CustomFields(extra),
            req.AssetId ?? head.AssetId,
            null,
            req.JobCard is null ? null : MergeJobCard(req.JobCard, extra),
            null,
            req.RowVersion,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            req.ManualRef,
            null);

        return (request, null);
    }

    /// <summary>A field the form did not send keeps its stored value, matching the header merge above;
    /// without this an older caller sending the pre-estimate JSON (no upper-body fields) would blank
    /// what an earlier estimate wrote.</summary>
    private static JobCardHeaderRequest MergeJobCard(JobCardHeaderRequest jc, JsonObject stored) => new(
        jc.ReceivedAt ?? Text(stored, "receivedAt"),
        jc.PromisedAt ?? Text(stored, "promisedAt"),
        jc.OdometerIn ?? Number(stored, "odometerIn"),
        jc.FuelLevel ?? Text(stored, "fuelLevel"),
        jc.Complaints ?? Text(stored, "complaints"),
        jc.InspectionNotes ?? Text(stored, "inspectionNotes"),
        jc.DriverName ?? Text(stored, "driverName"),
        jc.DriverMobile ?? Text(stored, "driverMobile"),
        jc.Findings,
        jc.Bay ?? Text(stored, "bay"),
        jc.Comeback);

    /// <summary>
    /// Rebuilds a submission line from stored values. The warehouse code is sent only when it
    /// differs from the header's. With header warehouse W1, a W1 line gets null and inherits the
    /// header, while a W2 line sends W2's code; two null ids also compare equal. An empty serial
    /// array becomes null, and LineKey keeps the line's identity on re-save.
    /// </summary>
    private static DocSubmitLine ToLine(LineRow l, HeaderRow head)
    {
        // Each line's own extra supplies the RCM statements and the discount detail and reason.
        var extra = ParseObject(l.Extra);
        return new DocSubmitLine(
            l.ItemCode,
            l.Description,
            l.Qty,
            l.Rate,
            l.DiscPct,
            null,
            null,
            null,
            null,
            null,
            null,
            l.UomCode,
            l.TaxCode,
            l.WarehouseId == head.WarehouseId ? null : l.WarehouseCode,
            l.RackCode,
            l.RefLineId,
            null,
            null,
            l.SerialNos is { Length: > 0 } ? l.SerialNos.ToList() : null,
            null,
            null,
            null,
            l.RcmCategoryCode,
            Text(extra, "rcmStatementEn"),
            Text(extra, "rcmStatementAr"),
            l.DiscountRuleId,
            null,
            Text(extra, "discountDetailId"),
            Text(extra, "discountReason"),
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            l.BatchNo,
            l.ExpiryDate,
            null,
            l.LineKey,
            null);
    }

    // ---- extra (jsonb) helpers ----

    private static JsonObject ParseObject(string? json)
    {
        // Null, empty or blank JSON yields an empty object, so callers can always index the
        // result.
        if (string.IsNullOrWhiteSpace(json)) return new JsonObject();
        try
        {
            // Valid JSON that is not an object, such as an array, a number or the literal null,
            // also yields an empty object.
            return JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is swallowed, so a corrupt extra column reads as having no values.
            return new JsonObject();
        }
    }

    /// <summary>
    /// Only JSON strings count. A number or boolean fails TryGetValue&lt;string&gt;, a missing key
    /// is not a JsonValue, and a blank string is turned into null.
    /// </summary>
    private static string? Text(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    private static decimal? Number(JsonObject o, string key)
    {
        // A missing key or an object or array value gives null.
        if (o[key] is not JsonValue v) return null;
        // Accepts a JSON number directly, or else a numeric string parsed with the invariant
        // culture. NumberStyles.Number allows thousands separators, so "1,234.5" gives 1234.5.
        if (v.TryGetValue<decimal>(out var n)) return n;
        return v.TryGetValue<string>(out var s)
               && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out n)
            ? n
            : null;
    }

    private static IReadOnlyDictionary<string, string>? CustomFields(JsonObject extra)
    {
        // Returns null unless custom is a non-empty object.
        if (extra["custom"] is not JsonObject custom || custom.Count == 0) return null;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Non-string values are skipped, so {"a":"x","b":5} gives only a=x. If nothing is left,
        // the result is null rather than an empty map.
        foreach (var (key, value) in custom)
            if (value is JsonValue v && v.TryGetValue<string>(out var s))
                fields[key] = s;
        return fields.Count == 0 ? null : fields;
    }

    /// <summary>
    /// Dapper fills this by matching the column aliases in the header query to property names. The
    /// date columns arrive as preformatted strings.
    /// </summary>
    private sealed class HeaderRow
    {
        public string Status { get; set; } = "";
        public long RowVersion { get; set; }
        public Guid? PartyId { get; set; }
        public Guid? AssetId { get; set; }
        public string? EmployeeCode { get; set; }
        public string Date { get; set; } = "";
        public string? Notes { get; set; }
        public string? BranchCode { get; set; }
        public string? WarehouseCode { get; set; }
        public Guid? WarehouseId { get; set; }
        public string? PriceListCode { get; set; }
        public int PaymentTermsDays { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? Location { get; set; }
        public string? ExpectedDate { get; set; }
        public string? SupplyDate { get; set; }
        public Guid? RefDocId { get; set; }
        public string Currency { get; set; } = "";
        public decimal FxRate { get; set; }
        public string? Extra { get; set; }
    }

    /// <summary>
    /// Row shape for the line query. LineKey is non-nullable because the query always supplies a
    /// value through COALESCE.
    /// </summary>
    private sealed class LineRow
    {
        public Guid LineKey { get; set; }
        public string ItemCode { get; set; } = "";
        public string? Description { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public string? UomCode { get; set; }
        public string? TaxCode { get; set; }
        public Guid? WarehouseId { get; set; }
        public string? WarehouseCode { get; set; }
        public string? RackCode { get; set; }
        public Guid? RefLineId { get; set; }
        /// <summary>
        /// Mapped from the line's serial_nos array column.
        /// </summary>
        public string[]? SerialNos { get; set; }
        public string? BatchNo { get; set; }
        public string? ExpiryDate { get; set; }
        public Guid? DiscountRuleId { get; set; }
        public string? RcmCategoryCode { get; set; }
        public string? Extra { get; set; }
    }
}
