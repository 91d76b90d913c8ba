/*
 * Holds support telemetry settings: a detail level of COUNTS, MESSAGES or STACKS, plus batch size
 * and interval, which Normalized() brings into range.
 */
using System;
using System.Linq;

namespace Talroria.Contracts;

public record SupportTelemetrySettingsDto(
    bool Enabled = false,
    string Detail = SupportTelemetrySettingsDto.DetailCounts,
    int BatchSize = 100,
    int IntervalMinutes = 30)
{
    public const string SettingKey = "support.telemetry";
    public const string DetailCounts = "COUNTS";
    public const string DetailMessages = "MESSAGES";
    public const string DetailStacks = "STACKS";

    public static readonly string[] DetailLevels = { DetailCounts, DetailMessages, DetailStacks };

    public static SupportTelemetrySettingsDto Defaults { get; } = new(false, DetailCounts, 100, 30);

    /// <summary>
    /// Each level includes the ones below it. Detail is compared exactly, so read these after
    /// Normalized(); a raw " stacks" gives false.
    /// </summary>
    public bool IncludesMessages => Detail == DetailMessages || Detail == DetailStacks;
    public bool IncludesStacks => Detail == DetailStacks;

    /// <summary>
    /// Example: BatchSize 5 becomes 10 and IntervalMinutes 2000 becomes 1440, while a null or
    /// unknown Detail falls back to COUNTS.
    /// </summary>
    public SupportTelemetrySettingsDto Normalized() => this with
    {
        Detail = DetailLevels.Contains(Detail?.Trim().ToUpperInvariant()) ? Detail!.Trim().ToUpperInvariant() : DetailCounts,
        BatchSize = Math.Clamp(BatchSize, 10, 500),
        IntervalMinutes = Math.Clamp(IntervalMinutes, 5, 1440),
    };
}
