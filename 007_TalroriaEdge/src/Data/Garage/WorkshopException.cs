/*
 * Turns known refusals of the garage service into HTTP responses. Callers throw one built from a
 * status factory or a ready-made result, and ToResult maps it to the response body at the
 * endpoint.
 */
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// A known refusal of the service, carrying the contract status and code, turned into its
/// response body by <see cref="ToResult"/>.
/// </summary>
internal sealed class WorkshopException : Exception
{
    /// <summary>
    /// Set only by the result constructor. When it is present, ToResult returns it as it is, and
    /// Status stays 0.
    /// </summary>
    private readonly IResult? _result;

    public WorkshopException(int status, string code, string message, Guid? existingId = null) : base(message)
    {
        Status = status;
        Code = code;
        ExistingId = existingId;
    }

    /// <summary>A refusal that carries its own ready-made response.</summary>
    public WorkshopException(IResult result) : base("refused")
    {
        _result = result;
        // Code is left empty here, since the ready-made result already carries its own body.
        Code = "";
    }

    public int Status { get; }
    public string Code { get; }
    public Guid? ExistingId { get; }

    public static WorkshopException Invalid(string code, string message) =>
        new(422, code, message);

    public static WorkshopException Conflict(string code, string message) =>
        new(409, code, message);

    public static WorkshopException Forbidden(string message) =>
        new(403, "PERMISSION_DENIED", message);

    public static WorkshopException NotFound(string code, string message) =>
        new(404, code, message);

    /// <summary>
    /// A 409 that has ExistingId returns a technician conflict body holding that id. Any status
    /// other than 409, 403 or 404, such as 422 from Invalid, falls through to a validation error.
    /// </summary>
    public IResult ToResult() => _result ?? Status switch
    {
        409 when ExistingId is { } id =>
            Results.Json(new TechnicianConflictResponse(Code, Message, id), statusCode: 409),
        409 => ApiErrors.Conflict(Code, Message),
        403 => ApiErrors.Forbidden(Message),
        404 => Results.Json(new ApiError(Code, Message, null, null), statusCode: 404),
        _ => GarageErrors.Validation(Code, Message),
    };
}
