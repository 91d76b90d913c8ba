using System.Data.Common;
using System.Threading;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Security;

/// <summary>
/// Persists unhandled exceptions to <c>error_log</c>.
///
/// <para>Rows are written on a separate connection and the writer never throws — the log is a
/// witness the failing request must not depend on. Capacity is self-governed: every
/// <see cref="TrimEvery"/> writes only the newest <see cref="MaxRows"/> rows are kept, so the
/// table cannot grow without bound.</para>
/// </summary>
public sealed class ErrorLogWriter : IErrorLogWriter
{
    private const int MaxRows = 2000;
    private const int TrimEvery = 50;

    /// <summary>
    /// Static so the count spans every instance in the process; it is not shared between processes.
    /// </summary>
    private static int _sinceTrim;
    private readonly NpgsqlDataSource _db;
    private readonly ILogger<ErrorLogWriter> _log;

    public ErrorLogWriter(NpgsqlDataSource db, ILogger<ErrorLogWriter> log)
    {
        _db = db;
        _log = log;
    }

    public async Task WriteAsync(string kind, Exception? ex, string? traceId, string? method, string? path,
        int? statusCode, Guid? companyId, Guid? userId)
    {
        try
        {
            // Message and stack are cut to fixed lengths so one oversized exception cannot fill a
            // row.
            var message = Trim(ex?.Message, 4000);
            // ToString includes inner exceptions and the stack trace.
            var stack = Trim(ex?.ToString(), 16000);

            await using var conn = await _db.OpenConnectionAsync(CancellationToken.None);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO error_log
                  (company_id, user_id, trace_id, http_method, path, status_code,
                   kind, exception_type, message, stack_trace, updated_by)
                VALUES
                  (@CompanyId, @UserId, @TraceId, @Method, @Path, @StatusCode,
                   @Kind, @ExceptionType, @Message, @Stack, @UserId)
                """,
                new
                {
                    CompanyId = companyId, UserId = userId,
                    TraceId = Trim(traceId, 200), Method = Trim(method, 10), Path = Trim(path, 500),
                    StatusCode = statusCode, Kind = kind,
                    ExceptionType = Trim(ex?.GetType().FullName, 300),
                    Message = message, Stack = stack,
                },
                cancellationToken: CancellationToken.None));

            // Increment gives exactly one caller the count reaching 50; writes racing before the
            // reset may push it past 50, which the >= still catches.
            if (Interlocked.Increment(ref _sinceTrim) >= TrimEvery)
            {
                Interlocked.Exchange(ref _sinceTrim, 0);
                // Rows beyond the newest 2000 by occurred_at are deleted, so between trims the
                // table can briefly hold up to 49 extra rows.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    DELETE FROM error_log
                    WHERE id IN (
                      SELECT id FROM error_log ORDER BY occurred_at DESC OFFSET @Keep)
                    """,
                    new { Keep = MaxRows }, cancellationToken: CancellationToken.None));
            }
        }
        catch (Exception ioEx)
        {
            // Best effort only.
            _log.LogWarning(ioEx, "Could not persist an error_log row (the original error was still logged)");
        }
    }

    /// <summary>
    /// Null stays null, so optional columns stay NULL rather than empty.
    /// </summary>
    private static string? Trim(string? value, int max) =>
        value is not null && value.Length > max ? value[..max] : value;
}
