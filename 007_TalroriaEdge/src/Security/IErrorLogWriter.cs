/*
 * Apart from kind and the exception, every context value is nullable, so an implementation must
 * accept errors caught with no request, status, company or user.
 */
namespace Talroria.Edge.Security;

/// <summary>The error-register write seam every captured exception is routed through,
/// injectable as an interface so a test swaps it without a database.</summary>
public interface IErrorLogWriter
{
    Task WriteAsync(
        string kind,
        Exception ex,
        string? traceId,
        string? method,
        string? path,
        int? statusCode,
        Guid? companyId,
        Guid? userId);
}
