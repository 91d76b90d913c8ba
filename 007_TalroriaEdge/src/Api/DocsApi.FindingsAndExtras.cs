/*
 * Validates and shapes document-editor input and reads or updates related rows for one company,
 * mostly inside the caller's connection and transaction. The findings builder queries a job's live
 * line keys once, then checks every finding row against them and emits a JSON array. The vehicle
 * and cheque checks return an error result, or null to mean carry on, so callers can return early.
 * The discount reader and the extra-JSON merge both work on the document's extra column. Only the
 * cheque cancel opens its own connection, so its update commits apart from any caller transaction.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    // A job card's findings: each row carries its text, an optional action and result code, and the
    // job lines it names. Line keys are checked against the job's own live lines and those of its
    // submitted or amended additional-work vouchers.
    private static async Task<(JsonArray?, string?)> BuildFindingsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        List<JobFindingDto> findings,
        Guid? jobId,
        CancellationToken ct)
    {
        // The row limit is checked before any query, so an oversized list costs no database round
        // trip.
        if (findings.Count > 50)
        {
            return (null, "jobCard.findings can hold at most 50 rows.");
        }

        // liveKeys stays null unless there is a job and some finding names a line. That makes the
        // null-forgiving use below sound: an empty key list never runs the lambda, and keys
        // without a job are rejected first.
        HashSet<Guid>? liveKeys = null;
        if (jobId is Guid job && findings.Any(f => f.LineKeys is { Count: > 0 }))
        {
            // COALESCE matches a line by its garage_line_key when set, else by its own id. Live
            // means an undeleted line on an undeleted document of this company that is either the
            // job itself or one of its SUBMITTED or AMENDED additional-work vouchers.
            IEnumerable<Guid> keys = await conn.QueryAsync<Guid>(new CommandDefinition(
                """
                SELECT COALESCE(l.garage_line_key, l.id) FROM doc d JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
                WHERE d.company_id = @CompanyId AND NOT d.is_deleted
                  AND (d.id = @JobId OR (d.doc_type = 'AWV' AND d.garage_job_id = @JobId AND d.status IN ('SUBMITTED','AMENDED')))
                """,
                new { CompanyId = companyId, JobId = job },
                tx,
                cancellationToken: ct));
            liveKeys = keys.ToHashSet();
        }

        JsonArray result = new();
        // Validation stops at the first bad row and names its index; a partial array is never
        // returned.
        for (int i = 0; i < findings.Count; i++)
        {
            JobFindingDto finding = findings[i];

            // A null from NullIfBlank and a text over 300 characters get the same message.
            string? text = NullIfBlank(finding.Text);
            if (text is null || text.Length > 300)
            {
                return (null, $"jobCard.findings[{i}].text is required (max 300 characters).");
            }

            // Upper-casing with the invariant culture before the ordinal check lets "repair" pass
            // and be stored as "REPAIR". A missing action is allowed and stored as JSON null.
            string? action = NullIfBlank(finding.Action)?.ToUpperInvariant();
            if (action is not null && !GarageCodes.FindingActions.Contains(action, StringComparer.Ordinal))
            {
                return (null, $"jobCard.findings[{i}].action must be REPLACE, REPAIR, SUBLET, CHECKED or RECOMMEND.");
            }

            string? outcome = NullIfBlank(finding.Result)?.ToUpperInvariant();
            if (outcome is not null && !GarageCodes.FindingResults.Contains(outcome, StringComparer.Ordinal))
            {
                return (null, $"jobCard.findings[{i}].result must be DAMAGE, OK or ADVISE.");
            }

            // A null list counts as empty, and duplicates are removed before the limit. For
            // example, 25 keys with 5 repeats become 20 unique keys and pass.
            List<Guid> lineKeys = (finding.LineKeys ?? new List<Guid>()).Distinct().ToList();
            if (lineKeys.Count > 20)
            {
                return (null, $"jobCard.findings[{i}].lineKeys can name at most 20 lines.");
            }

            // This check must come before the membership check, which relies on liveKeys being set
            // whenever keys are present.
            if (lineKeys.Count > 0 && !jobId.HasValue)
            {
                return (null, $"jobCard.findings[{i}].lineKeys must be empty on a new job card: save the job first, then link its lines.");
            }

            if (lineKeys.Any(k => !liveKeys!.Contains(k)))
            {
                return (null, $"jobCard.findings[{i}].lineKeys has a line that is not on this job.");
            }

            JsonArray keyArray = new();
            foreach (Guid key in lineKeys)
            {
                // Keys are stored as strings in Guid.ToString's default hyphenated form.
                keyArray.Add(key.ToString());
            }

            result.Add(new JsonObject
            {
                ["text"] = text,
                ["action"] = action,
                ["result"] = outcome,
                ["lineKeys"] = keyArray,
            });
        }

        return (result, null);
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult?> RejectUnknownVehicleAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid vehicleId,
        CancellationToken ct)
    {
        // A vehicle that is deleted or belongs to another company counts as unknown, just like a
        // missing one.
        bool exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_vehicle WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)",
            new { Id = vehicleId, CompanyId = companyId },
            tx,
            cancellationToken: ct));

        return exists ? null : GarageErrors.Validation("GARAGE_ASSET_UNKNOWN", "That vehicle is not in this company's vehicle register.");
    }

    // An explicit-timezone timestamp: a 'T' plus a trailing Z or +/-HH:mm offset.
    private static bool TryParseOffsetDateTime(string text, out DateTimeOffset value)
    {
        // Short-circuiting means a date without 'T', or a time without an explicit offset, is
        // never parsed. value is reset first, so any failure leaves it default.
        string trimmed = text.Trim();
        value = default;
        return trimmed.Contains('T')
            && ExplicitOffsetPattern.IsMatch(trimmed)
            && DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    // A stored extra column as an object; blank, malformed or non-object JSON reads as empty.
    private static JsonObject ParseExtraObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new JsonObject();
        }

        try
        {
            // Valid JSON that is not an object, such as an array, a number or null, yields null
            // from the cast and so an empty object.
            return JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    private static Task<StoredDiscountRow?> StoredDiscountsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid? docId,
        CancellationToken ct)
    {
        // A null docId returns null without a query. The query also returns null for a document
        // that is missing, deleted or in another company.
        if (docId.HasValue)
        {
            // After defaults to 0 when the key is absent or empty, while both percentages stay
            // null. InsurerOwned is true when an undeleted claim on the same job names the
            // document's party as insurer.
            return conn.QuerySingleOrDefaultAsync<StoredDiscountRow?>(new CommandDefinition(
                """
                SELECT d.doc_discount AS Before,
                       COALESCE(NULLIF(d.extra->>'discountAfterTax', ''), '0')::numeric AS After,
                       NULLIF(d.extra->>'discountBeforeTaxPct', '')::numeric AS BeforePct,
                       NULLIF(d.extra->>'discountAfterTaxPct', '')::numeric AS AfterPct,
                       -- an insurer invoice's doc_discount is the claim's excess (Talroria Garage insurance): never a commercial discount
                       EXISTS (SELECT 1 FROM garage_insurance_claim c
                               WHERE c.company_id = d.company_id AND c.garage_job_id = d.garage_job_id
                                 AND c.insurer_party_id = d.party_id AND NOT c.is_deleted) AS InsurerOwned
                FROM doc d WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
                """,
                new { Id = docId, CompanyId = companyId },
                tx,
                cancellationToken: ct));
        }

        return Task.FromResult<StoredDiscountRow?>(null);
    }

    // Overlays the given keys onto the stored extra object; nothing to add leaves the JSON untouched.
    private static string MergeExtra(string json, JsonObject add)
    {
        // Returning the input untouched here keeps even malformed stored JSON as it was. With keys
        // to add, such JSON would be replaced by an object holding only those keys.
        if (add.Count == 0)
        {
            return json;
        }

        JsonObject merged = ParseExtraObject(json);
        foreach ((string key, JsonNode? node) in add)
        {
            // The clone is needed because a JsonNode can have only one parent, so attaching add's
            // own node would throw. A null node writes the key as JSON null rather than removing
            // it.
            merged[key] = node?.DeepClone();
        }

        return merged.ToJsonString();
    }

    // A voucher whose post-dated cheques have moved past REGISTERED cannot be amended or cancelled
    // until that lifecycle is reversed.
    private static async Task<Microsoft.AspNetCore.Http.IResult?> RejectLockedPdcRowsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid docId,
        CancellationToken ct)
    {
        // DISTINCT and ORDER BY make the message list each status once, in a stable order, however
        // many cheques share a status.
        IEnumerable<string> rows = await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT status
            FROM pdc
            WHERE doc_id = @DocId
              AND company_id = @CompanyId
              AND NOT is_deleted
              AND status <> 'REGISTERED'
            ORDER BY status
            """,
            new { DocId = docId, CompanyId = companyId },
            tx,
            cancellationToken: ct));
        List<string> statuses = rows.AsList();

        if (statuses.Count == 0)
        {
            return null;
        }

        // Any cheque outside REGISTERED blocks the whole voucher. The conflict lists every such
        // status, comma-separated.
        return ApiErrors.Conflict(
            "PDC_STATUS",
            "Voucher has PDC status " + string.Join(", ", statuses) + "; reverse the PDC lifecycle before amending or cancelling this voucher.");
    }

    // Cancels the voucher's still-registered post-dated cheques on a connection of its own.
    private static async Task CancelRegisteredPdcRowsAsync(
        NpgsqlDataSource db,
        Guid companyId,
        Guid docId,
        Guid userId,
        CancellationToken ct)
    {
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // No transaction is passed, so the update commits on its own. Only REGISTERED rows change,
        // the exact set RejectLockedPdcRowsAsync lets through. The date comes from the database
        // function for this company.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE pdc
            SET status = 'CANCELLED',
                cancelled_at = talroria_local_today(@CompanyId),
                updated_by = @UserId
            WHERE doc_id = @DocId
              AND company_id = @CompanyId
              AND status = 'REGISTERED'
              AND NOT is_deleted
            """,
            new { DocId = docId, CompanyId = companyId, UserId = userId },
            cancellationToken: ct));
    }
}
