/*
 * Immutable positional records describe daily report settings, recipients and send-log entries. A
 * state record nests the settings and log alongside readiness flags.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// ShowAmounts defaults to true when a caller omits it.
/// </summary>
public record DailyReportRecipientDto(string Id, string Name, string Email, string Whatsapp, string Lang, IReadOnlyList<string> Channels, bool ShowAmounts = true);

public record DailyReportSettingsDto(
    bool Enabled,
    string SendTime,
    IReadOnlyList<int> Days,
    IReadOnlyList<string> Sections,
    IReadOnlyList<DailyReportRecipientDto> Recipients,
    string WhatsappProvider,
    string PhoneNumberId,
    string TemplateName,
    string TemplateLang,
    string WebhookUrl);

public record DailyReportLogDto(
    string At,
    string Date,
    string Recipient,
    string Channel,
    string Status,
    string Error,
    bool Manual,
    int Attempt);

/// <summary>
/// Token presence is carried as booleans, not token values, and Today and LocalTime are plain
/// strings that nothing here parses.
/// </summary>
public record DailyReportStateDto(
    DailyReportSettingsDto Settings,
    bool EmailReady,
    bool HasWhatsappToken,
    bool HasWebhookToken,
    IReadOnlyList<DailyReportLogDto> Log,
    string Today,
    string LocalTime);
