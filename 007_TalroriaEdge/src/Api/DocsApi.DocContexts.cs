/*
 * Builds the service-order context a document submit needs and resolves a header's price list,
 * running every query on the caller's connection and transaction. For a job card, the vehicle
 * named by assetId is checked first. A JSON summary is then either copied from the stored
 * document's extra fields or rebuilt from the request's job card header, and each field the header
 * leaves out falls back to its stored value. For a purchase invoice, the vehicle and branch come
 * from a referenced job card, which must be open and must be in a branch the user may use. Any
 * failed check returns an error result in place of a context.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    // ---- write orchestration -----------------------------------------

    /// <summary>
    /// Builds the service-order block a job card submit needs: the vehicle it
    /// names itself (assetId) and the job summary mirrored onto the document.
    /// Fields the request leaves out are carried over from the stored document.
    /// </summary>
    private static async Task<(ServiceOrderContext? Context, IResult? Error)> BuildJobCardContextAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DocSubmitRequest req,
        Guid? existingDocId, StoredGarageDocRow? stored, JsonObject storedExtra, CancellationToken ct)
    {
        // A job card names its own vehicle, so a serviceOrderId is rejected before any query runs.
        if (req.ServiceOrderId.HasValue)
            return ServiceOrderError("serviceOrderId must be empty on a job card (JC).");
        if (req.AssetId is not Guid assetId)
            return ServiceOrderError("assetId is required on a job card (JC).");

        // No row comes back for another company's car, a deleted car, or an inactive car that is
        // not already on this document, and the null fails the check below. On a new card
        // ExistingDocId is null, so the subquery yields null and only active cars pass.
        var assetClass = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            @"SELECT asset_class FROM garage_vehicle
WHERE id = @AssetId AND company_id = @CompanyId AND NOT is_deleted
  AND (is_active OR id = (SELECT garage_vehicle_id FROM doc WHERE id = @ExistingDocId))   -- a job card keeps its car when the car is switched off later",
            new { AssetId = assetId, CompanyId = companyId, ExistingDocId = existingDocId },
            tx, cancellationToken: ct));
        // This also rejects assets that exist but whose class is not VEHICLE.
        if (assetClass != "VEHICLE")
            return ServiceOrderError($"assetId '{assetId}' is not an active vehicle in this company.");

        var summary = new JsonObject();
        var jobCard = req.JobCard;
        // With no header on an edit, only the keys in GarageCodes.JobCardExtraKeys are copied.
        // They are deep-cloned because a JsonNode that already has a parent cannot be added to
        // another object.
        if (jobCard == null && stored != null)
        {
            foreach (var key in GarageCodes.JobCardExtraKeys)
            {
                var node = storedExtra[key];
                if (node != null)
                    summary[key] = node.DeepClone();
            }
        }
        else
        {
            // A new document with no header arrives here with every field null: receivedAt still
            // defaults to now, and stored findings, bay and comeback are still considered.
            jobCard ??= new JobCardHeaderRequest(null, null, null, null, null, null, null, null, null, null, null);

            DateTimeOffset receivedAt;
            if (!string.IsNullOrWhiteSpace(jobCard.ReceivedAt))
            {
                if (!TryParseOffsetDateTime(jobCard.ReceivedAt, out receivedAt))
                    return ServiceOrderError("jobCard.receivedAt must be an ISO-8601 date-time with offset, e.g. 2026-10-04T09:30:00+04:00.");
            }
            else
            {
                // A stored value that is missing or unparseable falls back to the current time.
                var storedReceivedAt = storedExtra["receivedAt"]?.GetValue<string>();
                receivedAt = storedReceivedAt != null
                    && DateTimeOffset.TryParse(storedReceivedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                    ? parsed
                    : DateTimeOffset.UtcNow;
            }
            // The value is stored in UTC round-trip form, so 2026-10-04T09:30:00+04:00 becomes
            // 2026-10-04T05:30:00.0000000+00:00.
            summary["receivedAt"] = receivedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

            if (!string.IsNullOrWhiteSpace(jobCard.PromisedAt))
            {
                if (!TryParseOffsetDateTime(jobCard.PromisedAt, out var promisedAt))
                    return ServiceOrderError("jobCard.promisedAt must be an ISO-8601 date-time with offset, e.g. 2026-10-04T09:30:00+04:00.");
                // DateTimeOffset compares instants, so the two values may carry different offsets.
                // A blank promisedAt is left out of the summary and is not copied from storage.
                if (promisedAt < receivedAt)
                    return ServiceOrderError("jobCard.promisedAt cannot be earlier than jobCard.receivedAt.");
                summary["promisedAt"] = promisedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            }

            if (jobCard.OdometerIn is decimal odometer)
            {
                // The bounds are inclusive, so both 0 and 9999999 are accepted.
                if (odometer < 0m || odometer > 9999999m)
                    return ServiceOrderError("jobCard.odometerIn must be between 0 and 9999999.");
                summary["odometerIn"] = odometer;
            }

            var fuel = NullIfBlank(jobCard.FuelLevel);
            if (fuel != null)
            {
                // The value is upper-cased before the ordinal match, so "half" is stored as HALF.
                var fuelLevel = fuel.ToUpperInvariant();
                if (!GarageCodes.FuelLevels.Contains(fuelLevel, StringComparer.Ordinal))
                    return ServiceOrderError("jobCard.fuelLevel must be EMPTY, QUARTER, HALF, THREE_QUARTER or FULL.");
                summary["fuelLevel"] = fuelLevel;
            }

            // Blank texts are dropped rather than carried over from the stored document.
            foreach (var (key, value, maxLength) in new[]
            {
                ("complaints", jobCard.Complaints, 4000),
                ("inspectionNotes", jobCard.InspectionNotes, 4000),
            })
            {
                var text = NullIfBlank(value);
                if (text == null)
                    continue;
                if (text.Length > maxLength)
                    return ServiceOrderError($"jobCard.{key} is longer than {maxLength} characters.");
                summary[key] = text;
            }

            // Either cleaned value may come back null, and that key is then left out of the
            // summary.
            var (driverName, driverMobile, driverError) = GarageDriver.Clean(jobCard.DriverName, jobCard.DriverMobile, "jobCard.");
            if (driverError != null)
                return ServiceOrderError(driverError);
            if (driverName != null)
                summary["driverName"] = driverName;
            if (driverMobile != null)
                summary["driverMobile"] = driverMobile;

            // A non-null list replaces the stored findings. Only a null list keeps the stored
            // array.
            if (jobCard.Findings != null)
            {
                var (findings, findingsError) = await BuildFindingsAsync(conn, tx, companyId, jobCard.Findings, existingDocId, ct);
                if (findingsError != null)
                    return ServiceOrderError(findingsError);
                summary["findings"] = findings;
            }
            else if (storedExtra["findings"] is JsonArray storedFindings)
            {
                summary["findings"] = storedFindings.DeepClone();
            }

            // Null keeps the stored bay. An empty or all-space string writes nothing, which clears
            // the bay.
            if (jobCard.Bay != null)
            {
                var bay = jobCard.Bay.Trim();
                if (bay.Length > 40)
                    return ServiceOrderError("jobCard.bay is longer than 40 characters.");
                if (bay.Length > 0)
                    summary["bay"] = bay;
            }
            else if (storedExtra["bay"] is JsonValue storedBay)
            {
                summary["bay"] = storedBay.DeepClone();
            }

            // Comeback has three cases: null keeps the stored object, Clear drops it by writing
            // nothing, and anything else rebuilds it against this vehicle and document.
            var comeback = jobCard.Comeback;
            if (comeback == null)
            {
                if (storedExtra["garageComeback"] is JsonObject storedComeback)
                    summary["garageComeback"] = storedComeback.DeepClone();
            }
            else if (!comeback.Clear)
            {
                var (built, comebackError) = await BuildComebackAsync(
                    conn, tx, companyId, comeback, assetId, existingDocId, storedExtra, ct);
                if (comebackError != null)
                    return ServiceOrderError(comebackError);
                summary["garageComeback"] = built.ToJson();
            }
        }

        // A request with a null or empty line list marks the context as having no lines.
        var noLines = req.Lines == null || req.Lines.Count == 0;
        return (new ServiceOrderContext(assetId, null, null, null, null, null, null, summary, noLines, false), null);
    }

    /// <summary>
    /// Resolves a document header's named Price List back to its id. The code
    /// is matched after normalising it. (null, null, null) when the field is left
    /// blank; an error when the list is not this company's, not the right kind,
    /// not active, or not in the document's currency.
    //   -> (list id, canonical code, null) | (null, null, error)
    /// </summary>
    /// <param name="salesSide"> SALES for an invoice, PURCHASE for a stock receipt. </param>
    /// <param name="docCurrency"> The document currency the list must match. </param>
    private static async Task<(Guid? Id, string? Code, IResult? Error)> ResolveDocPriceListAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, bool salesSide,
        string? docCurrency, CancellationToken ct)
    {
        // Returning all nulls means no price list was asked for, and callers treat that as no
        // error.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized == null)
            return (null, null, null);

        var kind = salesSide ? "SALES" : "PURCHASE";
        // The SQL normalises each list's code, or its name when code is null: it upper-cases and
        // trims, turns each run of characters outside A-Z, 0-9 and hyphen into one hyphen,
        // collapses repeated hyphens and trims edge hyphens. For example, "Retail / East" becomes
        // RETAIL-EAST. Lists that have a code sort before lists matched by name alone.
        var row = await conn.QueryFirstOrDefaultAsync<PriceListCodeRow>(new CommandDefinition(
            @"SELECT id AS Id, COALESCE(code, name) AS Code, currency AS Currency
FROM price_list
WHERE company_id = @CompanyId AND kind = @Kind AND is_active AND NOT is_deleted
  AND btrim(regexp_replace(regexp_replace(upper(btrim(COALESCE(code, name))),
        '[^A-Z0-9-]+', '-', 'g'), '-+', '-', 'g'), '-') = @Code
ORDER BY (code IS NULL), code
LIMIT 1",
            new { CompanyId = companyId, Code = normalized, Kind = kind },
            tx, cancellationToken: ct));
        // code is non-null here because its normalised form was.
        if (row == null)
            return (null, null, ApiErrors.Validation(
                $"priceListCode '{code!.Trim()}' is not an active {kind.ToLowerInvariant()} price list."));

        // Currencies are compared trimmed and case-insensitively, so "usd " matches USD.
        if (!string.Equals(row.Currency?.Trim(), docCurrency, StringComparison.OrdinalIgnoreCase))
            return (null, null, ApiErrors.Validation(
                $"priceListCode '{code!.Trim()}' is a {row.Currency?.Trim()} price list; this document's currency is {docCurrency}."));

        return (row.Id, row.Code, null);
    }

    /// <summary>
    /// A purchase invoice takes its vehicle from the job instead, which is what
    /// attaches it to the car's running costs. The job must be an open job card
    /// the user may see; its branch is the one the posting lands in. An empty
    /// serviceOrderId detaches the invoice from its job.
    /// </summary>
    private static async Task<(ServiceOrderContext? Context, IResult? Error)> BuildPurchaseInvoiceContextAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DocSubmitRequest req,
        TalroriaUser actor, CancellationToken ct)
    {
        // The vehicle must come from the job, so sending assetId directly is refused.
        if (req.AssetId.HasValue)
            return (null, ApiErrors.Validation("A purchase invoice takes its vehicle from the job: omit assetId and send serviceOrderId."));
        // With no serviceOrderId, no context is built and no error is returned.
        if (req.ServiceOrderId is not Guid serviceOrderId)
            return (null, null);
        // Guid.Empty yields a context with no asset or job and the final flag set, which detaches
        // the invoice from its job.
        if (serviceOrderId == Guid.Empty)
            return (new ServiceOrderContext(null, null, null, null, null, null, null, new JsonObject(), false, true), null);

        var job = await ServiceOrders.LoadJobStateAsync(conn, tx, companyId, serviceOrderId, ct);
        // A job in a branch the user cannot use gets the same message as a missing job. For a
        // restricted user, a job with no branch is also rejected.
        if (job == null
            || (BranchRestricted(actor) && !(job.BranchId is Guid branchId && actor.CanUseBranch(branchId))))
            return (null, ApiErrors.Validation("serviceOrderId must reference a job card (JC) in this company."));

        // Only SUBMITTED or AMENDED jobs accept purchases. A cancelled job and a job in any other
        // status, such as one not yet submitted, get different messages.
        if (job.Status is not ("SUBMITTED" or "AMENDED"))
            return (null, ApiErrors.Conflict("JOB_NOT_OPEN", job.Status == "CANCELLED"
                ? "Job card " + job.DocNo + " is cancelled. Buy without a job, or for another job."
                : "Job card " + job.DocNo + " is not submitted yet. Submit the job first."));

        // A job whose document status is open can still have a cancelled workflow state, and that
        // case is refused separately as JOB_CLOSED.
        if (string.Equals(job.WorkflowState, "CANCELLED", StringComparison.Ordinal))
            return (null, ApiErrors.Conflict("JOB_CLOSED",
                $"Job {job.DocNo} is {job.WorkflowStateName ?? job.WorkflowState}. Buy without a job, or for another job."));

        // The job supplies the asset, job id and branch, and the posting lands in that branch.
        return (new ServiceOrderContext(job.AssetId, job.Id, null, null, job.BranchId, null, null, new JsonObject(), false, false), null);
    }
}
