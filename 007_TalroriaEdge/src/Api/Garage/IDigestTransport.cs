using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>How the daily report leaves the garage (GarageDigestTransport); written from GarageDigestRunner, its caller.</summary>
public interface IDigestTransport
{
    Task<bool> EmailReadyAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct);

    Task<DigestSendOutcome> SendEmailAsync(NpgsqlConnection conn, Guid companyId, string to, DigestMessage message, CancellationToken ct);

    Task<DigestSendOutcome> SendWhatsAppAsync(NpgsqlConnection conn, Guid companyId, DailyReportSettingsDto settings,
        string toDigits, string text, string lang, CancellationToken ct);
}
