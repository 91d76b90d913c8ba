using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Settings for the owner's scheduled EOD digest (settings key "owner.digest").
/// Disabled by default.
/// </summary>
public sealed record OwnerDigestSettingsDto(
    bool Enabled = false,
    string SendTime = "21:00",                       // HH:mm
    List<int>? Days = null,                          // days of the week (0..6); null/empty = every day
    string? EmailTo = null,                          // comma-separated
    string? WhatsAppTo = null,                       // comma-separated
    string? LastSentDate = null,
    string? LastError = null)
{
    /// <summary>
    /// Settings are stored and looked up under this key, so changing it orphans saved settings.
    /// </summary>
    public const string SettingKey = "owner.digest";

    /// <summary>The days to send on — empty means every day.</summary>
    public List<int> DaysOrAll => Days is { Count: > 0 } ? Days : [0, 1, 2, 3, 4, 5, 6];
}

/// <summary>What the digest would say right now — the Preview / Send Now response.</summary>
public sealed record OwnerDigestPreviewDto(
    string Date,
    OwnerDigest Digest,
    List<string> Assessment,
    string Subject,
    string Html,
    string WhatsApp,
    string PlainText);

/// <summary>What one Send Now actually did, channel by channel.</summary>
public sealed record OwnerDigestSendResultDto(
    int Emails,
    int WhatsApps,
    int Sent,
    int Failed,
    List<string> Notes);
