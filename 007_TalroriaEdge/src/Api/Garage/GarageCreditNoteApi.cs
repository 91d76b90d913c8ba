using Dapper;
using Npgsql;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using static Talroria.Edge.Api.DocsApi;
using static Talroria.Edge.Api.Garage.GarageErrors;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// "Customer wants the money back" - a credit note for part or all of a posted invoice. Permission <c>garage.prices.view</c>
/// for the whole chain.
///
/// Three answers, settled by <c>GarageCreditNote.Settle</c>:
///
///   REFUND        money goes back to him through a till mode (cash, card or bank transfer).
///   REDUCE_OWED   nothing moves; the credit is taken off what he still owes.
///   KEEP_CREDIT   the credit stays on his account.
///
/// The credit note is built from the invoice through <c>DocsApi.ConvertCoreAsync</c> as a draft. A preview rolls the
/// whole transaction back, so nothing changes until the same call is repeated with preview false. The submit goes
/// through <c>DocsApi.SubmitDraftAsync</c>: an approval refusal leaves the draft for a manager, any other refusal
/// discards it. An <c>idempotencyKey</c> replays the note already made for it.
/// </summary>
public static class GarageCreditNoteApi
{
    internal const string PricesKey = "garage.prices.view";

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/invoices/{invoiceId:guid}/credit-info", InfoAsync);

