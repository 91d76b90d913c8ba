/*
 * Posts a company's opening balances for one fiscal year as journal documents and later edits them
 * through the same plan. Both entry points check the feature gate and company-wide scope, build a
 * list of planned documents with PlanFinancialAsync, and compare each one with its live claim row
 * in doc_submit_idempotency by Endpoint, Key and payload hash. PostFinancialAsync claims and
 * submits each unposted document in plan order. ReplaceFinancialAsync sorts documents into ADD,
 * SAME, CHANGE and REMOVE, checks for blockers, and applies the changes only when none are
 * blocked. Both stop at the first refusal and report how many documents went through.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Opening Balances in one place: the financial lines of a fiscal year are planned into documents
/// and posted in ONE request, and are then EDITED back through this same family.
///
/// RESUME NEVER POSTS TWICE
/// Each planned document takes its claim on doc_submit_idempotency (Endpoint + Key, with the
/// payload hash) BEFORE it is submitted. A run that stopped part-way is finished with Resume:
/// documents already posted with the same content are reported as ALREADY_POSTED and skipped,
/// and only the rest are posted.
///
/// THE EDIT PATH
/// A changed opening is amended, a new one is posted, and one the request no longer holds is
/// cancelled (unless the request merges). The preview marks each document ADD / SAME / CHANGE /
/// REMOVE with what would stop it, and nothing is written while any change is blocked.
/// </summary>
internal static partial class OpeningBalancesApi
{
    private static (string? IsoDate, IResult? Error) ParseIso(string? value, string field, int lineIndex)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
        {
            return (null,
            ApiErrors.Validation($"line {lineIndex + 1}: {field} must be a YYYY-MM-DD date."));
        }
        return (d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Trims and upper-cases the value, then splits on any whitespace run and joins the parts with
    /// single spaces. For example " ab  cd " becomes "AB CD". A null value gives an empty string.
    /// </summary>
    private static string NormalizeRef(string? value)
    => string.Join(' ', (value ?? "").Trim().ToUpperInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The fourth int from decimal.GetBits holds the scale in bits 16-23. The shift runs before the
    /// mask, so 1.50m gives 2 and 7m gives 0.
    /// </summary>
    private static int DecimalScale(decimal value) => decimal.GetBits(value)[3] >> 16 & 0xFF;

    /// <summary>
    /// Serializes the value to JSON with default options and returns the SHA-256 of its UTF-8 bytes
    /// as 64 lowercase hex characters. Two values hash the same only when their serialized JSON is
    /// identical.
    /// </summary>
    /// <summary>The hash of several parts, taken as one JSON array.</summary>
    private static string HashOf(params object?[] parts) => HashOf((object)parts);

    private static string HashOf(object value)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(value);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)))
            .ToLowerInvariant();
    }

    public static async Task<IResult> PostFinancialAsync(
        OpeningFinancialRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, IUserContextAccessor users,
        CancellationToken ct)
    {
        // The gates come first, so a refused caller gets no planning or database work.
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } blocked) return blocked;
        if (await CompanyWideOnlyAsync(scope, ct) is { } cb) return cb;
        var year = NormalizeYear(req.FiscalYear);
        if (year is null) return ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'.");
        if (req.Lines is null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one opening line is required.");
        // A preview from the post route goes through the edit path with Merge forced on. Existing
        // openings missing from the file are therefore never shown as REMOVE here.
        if (req.Preview == true)
        {
            return await ReplaceFinancialAsync(req with { Merge = true }, ent, db, scope, posting, users, ct);
        }
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var (plan, planError) = await PlanFinancialAsync(req, year, db, companyId, ct);
        if (planError is not null) return planError;
        // Only claims whose document is still live count as already posted.
        var live = new Dictionary<string, ClaimRow>(StringComparer.Ordinal);
        // This connection is used only for the pre-check and is released before any document is
        // submitted.
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            var already = new List<string>();
            var changed = new List<string>();
            foreach (var doc in plan)
            {
                var claim = await ExactLiveClaimAsync(conn, companyId, doc.Endpoint, doc.Key, ct);
                if (claim is null) continue;
                live[doc.Endpoint + "#" + doc.Key] = claim;
                // Without Resume, every live claim lands in "already" and refuses the whole run.
                // With Resume, only claims whose hash differs from the plan land in "changed".
                // Same-hash claims stay in "live" and are skipped later.
                if (!(req.Resume == true && string.Equals(claim.Hash, doc.Hash, StringComparison.Ordinal)))
                    (req.Resume == true ? changed : already).Add(doc.Label + " (" + claim.DocNo + ")");
            }
            // No document has been posted at this point. The list shows at most 8 labels, so 11
            // conflicts read as eight labels "and 3 more".
            if (already.Count > 0)
            {
                const string id = "OPENING_ALREADY_POSTED";
                return ApiErrors.Conflict(id,
                         $"Opening balances for {year} are already posted: {string.Join(", ", already.Take(8))}{(already.Count > 8 ? $" and {already.Count - 8} more" : "")}. " +
                         "Use Edit to change them (the old entry is reversed and the new one posted), or cancel the document first.");
            }
            if (changed.Count > 0)
            {
                return ApiErrors.Conflict("OPENING_CHANGED",
                         $"{string.Join(", ", changed.Take(8))} was already posted with different content. " +
                         "Resume only finishes a run that stopped part-way; use Edit to change posted openings.");
            }
        }

        var items = new List<OpeningPostItem>();
        var posted = 0;
        var skipped = 0;
        OpeningPostItem? firstOk = null;
        foreach (var doc in plan)
        {
            // A document found live in the pre-check is reported with its existing DocId and DocNo
            // and is not claimed again.
            if (live.ContainsKey(doc.Endpoint + "#" + doc.Key))
            {
                // Already posted: skipped without touching the claim.
                var claim = live[doc.Endpoint + "#" + doc.Key];
                skipped++;
                items.Add(new OpeningPostItem(doc.Kind.ToString(), doc.Key, doc.Label,
                    "ALREADY_POSTED", claim.DocId, claim.DocNo));
                continue;
            }
            // Stop at the first failure and say what went through, so a re-run with Resume
            // picks up cleanly.
            var claimed = await ClaimAsync(db, companyId, userId, doc.Endpoint, doc.Key, ct, doc.Hash);
            // If the very first claim fails, its own error goes back unchanged. After at least one
            // success, the partial-post conflict reports the count, so the caller knows to resume.
            if (claimed.Error is not null)
                return posted == 0
                    ? claimed.Error
                    : PartialPostError(posted, doc.Label, ErrorMessageOf(claimed.Error));
            // SettleClaimAsync records the submit outcome against the claim taken just before it.
            // Its result, not the raw submit result, decides success.
            var submitted = await DocsApi.SubmitAsync("jv", doc.Request, ent, db, scope, posting, ct, users);
            var settled = await SettleClaimAsync(
                db, companyId, userId, doc.Endpoint, doc.Key, submitted, ct);
            var doc_ = DocOf(settled);
            // Success needs DocOf to yield a document number. A missing number stops the run just
            // like a refused claim.
            if (doc_ is not (var id, { } no))
            {
                return posted == 0
                    ? settled
                    : PartialPostError(posted, doc.Label, ErrorMessageOf(settled));
            }
            posted++;
            var ok = new OpeningPostItem(doc.Kind.ToString(), doc.Key, doc.Label, "POSTED",
                id, no);
            items.Add(ok);
            firstOk ??= ok;
        }

        // One answer for a host that only reads the single-post shape.
        var primary = items.FirstOrDefault(i => i.DocId is not null) ?? firstOk;
        decimal totalDebit = 0, totalCredit = 0;
        // The totals cover only the primary document and leave out reversal and deleted entries.
        // Without a primary DocId both stay 0.
        if (primary.DocId is { } pid)
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            (totalDebit, totalCredit) = await conn.QuerySingleAsync<(decimal, decimal)>(new CommandDefinition(
                "SELECT COALESCE(SUM(debit),0), COALESCE(SUM(credit),0) FROM gl_entry WHERE doc_id = @Id AND NOT is_reversal AND NOT is_deleted", new { Id = pid }, cancellationToken: ct));
        }
        // With no primary document, DocNo is empty and DocId is Guid.Empty. posted, skipped and
        // items carry the per-document detail.
        return Results.Ok(new OpeningPostResult(primary.DocNo ?? "", primary.DocId ?? Guid.Empty,
            totalDebit, totalCredit, year, posted, skipped, items));
    }

    private static IResult PartialPostError(int posted, string label, string message)
        => ApiErrors.Conflict("OPENING_PARTIALLY_POSTED",
                $"{posted} opening document(s) were posted, then '{label}' was refused: {message} " +
                "Fix it and post the same file again with Resume - what is already in the ledger is skipped, never posted twice.");

    /// <summary>
    /// Takes the message from an ApiError carried as the result value. Any other result falls back
    /// to a generic refusal text.
    /// </summary>
    private static string ErrorMessageOf(IResult result)
        => (result as IValueHttpResult)?.Value is ApiError e ? e.Message : "posting was refused.";

    /// <summary>
    /// The claim for an exact planned document, but only while that document is live.
    /// </summary>
    private static async Task<ClaimRow?> ExactLiveClaimAsync(
        NpgsqlConnection conn, Guid companyId, string endpoint, string key, CancellationToken ct)
    {
        // The edit path also calls LiveClaimsAsync with the fiscal year instead of a document key,
        // so its rows can carry other keys. The ordinal filter keeps only an exact match.
        var claims = await LiveClaimsAsync(conn, companyId, endpoint, key, ct);
        return claims.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.Ordinal));
    }

    /// <summary>
    /// The same per-line plan as <see cref="PostFinancialAsync"/> against the openings that ARE
    /// posted today: each document is marked ADD, SAME, CHANGE or REMOVE with what would stop it,
    /// and outside Preview the changes are applied through the ordinary document routes.
    /// </summary>
    public static async Task<IResult> ReplaceFinancialAsync(
        OpeningFinancialRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, IUserContextAccessor users,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } blocked) return blocked;
        if (await CompanyWideOnlyAsync(scope, ct) is { } cb) return cb;
        // This check receives the preview flag, so a preview and an applied edit can be gated
        // differently.
        if (await EditNeedsSubmitAsync(scope, users, req.Preview == true, ct) is { } deny) return deny;
        var year = NormalizeYear(req.FiscalYear);
        if (year is null) return ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var plan = new List<PlannedDoc>();
        // An edit may carry no lines. The plan is then empty, and without Merge every live opening
        // for the year becomes REMOVE.
        if (req.Lines is { Count: > 0 })
        {
            var (p, planError) = await PlanFinancialAsync(req, year, db, companyId, ct);
            if (planError is not null) return planError;
            plan = p;
        }

        var changes = new List<OpeningChange>();
        var work = new List<(OpeningChange Change, PlannedDoc? Doc, ClaimRow? Claim)>();
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            var existing = new List<(string Endpoint, ClaimRow Row)>();
            // Claims are collected from both the financial and bill endpoints, with the year
            // passed in the key position.
            foreach (var endpoint in new[] { FinancialEndpoint, BillEndpoint })
            {
                var claims = await LiveClaimsAsync(conn, companyId, endpoint, year, ct);
                foreach (var row in claims) existing.Add((endpoint, row));
            }
            var plannedByKey = plan.ToDictionary(d => d.Endpoint + "#" + d.Key, StringComparer.Ordinal);
            // The plan is the new state: an existing document either comes through as it
            // is (SAME) or changed (CHANGE); one the plan does not hold is removed (REMOVE)
            // unless the request merges.
            foreach (var doc in plan)
            {
                // When nothing matches, FirstOrDefault returns a default tuple whose Item2 is
                // null, which means ADD.
                var found = existing.FirstOrDefault(e => e.Item1 == doc.Endpoint && e.Item2.Key == doc.Key);
                if (found.Item2 is null)
                {
                    work.Add((new OpeningChange(doc.Kind.ToString(), doc.Key, doc.Label, "ADD", null, doc.Amount, null,
                              null, new List<string>()),
                              doc, null));
                }
                else if (string.Equals(found.Item2.Hash, doc.Hash, StringComparison.Ordinal))
                {
                    work.Add((new OpeningChange(doc.Kind.ToString(), doc.Key, doc.Label, "SAME",
                              doc.Amount, doc.Amount, found.Item2.DocNo, found.Item2.DocId, new List<string>()), doc,
                              found.Item2));
                }
                else
                {
                    // The current amount is read from the posted document so the preview can show
                    // old against new. The blockers decide whether the amendment may go ahead.
                    var current = await DocAmountAsync(conn, found.Item2.DocId!.Value, doc.Kind, ct);
                    var blockers = await EditBlockersAsync(conn, companyId, found.Item2, posting, ct);
                    work.Add((new OpeningChange(doc.Kind.ToString(), doc.Key, doc.Label, "CHANGE",
                              current, doc.Amount, found.Item2.DocNo, found.Item2.DocId, blockers),
                              doc, found.Item2));
                }
            }
            // Without Merge, only existing claims whose Endpoint#Key is not in the plan are
            // removed.
            foreach (var henVerb in existing.Where(e =>
                         req.Merge != true && !plannedByKey.ContainsKey(e.Item1 + "#" + e.Item2.Key)))
            {
                var current = await DocAmountAsync(conn, henVerb.Item2.DocId!.Value,
                    henVerb.Item1 == BillEndpoint ? OpeningDocKind.Bill : OpeningDocKind.Accounts, ct);
                // The Kind column holds "Bill" or "Accounts" for removed documents, since no
                // planned document exists to supply doc.Kind.
                var section = henVerb.Item1 == BillEndpoint ? "Bill" : "Accounts";
                var blockers = await EditBlockersAsync(conn, companyId, henVerb.Item2, posting, ct);
                work.Add((new OpeningChange(section, henVerb.Item2.Key, LabelOfKey(henVerb.Item1, henVerb.Item2.Key), "REMOVE",
                          current, null, henVerb.Item2.DocNo, henVerb.Item2.DocId, blockers),
                          null, henVerb.Item2));
            }
        }
        changes.AddRange(work.Select(w => w.Change));

        // A single blocked change, CHANGE or REMOVE, makes the whole request unappliable.
        var blocked_ = changes.Where(c => c.Blockers.Count > 0).ToList();
        var canApply = blocked_.Count == 0;
        // A preview returns every change, blocked ones included, with canApply set to false when
        // any change is blocked.
        if (req.Preview == true)
        {
            return Results.Ok(new OpeningPlanResult(year, true, canApply, changes, null));
        }
        // This refusal comes before the apply loop, so no claim, amendment or cancellation has run
        // yet.
        if (!canApply)
        {
            return ApiErrors.Conflict("OPENING_EDIT_BLOCKED",
                "These openings cannot be changed as asked, and nothing was written: " +
                string.Join(" ", blocked_.Take(6).Select(c => $"{c.Label} ({c.DocNo}): {string.Join("; ", c.Blockers)}")));
        }

        var items = new List<OpeningPostItem>();
        var done = 0;
        // Work runs in plan order for ADD, SAME and CHANGE, then all REMOVE entries. A stop
        // partway through leaves the earlier entries applied.
        foreach (var (change, doc, claim) in work)
        {
            try
            {
                switch (change.Action)
                {
                    case "SAME":
                        items.Add(new OpeningPostItem(change.Kind, change.Key, change.Label,
                            "UNCHANGED", claim!.DocId, claim.DocNo));
                        break;
                    case "CHANGE":
                    {
                        // An amendment keeps the existing DocId. Afterwards, only the claim's hash
                        // and document number are refreshed.
                        var amend = await DocsApi.AmendAsync(claim!.DocId!.Value, doc!.Request,
                            ent, db, scope, users, posting, ct);
                        var doc_ = DocOf(amend);
                        if (doc_ is not (var amendedId, { } amendedNo))
                            return EditStoppedError(done, change.Label, ErrorMessageOf(amend));
                        // Refreshing payload_hash makes a later Resume or edit compare against the
                        // amended content instead of the original post.
                        await using (var c = await db.OpenConnectionAsync(ct))
                        {
                            // UPDATE (never an INSERT): doc_id stays the document the ledger
                            // points at.
                            await c.ExecuteAsync(new CommandDefinition(@"UPDATE doc_submit_idempotency SET payload_hash = @Hash, doc_no = @DocNo, updated_by = @UserId, updated_at = now()
WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @Key",
                                new { CompanyId = companyId, Endpoint = doc.Endpoint, Key = doc.Key, Hash = doc.Hash, DocNo = amendedNo, UserId = userId }, cancellationToken: ct));
                        }
                        items.Add(new OpeningPostItem(change.Kind, change.Key, change.Label, "AMENDED",
                            amendedId, amendedNo));
                        done++;
                        break;
                    }
                    case "REMOVE":
                    {
                        // The cancel counts as failed only when its result carries an ApiError
                        // value.
                        var cancel = await DocsApi.CancelAsync(claim!.DocId!.Value, ent, db, scope, users, posting, ct);
                        if ((cancel as IValueHttpResult)?.Value is ApiError cErr)
                            return EditStoppedError(done, change.Label, cErr.Message);
                        items.Add(new OpeningPostItem(change.Kind, change.Key, change.Label, "CANCELLED",
                            claim!.DocId, claim.DocNo));
                        done++;
                        break;
                    }
                    case "ADD":
                    {
                        // Through the same claim the post uses.
                        var claimed = await ClaimAsync(db, companyId, userId,
                            doc!.Endpoint, doc.Key, ct, doc.Hash);
                        if (claimed.Error is not null)
                            return EditStoppedError(done, change.Label, ErrorMessageOf(claimed.Error));
                        var submitted = await DocsApi.SubmitAsync("jv", doc.Request, ent, db, scope, posting, ct, users);
                        var settled = await SettleClaimAsync(
                            db, companyId, userId, doc.Endpoint, doc.Key, submitted, ct);
                        var made = DocOf(settled);
                        if (made is not (var addedId, { } addedNo))
                            return EditStoppedError(done, change.Label, ErrorMessageOf(settled));
                        items.Add(new OpeningPostItem(change.Kind, change.Key, change.Label, "POSTED",
                            addedId, addedNo));
                        done++;
                        break;
                    }
                }
            }
            catch (TalroriaPostingException ex)
            {
                return EditStoppedError(done, change.Label, ex.Message);
            }
        }
        // The result holds both the planned changes and the per-document outcomes, with preview
        // false and canApply true.
        return Results.Ok(new OpeningPlanResult(year, false, true, changes, items));
    }

    /// <summary>
    /// done counts only amendments, cancellations and new posts. SAME entries are never included.
    /// </summary>
    private static IResult EditStoppedError(int done, string label, string message)
        => ApiErrors.Conflict("OPENING_EDIT_STOPPED",
            $"{done} change(s) were applied, then '{label}' was refused: {message} " +
            "Open Opening Balances to see what is in the ledger now; the changes already applied are complete reversals + reposts, nothing is half-written.");
}
