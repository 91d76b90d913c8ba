using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Maps domain exceptions to the shared `ApiError` envelope with the right HTTP status. A failed licence
/// feature check returns 402 with the upgrade deep link so any client can deep-link to the portal.
/// </summary>
internal static class ApiErrors
{
    internal const string UpgradeUrl = "https://portal.example";

    internal static IResult FeatureGate(IEntitlements ent, Feature feature) =>
        ent.Has(feature)
            ? null
            : Results.Json(new ApiError("LICENSE_FEATURE", $"{feature} not licensed", feature.ToString(), UpgradeUrl), statusCode: StatusCodes.Status402PaymentRequired);

    internal static IResult Validation(string message) =>
        Results.Json(new ApiError("VALIDATION", message), statusCode: StatusCodes.Status422UnprocessableEntity);

    /// <summary>
    /// A code that collides with a *deleted* row is held by that row's unique slot. Name the recycle
    /// bin as the way out — restoring the row or permanently deleting it there frees the code —
    /// instead of a generic conflict.
    /// </summary>
    internal static IResult DeletedCodeConflict(string entity, string code) =>
        Validation($"Code '{code}' belongs to a deleted {entity} in the recycle bin. " +
                   $"Restore it, or permanently delete it there, before reusing the code.");

    /// <summary>One opening-balance line's reason, numbered from 1 as the user sees the lines.</summary>
    internal static string OpeningLineReason(int lineIndex, string reason) => $"line {lineIndex + 1}: {reason}";

    internal static IResult NotFound(string message) =>
        Results.Json(new ApiError("NOT_FOUND", message), statusCode: StatusCodes.Status404NotFound);

    internal static IResult Conflict(string code, string message) =>
        Results.Json(new ApiError(code, message), statusCode: StatusCodes.Status409Conflict);

    internal static IResult Conflict(string message) => Conflict("CONFLICT", message);

    internal static IResult FromPosting(TalroriaPostingException ex) => ex.Code switch
    {
        // Matching FeatureGate: a licence gate deep-links the client to the portal upgrade page
        // instead of a bare 402.
        "LICENSE_FEATURE" => Results.Json(new ApiError(ex.Code, ex.Message, null, UpgradeUrl),
            statusCode: StatusCodes.Status402PaymentRequired),
        "JOB_ACTION_NOT_ALLOWED" => Results.Json(new JobActionRefusal(ex.Code, ex.Message,
                ex.Data["action"] as string, ex.Data["reason"] as string, ex.Data["offer"] as string),
            statusCode: StatusCodes.Status409Conflict),
        "CHAIN_CHILDREN" or "DOC_STATE" or "PERIOD_CLOSED" or "PERIOD_FILED" or "JOB_NOT_OPEN" or "JOB_CLOSED" or "JOB_LOCKED"
            or "QUOTE_LOST" or "QUOTE_ALREADY_CONVERTED" or "GARAGE_JOB_CHANGED" or "CONCURRENT_UPDATE" => Conflict(ex.Code, ex.Message),
        _ => Results.Json(new ApiError(ex.Code, ex.Message), statusCode: StatusCodes.Status422UnprocessableEntity)
    };

    /// <summary>
    /// 409 carrying the fired submit warnings, so the client can ask for confirmation before
    /// submitting again.
    /// </summary>
    internal static IResult SubmitWarning(IReadOnlyList<SubmitWarningDto> warnings) =>
        Results.Json(new SubmitWarningResponse("SUBMIT_WARNING",
                "This document needs confirmation before it can be submitted.", warnings),
            statusCode: StatusCodes.Status409Conflict);

    /// <summary>422 SUBMIT_BLOCKED. A single block carries its own message; several blocks get
    /// the generic message.</summary>
    internal static IResult SubmitBlocked(IReadOnlyList<SubmitWarningDto> blocks) =>
        Results.Json(new SubmitWarningResponse("SUBMIT_BLOCKED",
                blocks.Count == 1 ? blocks[0].Message : "This document is blocked by a submit policy.", blocks),
            statusCode: StatusCodes.Status422UnprocessableEntity);

    /// <summary>
    /// 409 carrying the approval request, its level and the approvers, so clients can act on it
    /// without parsing the message.
    /// </summary>
    internal static IResult ApprovalRequired(string message, Guid? requestId, int level,
        IReadOnlyList<string> approvers) =>
        Results.Json(new ApprovalGateResponse("APPROVAL_REQUIRED", message, requestId, level,
                approvers ?? Array.Empty<string>()),
            statusCode: StatusCodes.Status409Conflict);

    /// <summary>422 — the approval request for this submit was refused.</summary>
    internal static IResult ApprovalRejected(string message, Guid? requestId) =>
        Results.Json(new ApprovalGateResponse("APPROVAL_REJECTED", message, requestId, 0, Array.Empty<string>()),
            statusCode: StatusCodes.Status422UnprocessableEntity);

    /// <summary>422 — the matched approval policy is misconfigured.</summary>
    internal static IResult ApprovalMisconfigured(string message) =>
        Results.Json(new ApprovalGateResponse("APPROVAL_MISCONFIGURED", message, null, 0, Array.Empty<string>()),
            statusCode: StatusCodes.Status422UnprocessableEntity);

    internal static IResult Forbidden(string message) =>
        Results.Json(new ApiError("PERMISSION_DENIED", message), statusCode: StatusCodes.Status403Forbidden);
}
