/*
 * Factory methods fix the status for three cases: 404 with code NOT_FOUND, 409 with BATCH_STATE,
 * and 422 with a caller-chosen code. ToResult writes Code and Message as a JSON body under that
 * same status.
 */
using Npgsql;
using Talroria.Edge.Domain.Garage.Import;

namespace Talroria.Edge.Data.Garage;

/// <summary>
/// ImportException — carries an HTTP status and error code and surfaces
/// as a uniform API error.
/// </summary>
internal sealed class ImportException : Exception {
    /// <summary>
    /// A null message falls back to the reason text looked up by code.
    /// </summary>
    public ImportException(int status, string code, string? message = null)
        : base(message ?? Domain.Garage.Import.ImportReasons.Text(code)) {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }

    public Microsoft.AspNetCore.Http.IResult ToResult() => Microsoft.AspNetCore.Http.Results.Json(
        new Talroria.Contracts.ApiError(Code, Message), statusCode: Status);

    public static ImportException NotFound(string what) => new(404, "NOT_FOUND", $"{what} not found.");
    public static ImportException State(string message) => new(409, "BATCH_STATE", message);
    public static ImportException Invalid(string code, string? message = null) => new(422, code, message);
}
