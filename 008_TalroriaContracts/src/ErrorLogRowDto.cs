namespace Talroria.Contracts;

/// <summary>오류 로그 — error_log 1건 요약 행.</summary>
public record ErrorLogRowDto(
    System.Guid Id,
    string OccurredAt,
    string TraceId,
    string HttpMethod,
    string Path,
    int? StatusCode,
    string Kind,
    string ExceptionType,
    string Message,
    string UserName,
    string StackTrace);
