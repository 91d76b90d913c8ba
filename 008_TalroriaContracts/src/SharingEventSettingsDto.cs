/*
 * One sharing event's recipients, cron schedule and channel flags, disabled by default and
 * scheduled daily at 21:00.
 */
namespace Talroria.Contracts;

public record SharingEventSettingsDto(
    string EventType = "DBS_DAILY",
    bool Enabled = false,
    string EmailTo = "",
    string WhatsAppTo = "",
    string? ScheduleCron = "0 21 * * *",
    bool DesktopAssist = true,
    bool ApiEnabled = false);
