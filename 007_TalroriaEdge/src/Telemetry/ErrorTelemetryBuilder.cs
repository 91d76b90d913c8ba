using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Telemetry;

/// <summary>One fault group of the report: how often one kind of error was seen at one place, with the
/// message and stack only when the consent's detail level allows them.</summary>
internal sealed record ErrorTelemetryItem(
    string Kind, string? ExceptionType, string? Path, int? StatusCode, int Count,
    DateTimeOffset FirstAt, DateTimeOffset LastAt, string? Message, string? Stack);

internal sealed record ErrorTelemetryBatch(
    string ProductVersion, string Detail, DateTimeOffset GeneratedAt, IReadOnlyList<ErrorTelemetryItem> Items)
{
    public bool IsEmpty => Items.Count == 0;
}

/// <summary>Builds the consent-gated error report (ErrorPhoneHome) from error_log rows newer than the
/// watermark, grouped into fault groups and capped at the consent's batch size.</summary>
internal static class ErrorTelemetryBuilder
{
    public static async Task<ErrorTelemetryBatch> BuildAsync(NpgsqlConnection conn, SupportTelemetrySettingsDto consent,
        DateTimeOffset? watermark, string productVersion, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            """
            SELECT kind AS Kind, exception_type AS ExceptionType, path AS Path, status_code AS StatusCode,
                   COUNT(*)::int AS Count, MIN(occurred_at) AS FirstAt, MAX(occurred_at) AS LastAt,
                   MAX(message) AS Message, MAX(stack_trace) AS Stack
            FROM error_log
            WHERE @Since::timestamptz IS NULL OR occurred_at > @Since::timestamptz
            GROUP BY kind, exception_type, path, status_code
            ORDER BY MAX(occurred_at)
            LIMIT @Take
            """,
            new { Since = watermark, Take = consent.BatchSize }, cancellationToken: ct));
        var items = rows.Select(r => new ErrorTelemetryItem(r.Kind, r.ExceptionType, r.Path, r.StatusCode, r.Count,
                r.FirstAt, r.LastAt,
                consent.IncludesMessages ? r.Message : null,
                consent.IncludesStacks ? r.Stack : null))
            .ToList();
        return new ErrorTelemetryBatch(productVersion, consent.Detail, DateTimeOffset.UtcNow, items);
    }

    /// <summary>The newest error the batch covers, or null for an empty batch.</summary>
    public static DateTimeOffset? HighWaterMark(ErrorTelemetryBatch batch) =>
        batch.Items.Count == 0 ? null : batch.Items.Max(i => i.LastAt);

    private sealed record Row(string Kind, string? ExceptionType, string? Path, int? StatusCode, int Count,
        DateTime FirstAt, DateTime LastAt, string? Message, string? Stack);
}
