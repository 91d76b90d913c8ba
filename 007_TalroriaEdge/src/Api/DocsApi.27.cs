/*
 * Validates the garage parts of a document submission inside the caller's open transaction and
 * turns them into a ServiceOrderContext or an error result. For a job card it checks the vehicle,
 * then builds a new JSON block of card fields. Each field is taken from the request, copied from
 * the stored extra JSON on an edit, or dropped. For a purchase invoice it resolves the linked job,
 * hides jobs on branches the actor cannot use, and rejects jobs that are not open. A separate
 * helper looks up a price list by normalised code and requires its currency to match the
 * document's. Every query uses the passed connection and transaction.
 */
#pragma warning restore CA1416
#pragma warning disable CA1416
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Validates a job card (JC) and builds its GarageJson.jobCard / <c>garageComeback</c> view, or yields
    /// a response. A JC carries a VEHICLE, no serviceOrderId, and — on EDIT without a jobCard — keeps its
    /// stored jobCard.
    /// </summary>
    private static async ValueTask<(ServiceOrderContext? Context, IResult? Response)> ResolveGarageServiceOrderAsync(
        DocSubmitRequest req, NpgsqlConnection conn, Guid companyId, Guid? existingDocId,
        StoredGarageDocRow? stored, JsonObject? storedExtra, NpgsqlTransaction tx, CancellationToken ct)
    {
        // A job card is itself the job, so it cannot point at another one; the vehicle comes
        // through assetId instead.
        if (req.ServiceOrderId is not null)
            return (null, ApiErrors.Validation(
                "serviceOrderId must be empty on a job card (JC)."));
        {
            if (req.AssetId is not { } cardAssetId)
                return (null, ApiErrors.Validation("assetId is required on a job card (JC)."));

            // On a new card ExistingDocId is null, so the subquery yields null and the vehicle
            // must be active. On an edit, the car already stored on this document still passes
            // after it is deactivated. A missing or deleted row gives a null class.
            var cardCarClass = await conn.ExecuteScalarAsync<string?>(
                                   new CommandDefinition(@"SELECT asset_class FROM garage_vehicle
WHERE id = @AssetId AND company_id = @CompanyId AND NOT is_deleted
  AND (is_active OR id = (SELECT garage_vehicle_id FROM doc WHERE id = @ExistingDocId))   -- a job card keeps its car when the car is switched off later",
                                       new { AssetId = cardAssetId, CompanyId = companyId, ExistingDocId = existingDocId }, tx, cancellationToken: ct));
            // A null class from an unknown, deleted or other-company id fails this same
            // comparison, so all those cases get one message.
            if (cardCarClass != "VEHICLE")
                return (null, ApiErrors.Validation($"assetId '{cardAssetId}' is not an active vehicle in this company."));
            // The block always starts empty, so any field that is neither sent nor explicitly
            // carried below disappears from the saved card.
            var cardJson = new JsonObject();

            JobCardHeaderRequest cardHeader;
            // Only a whole missing jobCard on an edit copies the stored keys. Once a jobCard is
            // sent, promisedAt, odometer, fuel, notes and driver that are not in it are dropped,
            // while receivedAt, findings, bay, comeback and directJob are carried.
            if (req.JobCard is null && stored is not null)
            {
                // EDIT without a jobCard — carry the recorded card forward.
                foreach (var key in GarageCodes.JobCardExtraKeys)
                    if (storedExtra![key] is { } stored2) cardJson[key] = stored2.DeepClone();
            }
            else
            {
                // The client's fields are the source of truth.
                cardHeader = req.JobCard ?? new JobCardHeaderRequest(default, default, default, default,
                                 default, default, default, default, default, default, default, default);

                // When the customer dropped the car off — defaults to now when the client omitted it.
                DateTimeOffset receivedAt;
                if (!string.IsNullOrWhiteSpace(cardHeader.ReceivedAt))
                {
                    if (!TryParseOffsetDateTime(cardHeader.ReceivedAt, out receivedAt))
                        return (null, ApiErrors.Validation("jobCard.receivedAt must be an ISO-8601 date-time with offset, e.g. 2026-10-04T09:30:00+04:00."));
                }
                else
                {
                    // An omitted receivedAt keeps the stored drop-off time, so re-saving a card
                    // does not move it to now. Only an unparseable or absent stored value falls
                    // back to the current time.
                    var prevReceived = storedExtra!["receivedAt"]?.GetValue<string?>();
                    receivedAt = prevReceived is not null
                                 && DateTimeOffset.TryParse(prevReceived, CultureInfo.InvariantCulture, DateTimeStyles.None, out var prev)
                        ? prev
                        : DateTimeOffset.UtcNow;
                }
                // Stored in UTC round-trip form, so an input of 09:30+04:00 is saved as 05:30 with
                // a +00:00 offset.
                cardJson["receivedAt"] = receivedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

                if (!string.IsNullOrWhiteSpace(cardHeader.PromisedAt))
                {
                    if (!TryParseOffsetDateTime(cardHeader.PromisedAt, out var promisedAt))
                        return (null, ApiErrors.Validation("jobCard.promisedAt must be an ISO-8601 date-time with offset, e.g. 2026-10-04T09:30:00+04:00."));
                    // DateTimeOffset compares instants, not wall-clock text. A promise of
                    // 10:00+04:00 (06:00 UTC) is rejected against a drop-off of 09:30+00:00.
                    if (promisedAt < receivedAt)
                        return (null, ApiErrors.Validation("jobCard.promisedAt cannot be earlier than jobCard.receivedAt."));
                    cardJson["promisedAt"] = promisedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
                }
                if (cardHeader.OdometerIn is { } cardOdo)
                {
                    // Both ends are inclusive, so 0 and 9999999 are accepted and 10000000 is
                    // rejected.
                    if (cardOdo is < 0 or > 9999999m)
                        return (null, ApiErrors.Validation("jobCard.odometerIn must be between 0 and 9999999."));
                    cardJson["odometerIn"] = cardOdo;
                }
                if (NullIfBlank(cardHeader.FuelLevel) is { } cardFuel)
                {
                    // Upper-casing before the ordinal lookup lets "half" match and be stored as
                    // HALF.
                    var cardFuelCode = cardFuel.ToUpperInvariant();
                    if (!GarageCodes.FuelLevels.Contains(cardFuelCode, StringComparer.Ordinal))
                        return (null, ApiErrors.Validation("jobCard.fuelLevel must be EMPTY, QUARTER, HALF, THREE_QUARTER or FULL."));
                    cardJson["fuelLevel"] = cardFuelCode;
                }
                foreach (var (label, value, max) in new[]
                {
                    (field: "complaints", value: cardHeader.Complaints, max: 4000),
                    (field: "inspectionNotes", value: cardHeader.InspectionNotes, max: 4000)
                })
                {
                    // A blank note is skipped rather than stored as empty, which clears it on an
                    // edit because nothing is carried here.
                    if (NullIfBlank(value) is not { } note) continue;
                    if (note.Length > max) return (null, ApiErrors.Validation($"jobCard.{label} is longer than {max} characters."));
                    cardJson[label] = note;
                }
                // The prefix makes any message from the cleaner name the jobCard fields; the first
                // error stops the whole card.
                var (driverName, driverMobile, driverError) = Talroria.Edge.Api.Garage.GarageDriver.Clean(cardHeader.DriverName, cardHeader.DriverMobile, "jobCard.");
                if (driverError is not null) return (null, ApiErrors.Validation(driverError));
                if (driverName is not null) cardJson["driverName"] = driverName;
                if (driverMobile is not null) cardJson["driverMobile"] = driverMobile;
                if (cardHeader.Findings is { } findingsIn)
                {
                    // Sent findings replace the recorded list outright. Only an absent findings
                    // value keeps the stored array.
                    var (findings, findingsError) = await BuildFindingsAsync(conn, tx, companyId, findingsIn, existingDocId, ct);
                    if (findingsError is not null) return (null, ApiErrors.Validation(findingsError));
                    cardJson["findings"] = findings;
                }
                else if (storedExtra!["findings"] is JsonArray carried)
                {
                    // A JsonNode can belong to only one parent, so stored nodes are deep-cloned
                    // before being attached to the new block.
                    cardJson["findings"] = carried.DeepClone();
                }
                // The bay the car is being worked in — free text, cleared when blank.
                if (cardHeader.Bay is not null)
                {
                    // Null carries the stored bay forward, while whitespace trims to empty and
                    // writes no key, which clears it.
                    var bay = cardHeader.Bay.Trim();
                    if (bay.Length > ContactPhoneMaxLength) return (null, ApiErrors.Validation("jobCard.bay is longer than 40 characters."));
                    if (bay.Length > 0) cardJson["bay"] = bay;
                }
                else if (storedExtra!["bay"] is JsonValue carriedBay)
                {
                    cardJson["bay"] = carriedBay.DeepClone();
                }
                if (cardHeader.Comeback is { } cardComebackIn)
                {
                    // Writing nothing here is what clears it, because cardJson starts empty and
                    // the carry-forward branch below is not reached.
                    if (cardComebackIn.Clear)
                    {
                        // A deliberate clear — the comeback is dropped. (An absent comeback is not a clear:
                        // the block below carries the recorded loop forward.)
                    }
                    else
                    {
                        // The builder receives the card's vehicle, this document's id and the
                        // stored extra JSON, so it can check the loop against the recorded one.
                        var (cardComeback, comebackError) = await BuildComebackAsync(
                            conn, tx, companyId, cardComebackIn, cardAssetId, existingDocId, storedExtra!, ct);
                        if (comebackError is not null) return (null, ApiErrors.Validation(comebackError));
                        cardJson["garageComeback"] = cardComeback.ToJson();
                    }
                }
                else if (storedExtra!["garageComeback"] is JsonObject carriedComeback)
                {
                    // No comeback sent — the recorded loop rides along untouched.
                    cardJson["garageComeback"] = carriedComeback.DeepClone();
                }
                if (cardHeader.DirectJob is { } directJob)
                {
                    // Three states: true sets the flag, false removes it, and null keeps whatever
                    // was stored.
                    if (directJob) cardJson["directJob"] = true; // a false just drops the key
                }
                else if (storedExtra!["directJob"] is JsonValue carriedDirect)
                {
                    cardJson["directJob"] = carriedDirect.DeepClone();
                }
            }
            // Complete is true when Lines is null or empty. Only the vehicle and the built JSON
            // are filled; the job, branch and odometer slots stay null for a card.
            return (
                new ServiceOrderContext(
                    AssetId: cardAssetId, ServiceOrderId: null, WorkOrderId: null, QuotationId: null,
                    BranchId: null, DepartmentCode: null, OdometerIn: null,
                    GarageJson: cardJson, Complete: req.Lines is not { Count: > 0 }, LinesFromJob: false),
                null);
        }
    }

    /// <summary>
    /// Resolves an optional price-list code into that company's active price-list id of the given kind
    /// (SALES for the sales side, PURCHASE otherwise), matching the normalised code and tolerating
    /// case/whitespace. An unknown code or an inactive or other-company price list gives a 422; blank gives
    /// <c>(null, null, null)</c>. The price list's currency must equal the document's.
    /// </summary>
    private static async ValueTask<(Guid? Id, string? Code, IResult? Error)> ResolveTermPriceListCodeAsync(
        string? code, bool salesSide, NpgsqlConnection conn, Guid companyId, NpgsqlTransaction tx, string docCurrency, CancellationToken ct)
    {
        // A null result means no price list was asked for, which is not an error.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null, null);

        // A deactivated list is hidden unless the session allows inactive rows.
        var kind = salesSide ? "SALES" : "PURCHASE";
        // The SQL applies the same normalisation to each stored code, falling back to the name:
        // upper-case, trim, turn every run of other characters into one dash, collapse dashes and
        // strip dashes at the ends. So " Oil & Parts " matches OIL-PARTS. Ordering puts rows with
        // a real code before name-only rows, so a code match wins over a name match.
        var pl = await conn.QueryFirstOrDefaultAsync<PriceListCodeRow>(
            new CommandDefinition(@"SELECT id AS Id, COALESCE(code, name) AS Code, currency AS Currency
FROM price_list
WHERE company_id = @CompanyId AND kind = @Kind AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted
  AND btrim(regexp_replace(regexp_replace(upper(btrim(COALESCE(code, name))),
        '[^A-Z0-9-]+', '-', 'g'), '-+', '-', 'g'), '-') = @Code
ORDER BY (code IS NULL), code
LIMIT 1",
            new { CompanyId = companyId, Code = normalized, Kind = kind }, tx, cancellationToken: ct));
        // Not found, inactive, deleted, another company's and wrong-kind lists all give this one
        // message.
        if (pl is null)
            return (null, null, ApiErrors.Validation($"priceListCode '{code!.Trim()}' is not an active {kind.ToLowerInvariant()} price list."));
        // Only the stored currency is trimmed, and the match ignores case, so a list in "usd "
        // fits a USD document.
        if (!string.Equals(pl.Currency?.Trim(), docCurrency, StringComparison.OrdinalIgnoreCase))
        {
            Guid? noList = null;
            return (noList, null, ApiErrors.Validation($"priceListCode '{code!.Trim()}' is a {pl.Currency?.Trim()} price list; this document's currency is {docCurrency}."));
        }
        return (pl.Id, pl.Code, null);
    }

    /// <summary>
    /// Validates the job a purchase invoice is booked against. The vehicle always comes from the job; no job
    /// gives no context, an empty job id gives a job-less context, and a named job must be an open job card
    /// of this company on a branch the actor may use.
    /// </summary>
    private static async ValueTask<(ServiceOrderContext? Context, IResult? Response)> ResolveDocServiceOrderAsync(
        DocSubmitRequest req, NpgsqlConnection conn, Guid companyId, TalroriaUser actor,
        NpgsqlTransaction tx, CancellationToken ct)
    {
        // The vehicle is never accepted from the client here; it always comes from the job row.
        if (req.AssetId is not null)
            return (null, ApiErrors.Validation("A purchase invoice takes its vehicle from the job: omit assetId and send serviceOrderId."));
        // No job id at all means there is no job context, which callers get as a null context with
        // no error.
        if (req.ServiceOrderId is not { } soId)
            return (null, null);
        // Guid.Empty is the explicit way to book without a job, so it gets an empty context
        // instead of a lookup.
        if (soId == Guid.Empty)
        {
            // An explicit empty job id: booked without a job.
            return (new ServiceOrderContext(
                    AssetId: null, ServiceOrderId: null, WorkOrderId: null, QuotationId: null,
                    BranchId: null, DepartmentCode: null, OdometerIn: null,
                    GarageJson: new JsonObject(), Complete: false, LinesFromJob: true), null);
        }

        // The job must be in THIS company; a job on a branch the actor can't use gets the same
        // answer as not-found.
        var jobState = await ServiceOrders.LoadJobStateAsync(conn, tx, companyId, soId, ct);
        // For a branch-restricted actor, a job with no branch is also hidden. A job the actor may
        // not see is reported exactly like a missing one.
        if (jobState is null
            || (BranchRestricted(actor) && !(jobState.BranchId is { } jobBranch
                                             && actor.CanUseBranch(jobBranch))))
            return (null, ApiErrors.Validation("serviceOrderId must reference a job card (JC) in this company."));
        // SUBMITTED or AMENDED only; anything else is not open.
        if (jobState.Status is not ("SUBMITTED" or "AMENDED"))
        {
            // A cancelled job gets a fixed message. Otherwise the approval check may supply its
            // own reason, with not-submitted used when it returns null.
            var why = jobState.Status == "CANCELLED"
                ? $"Job card {jobState.DocNo} is cancelled. Buy without a job, or for another job."
                : await Talroria.Edge.Api.Garage.GarageEstimateFirstApi.ApproveFirstAsync(conn, tx, jobState.Id, ct)
                  ?? $"Job card {jobState.DocNo} is not submitted yet. Submit the job first.";
            // Status problems are conflicts, not validation errors, so clients can tell a bad id
            // from a job in the wrong state.
            return (null, ApiErrors.Conflict("JOB_NOT_OPEN", why));
        }
        // A submitted job can still be cancelled in its workflow; the workflow's display name is
        // preferred in the message when present.
        if (string.Equals(jobState.WorkflowState, "CANCELLED", StringComparison.Ordinal))
            return (null, ApiErrors.Conflict("JOB_CLOSED",
                $"Job {jobState.DocNo} is {jobState.WorkflowStateName ?? jobState.WorkflowState}. Buy without a job, or for another job."));
        // Asset and branch are copied from the job, so the invoice inherits both.
        return (new ServiceOrderContext(
                AssetId: jobState.AssetId, ServiceOrderId: jobState.Id, WorkOrderId: null, QuotationId: null,
                BranchId: jobState.BranchId, DepartmentCode: null, OdometerIn: null,
                GarageJson: new JsonObject(), Complete: false, LinesFromJob: false), null);
    }
}
