/*
 * Checklist operations carry an HTTP status, error code and optional conflict details in this
 * exception, which turns itself into an API result. A small record groups the calling company,
 * user id and user.
 */
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Data.Garage;

internal sealed class ChecklistException(
    int status, string code, string message, ChecklistConflictDetails? details = null)
    : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public ChecklistConflictDetails? Details { get; } = details;

    public IResult ToResult() => Status switch
    {
        404 => ApiErrors.NotFound(Message),
        403 => ApiErrors.Forbidden(Message),
        409 when Details is not null => Results.Json(
            new ChecklistConflictResponse(Code, Message, Details), statusCode: 409),
        409 => ApiErrors.Conflict(Code, Message),
        _ => GarageErrors.Validation(Code, Message),
    };
}

internal sealed record ChecklistCaller(Guid CompanyId, Guid UserId, TalroriaUser User);