        api.MapPost("/garage/invoices/{invoiceId:guid}/credit-note", CreditAsync);
    }

    /// <summary>The posted invoice, and the verdict on it: it must be one, and it must be no one else's.</summary>
    static Task<InvoiceRow?> LoadInvoiceAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid invoiceId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<InvoiceRow>(new CommandDefinition(
            """
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS DocType, d.status AS Status, d.doc_date AS DocDate, d.party_id AS PartyId,
                   p.name AS PartyName, d.branch_id AS BranchId, d.garage_job_id AS JobId, j.doc_no AS JobNo, d.currency AS Currency,
                   d.fx_rate AS FxRate, d.grand_total AS GrandTotal,
                   COALESCE(p.credit_limit > 0 OR p.credit_days > 0, false) AS CreditCustomer
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN doc j ON j.id = d.garage_job_id
            WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
            """,
            new { Id = invoiceId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));

    /// <summary>The invoice's RESIDUAL lines - the ones not already credited. That is the whole of "partial".</summary>
    static async Task<List<LineRow>> LoadLinesAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid invoiceId, CancellationToken ct)
        => (await conn.QueryAsync<LineRow>(new CommandDefinition(
            """
            SELECT l.id AS LineId, l.line_no AS LineNo, i.code AS ItemCode, COALESCE(NULLIF(btrim(l.description), ''), i.name, '') AS Description,
                   COALESCE(i.item_type = 'STOCK', false) AS IsStock, l.qty AS Qty, l.consumed_qty AS Consumed, u.code AS Uom, l.rate AS Rate,
                   l.line_total AS LineTotal
            FROM doc_line l
            LEFT JOIN item i ON i.id = l.item_id
            LEFT JOIN uom u ON u.id = l.uom_id
            WHERE l.doc_id = @Id AND NOT l.is_deleted
            ORDER BY l.line_no, l.id
            """,
            new { Id = invoiceId }, transaction: tx, cancellationToken: ct))).AsList();

    /// <summary>
    /// A posted tax invoice, or why there is no credit note for it - shared by the info read and the mint, so the two
    /// agree on what "an invoice" means. (A return credit note is never said to be a plain invoice: it reverses one.)
    /// </summary>
    static IResult? InvoiceRefusal(InvoiceRow? inv, TalroriaUser actor)
    {
        if (inv is null) return ApiErrors.NotFound("That invoice was not found.");
        if (inv.DocType != "SI")
            return ApiErrors.Conflict("NOT_AN_INVOICE", "Only a tax invoice can be credited.");
        if (inv.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Conflict("INVOICE_NOT_POSTED", inv.Status == "CANCELLED"
                ? "This invoice is cancelled, so there is nothing to credit."
                : "Post the invoice first; a draft cannot be credited.");

        return RequireDocPermission(actor, "SI", "view")
            ?? RequireBranchAccess(actor, inv.BranchId);
    }

    public static async Task<IResult> InfoAsync(Guid invoiceId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } off) return off;

        Guid companyId = await scope.CompanyIdAsync(ct); var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var inv = await LoadInvoiceAsync(conn, null, companyId, invoiceId, ct);
        if (InvoiceRefusal(inv, user) is { } refused) return refused;

        // A job whose rules refuse a credit note says so here.
        var verdict = inv!.JobId is { } jobId
            ? await JobActionGuard.CheckAsync(conn, null, companyId, jobId, "CREDIT_NOTE", ct)
            // A sale at the counter has no flow behind it: there is nothing for it to stop.
            : new JobActionVerdict("CREDIT_NOTE", true);

        bool canSee = GarageAccess.CanSeePrices(user);
        var lines = (await LoadLinesAsync(conn, null, invoiceId, ct)).Select(l => new CreditLineDto(
            l.LineId, l.LineNo, l.ItemCode, l.Description, l.IsStock, l.Qty, l.Consumed,
            // Only the residual is offered: a fully credited line has nothing left for a second note to take.
            Math.Max(l.Qty - l.Consumed, 0), l.Uom,
            canSee ? l.Rate : null, canSee ? l.LineTotal : null)).ToList();

        // An invoice with no row in the outstanding result counts as 0 owed.
        decimal outstanding = (await JobMoneyQueries.OutstandingBySiAsync(conn, null, companyId, [invoiceId], ct)).GetValueOrDefault(invoiceId);

        var modes = (await conn.QueryAsync<CreditModeDto>(new CommandDefinition(
            """
            SELECT code AS Code, name AS Name, kind AS Kind, requires_ref AS RequiresRef FROM payment_mode
            WHERE company_id = @CompanyId AND is_active AND NOT is_deleted AND kind IN ('CASH', 'CARD', 'BANK') AND code <> 'LINK'   -- a payment link is money asked for, never paid out
            ORDER BY display_order, name
            """,
            new { CompanyId = companyId }, cancellationToken: ct))).ToList();

        return Results.Ok(new CreditInfoDto(
            inv!.Id, GarageWorkReader.BaseNo(inv.DocNo), DateOnly.FromDateTime(inv.DocDate).ToString("yyyy-MM-dd"),
            inv.JobId, inv.JobNo is null ? null : GarageJobList.JobNoOf(inv.JobNo),
            inv.PartyName, inv.Currency,
            canSee ? inv.GrandTotal : null, canSee ? outstanding : null, !canSee,
            inv.CreditCustomer,
            GarageCreditNote.DefaultChoice(outstanding, inv.CreditCustomer),
            GarageJobRules.ToDto(verdict), lines, modes,
            GarageCreditNote.Reasons.Select(r => new CreditReasonDto(r, GarageCreditNote.Label(r))).ToList()));
    }

    public static async Task<IResult> CreditAsync(Guid invoiceId, CreditNoteRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IPostingEngine posting, IAuditWriter audit, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } off) return off;

        // A missing reason code becomes empty and fails the Reasons check, so a null code is
        // refused like an unknown one.
        string reasonCode = (req.ReasonCode ?? "").Trim().ToUpperInvariant();
        if (!GarageCreditNote.Reasons.Contains(reasonCode))
            return Validation("REASON_REQUIRED", "Choose why the customer gets a credit.");
        string? reasonText = string.IsNullOrWhiteSpace(req.ReasonText) ? null : req.ReasonText.Trim();
        // The text is trimmed before its length is checked, so 300 characters of content plus
        // surrounding spaces still pass.
        if (reasonText is not null && reasonText.Length > 300)
            return Validation("REASON_TOO_LONG", $"Keep the reason under {300} characters.");

        // OTHER is the one reason that must be justified in the operator's own words.
        if (reasonCode == "OTHER" && (reasonText is null || reasonText.Length < 3))
            return Validation("REASON_REQUIRED", "Type why the customer gets a credit.");

        string choice = (req.Choice ?? "").Trim().ToUpperInvariant();
        if (!GarageCreditNote.Choices.Contains(choice))
            return Validation("CHOICE_UNKNOWN", GarageCreditNote.Sentence("CHOICE_UNKNOWN"));

        string? key = string.IsNullOrWhiteSpace(req.IdempotencyKey) ? null : req.IdempotencyKey.Trim();
        if (key is not null && key.Length > 120)
            return Validation("KEY_INVALID", "The retry key is too long.");

        bool preview = req.Preview ?? false;
        bool returnParts = req.ReturnParts ?? true;

        Guid companyId = await scope.CompanyIdAsync(ct), userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);
        // Prices are checked before any database work: the note copies every rate and total of the
        // invoice, so without this permission the handler refuses even a preview.
        if (!GarageAccess.CanSeePrices(actor))
            return ApiErrors.Forbidden($"Missing permission {PricesKey}: a credit note carries every price of the invoice.");
        if (RequireDocPermission(actor, "SR", "create") is { } made) return made;
        // Submit permission is needed only for a real save; a preview never submits.
        if (!preview && RequireDocPermission(actor, "SR", "submit") is { } sent) return sent;

        string modeName = "";

        await using var conn = await db.OpenConnectionAsync(ct);
        Guid draftId; GarageCreditNote.Plan plan; DocCalc calc; string docNoOfInvoice, currency; Guid? jobId;
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            var inv = await LoadInvoiceAsync(conn, tx, companyId, invoiceId, ct);
            if (InvoiceRefusal(inv, actor) is { } refused) return refused;   // the tx rolls back on dispose - nothing changed
            docNoOfInvoice = GarageWorkReader.BaseNo(inv!.DocNo);
            currency = inv.Currency;
            jobId = inv.JobId;

            // A retry with the same key returns the credit note already made for it, so a double-click mints no second note.
            if (key is not null && !preview && await ReplayAsync(conn, tx, companyId, invoiceId, key, ct) is { } prior)
                return Results.Ok(prior);

            // The job's rules are checked before its lines are taken back out.
            if (inv.JobId is { } jobGuid && await GarageJobRules.CheckAsync(conn, tx, companyId, jobGuid, "CREDIT_NOTE", ct, false)
                               is { } jobRefused) return jobRefused;

            // The picked lines, against the RESIDUAL in one statement - so the refusal names what he still has.
            var residual = await LoadLinesAsync(conn, tx, invoiceId, ct);
            var picks = new Dictionary<Guid, decimal>();
            if (req.WholeInvoice == true)
            {
                // The whole invoice takes every line's full open quantity; a line that is fully or
                // over-credited (open at or below 0) is skipped, not refused.
                foreach (var l in residual)
                    if (l.Qty - l.Consumed > 0) picks[l.LineId] = l.Qty - l.Consumed;
            }
            else
            {
                if (req.Lines is not { Count: > 0 })
                    return Validation("LINES_REQUIRED", "Tick the lines to credit, or choose the whole invoice.");
                foreach (var pick in req.Lines)
                {
                    var line = residual.FirstOrDefault(l => l.LineId == pick.LineId);
                    if (line is null) return Validation("LINE_UNKNOWN", "One of the lines is not on this invoice.");
                    if (pick.Qty <= 0) return Validation("QTY_INVALID", $"Line {line.LineNo}: the quantity must be more than 0.");

                    // Consumed can exceed Qty, so the open quantity is clamped at 0 and such a
                    // line reports "already fully credited". For example, Qty 5 with Consumed 2
                    // leaves 3 open, so a pick of 4 is refused.
                    decimal open = Math.Max(line.Qty - line.Consumed, 0);
                    if (pick.Qty > open)
                        return Validation("QTY_EXCEEDS_OPEN", open <= 0
                            ? $"Line {line.LineNo} ({line.Description}) is already fully credited."
                            : $"Line {line.LineNo} ({line.Description}): at most {open.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)} can still be credited.");
                    // Each line may appear once; quantities for the same line are not summed,
                    // since two picks could together exceed the open quantity.
                    if (!picks.TryAdd(pick.LineId, pick.Qty))
                        return Validation("LINE_REPEATED", $"Line {line.LineNo} is listed twice.");
                }
            }
            // This is reached only for a whole-invoice request where every line is already fully
            // credited; a line pick always adds at least one entry.
            if (picks.Count == 0) return ApiErrors.Conflict("NOTHING_TO_CREDIT", "Everything on this invoice is already credited.");

            var (convertedId, _, convertError) = await ConvertCoreAsync(conn, tx, companyId, userId, invoiceId,
                "SI", "SR", null, ct, picks);
            if (convertError is not null) return convertError;
            draftId = convertedId;

            // The credit note's totals come from the same engine the post relies on.
            calc = await PostingEngine.PreviewAsync(conn, tx, draftId, ct);
            // The status filter stops the totals from overwriting a note that is no longer a
            // draft. The totals are stored on the draft before Settle reads calc.GrandTotal, so
            // the plan and the saved note agree.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET subtotal = @Subtotal, taxable = @Taxable, vat_total = @VatTotal, rounding = @Rounding, grand_total = @GrandTotal\r\nWHERE id = @DocId AND status = 'DRAFT'",
                new { DocId = draftId, calc.Subtotal, calc.Taxable, calc.VatTotal, calc.Rounding, calc.GrandTotal }, tx, cancellationToken: ct));

            // What is still owed on the invoice.
            decimal outstanding = (await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId, [invoiceId], ct)).GetValueOrDefault(invoiceId);

            // A refund is refused on any invoice whose rate is not exactly 1; REDUCE_OWED and
            // KEEP_CREDIT are still allowed there.
            if (choice == "REFUND" && inv.FxRate != 1)
                return Validation("REFUND_FOREIGN", "This invoice is in a foreign currency. Keep the credit on the customer's account instead.");

            plan = GarageCreditNote.Settle(choice, calc.GrandTotal, outstanding);
            if (!plan.Allowed) return Validation(plan.Reason, plan.Message);

            // The till mode is FAIL-CLOSED: a refund is money leaving the shop, picked here, never defaulted.
            string? modeCode = null;
            // Only a plan that pays money out needs a till mode. With PaidOut at 0, modeCode stays
            // null and is stored as null in the meta.
            if (plan.PaidOut > 0)
            {
                modeCode = string.IsNullOrWhiteSpace(req.ModeCode) ? null : req.ModeCode.Trim().ToUpperInvariant();
                if (modeCode is null) return Validation("MODE_REQUIRED", "Choose how the money goes back: cash, card or bank transfer.");

                var mode = await conn.QuerySingleOrDefaultAsync<(string Name, string Kind)?>(new CommandDefinition(
                    "SELECT name, kind FROM payment_mode WHERE company_id = @CompanyId AND code = @Code AND code <> 'LINK' AND is_active AND NOT is_deleted",
                    new { CompanyId = companyId, Code = modeCode }, transaction: tx, cancellationToken: ct));
                // The kind check repeats the info list's filter, so a mode that is active but not
                // CASH, CARD or BANK is refused even when its code is sent directly.
                if (mode is not { Kind: "CASH" or "CARD" or "BANK" })
                    return Validation("MODE_UNKNOWN", "Choose cash, card or bank transfer for the refund.");
                modeName = mode.Value.Name;
            }

            // A preview stops here, before any note, line mark or payment row is written, and
            // rolls back the draft, its totals and the line picks, so a preview leaves no trace
            // and mints nothing a retry could replay.
            if (preview) { await tx.RollbackAsync(ct); return Results.Ok(Result(plan, calc, null, null, preview: true, returnParts, needsApproval: false)); }

            // The credit note CARRIES the decisions a later reversal rebuilds from; the cash rows are its own, in the same tx.
            string resolved = GarageCreditNote.Remark(reasonCode, reasonText);
            // This meta is what ReplayAsync reads back; renaming a key here silently zeroes that
            // field on a replay.
            var meta = new JsonObject
            {
                ["reasonCode"] = reasonCode, ["reasonText"] = reasonText, ["choice"] = choice,
                ["paidOut"] = plan.PaidOut, ["reducesInvoice"] = plan.ReducesInvoice, ["keptAsCredit"] = plan.KeptAsCredit,
                ["returnParts"] = returnParts, ["modeCode"] = modeCode, ["invoiceNo"] = docNoOfInvoice,
            };
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc SET notes = @Remark,
                               extra = extra || jsonb_build_object('garageCredit', @Meta::jsonb) || CASE WHEN @Key::text IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('creditKey', @Key::text) END
                WHERE id = @DocId
                """,
                new { DocId = draftId, Remark = resolved, Meta = meta.ToJsonString(), Key = key }, tx, cancellationToken: ct));

            // Each credited line records whether its parts are restocked or scrapped, and why.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc_line SET extra = extra || jsonb_build_object('returnAction', @Action::text, 'returnReasonCode', @Reason::text)\r\nWHERE doc_id = @DocId AND NOT is_deleted",
                new { DocId = draftId, Action = returnParts ? "RESTOCK" : "SCRAP", Reason = reasonCode }, tx, cancellationToken: ct));

            // The cash leg, through the same tender resolution the invoice's till uses.
            if (plan.PaidOut > 0)
            {
                // Decimals default to 2 when the currency has no row or its row is deleted.
                int decimals = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COALESCE(c.decimals, 2)::int FROM doc d LEFT JOIN currency c ON c.code = d.currency AND NOT c.is_deleted WHERE d.id = @DocId",
                    new { DocId = draftId }, transaction: tx, cancellationToken: ct));

                var (tender, tenderError) = await PaymentModesApi.ResolveTendersAsync(conn, tx, companyId,
                    [((string?)null, modeCode, plan.PaidOut, req.Ref)],
                    PaymentModesApi.VoucherLegacyModes, ct, decimals);
                if (tenderError is not null) return tenderError;

                // A tender resolution may return more than one row; each becomes its own
                // doc_payment row on the draft.
                foreach (var p in tender!)
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO doc_payment (doc_id, mode, amount, ref_no, mode_id, updated_by) VALUES (@DocId, @Mode, @Amount, @RefNo, @ModeId, @UserId)",
                        new { DocId = draftId, p.Mode, p.Amount, p.RefNo, p.ModeId, UserId = userId }, tx, cancellationToken: ct));
            }

            await tx.CommitAsync(ct);
        }

        // The submit runs after the commit, on its own connection, so the draft, its meta and its
        // payment rows must already be committed for it to see them. A failure from here on leaves
        // a committed draft that only the discard below removes.
        var submitted = await SubmitDraftAsync(draftId, null, ent, db, scope, users, posting, ct);
        // An approval refusal keeps the draft; its stored creditKey lets a retry with the same key
        // find it through ReplayAsync instead of minting a second note.
        if (submitted is IValueHttpResult { Value: ApprovalGateResponse { Code: "APPROVAL_REQUIRED" } gate })
            return Results.Ok(Result(plan, calc, draftId, null, preview: false, returnParts, needsApproval: true,
                message: gate.Message ?? "The credit note needs a manager's approval. It stays as a draft until it is approved."));
        if (submitted is not IValueHttpResult { Value: DocSubmitResult done })
        {
            // Any other refusal discards the copy - it is the approval refusal that the caller has a draft to resume.
            await DiscardDraftAsync(db, companyId, draftId, userId);
            return submitted;
        }

        string reasonText_ = GarageCreditNote.Remark(reasonCode, reasonText);
        // modeName is set only inside the paid-out branch, so a REFUND line always names the mode
        // checked above.
        string what = plan.Choice == "REFUND" ? $"{Money(plan.PaidOut)} {currency} paid back through {modeName}"
                    : plan.Choice == "REDUCE_OWED" ? "taken off what he owes"
                    : "kept as credit on his account";
        if (jobId is { } jid)
            await WriteJobNoteAsync(db, companyId, userId, jid, $"Credit note {GarageWorkReader.BaseNo(done.DocNo)} for {Money(calc.GrandTotal)} {currency} on invoice {docNoOfInvoice}: {reasonText_} - {what}.", ct);

        await audit.WriteAsync("garage.credit_note", "doc", done.DocId, new { invoiceNo = docNoOfInvoice, creditNoteNo = done.DocNo, total = calc.GrandTotal,
                                 choice = plan.Choice, paidOut = plan.PaidOut,
                                 reasonCode, jobId }, ct);
        return Results.Ok(Result(plan, calc, done.DocId, done.DocNo, preview: false, returnParts, needsApproval: false));
    }

    static CreditNoteResult Result(GarageCreditNote.Plan plan, DocCalc calc, Guid? docId, string? docNo,
        bool preview, bool partsReturned, bool needsApproval, string? message = null)
        => new(preview, docId, docNo is null ? null : GarageWorkReader.BaseNo(docNo), plan.Choice,
            calc.GrandTotal, calc.VatTotal, plan.PaidOut, plan.ReducesInvoice, plan.KeptAsCredit,
            partsReturned, needsApproval, needsApproval ? message ?? "The credit note needs a manager's approval. It stays as a draft until it is approved." : message);

    /// <summary>An amount for the Timeline note - invariant culture, trailing zeros dropped.</summary>
    static string Money(decimal amount) => amount.ToString("0.00###", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');

    /// <summary>
    /// A retry of a credit note that is still standing under the same key: the newest non-draft one first, else the
    /// draft that is waiting for approval. A discarded note is not replayed.
    /// </summary>
    static async Task<CreditNoteResult?> ReplayAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid invoiceId, string key, CancellationToken ct)
    {
        var row = await conn.QueryFirstOrDefaultAsync<ReplayRow>(new CommandDefinition(
            """
            SELECT id AS Id, doc_no AS DocNo, status AS Status, grand_total AS GrandTotal, vat_total AS VatTotal, (extra->'garageCredit')::text AS Meta
            FROM doc
            WHERE company_id = @CompanyId AND ref_doc_id = @InvoiceId AND doc_type = 'SR' AND NOT is_deleted AND extra->>'creditKey' = @Key
            ORDER BY (status = 'DRAFT'), doc_date DESC LIMIT 1
            """,
            new { CompanyId = companyId, InvoiceId = invoiceId, Key = key }, transaction: tx, cancellationToken: ct));
        if (row is null) return null;

        // Meta is null for a note written without the garageCredit object; every field then falls
        // back to its default, so choice is empty and the amounts are 0.
        var meta = row.Meta is null ? null : JsonNode.Parse(row.Meta) as JsonObject;
        bool needsApproval = row.Status == "DRAFT";
        return new CreditNoteResult(false, row.Id, needsApproval ? null : GarageWorkReader.BaseNo(row.DocNo),
            meta?["choice"]?.GetValue<string>() ?? "", row.GrandTotal, row.VatTotal, Num("paidOut"), Num("reducesInvoice"), Num("keptAsCredit"),
            meta?["returnParts"]?.GetValue<bool>() ?? true, needsApproval,
            needsApproval ? "The credit note needs a manager's approval. It stays as a draft until it is approved." : null);

        // A missing or non-numeric value reads as 0. For example, a KEEP_CREDIT note stores
        // paidOut 0, and a damaged entry also reads as 0.
        decimal Num(string name) => meta?[name] is JsonValue v && v.TryGetValue<decimal>(out decimal d) ? d : 0;
    }

    /// <summary>Takes back a draft this handler minted when its submit was refused.</summary>
    static async Task DiscardDraftAsync(NpgsqlDataSource db, Guid companyId, Guid draftId, Guid userId)
    {
        await using var conn = await db.OpenConnectionAsync(CancellationToken.None);
        // The status and is_deleted filters make the discard a no-op on a note that was posted or
        // already removed, so it can never delete a submitted credit note.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc SET is_deleted = true, updated_by = @UserId WHERE id = @DocId AND company_id = @CompanyId AND status = 'DRAFT' AND NOT is_deleted",
            new { DocId = draftId, CompanyId = companyId, UserId = userId }, cancellationToken: CancellationToken.None));
    }

    /// <summary>A Timeline note ('garage.job.note') on the job the invoice came from.</summary>
    static async Task WriteJobNoteAsync(NpgsqlDataSource db, Guid companyId, Guid userId, Guid jobId, string text, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)
            VALUES (@CompanyId, @UserId, 'garage.job.note', 'doc', @JobId, jsonb_build_object('text', @Text::text), @UserId, clock_timestamp())
            """,
            new { CompanyId = companyId, UserId = userId, JobId = jobId, Text = text }, cancellationToken: ct));
    }

    sealed class InvoiceRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime DocDate { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        public Guid? BranchId { get; set; }
        public Guid? JobId { get; set; }
        public string? JobNo { get; set; }
        public string Currency { get; set; } = "";
        public decimal FxRate { get; set; } = 1m;
        public decimal GrandTotal { get; set; }
        public bool CreditCustomer { get; set; }
    }

    sealed class LineRow
    {
        public Guid LineId { get; set; }
        public int LineNo { get; set; }
        public string? ItemCode { get; set; }
        public string Description { get; set; } = "";
        public bool IsStock { get; set; }
        public decimal Qty { get; set; }
        public decimal Consumed { get; set; }
        public string? Uom { get; set; }
        public decimal Rate { get; set; }
        public decimal LineTotal { get; set; }
    }

    sealed class ReplayRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public decimal VatTotal { get; set; }
        public string? Meta { get; set; }
    }
}
