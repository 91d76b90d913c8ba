using System;

namespace Talroria.Contracts;

/// <summary>
/// Item-label printing settings persisted under settings key "labels.printing".
/// </summary>
public record LabelPrintSettingsDto(
    string    DefaultMode             = "THERMAL",
    int       DefaultCopies           = 1,
    bool      AskCountBeforePrint     = true,
    bool      PrintSecretCost         = false,
    decimal   CalibrationOffsetXmm    = 0m,
    decimal   CalibrationOffsetYmm    = 0m,
    LabelSecretCostSettings? SecretCost = null)
{
    public const string SettingKey = "labels.printing";

    /// <summary>
    /// Entries are upper-case, the same form Normalized gives DefaultMode, so a normalized mode
    /// compares against them directly.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Modes =
        new[] { "THERMAL", "A4" };

    public const decimal MinCalibrationOffsetMm = -20m;
    public const decimal MaxCalibrationOffsetMm =  20m;

    /// <summary>
    /// Unlike a bare new(), Defaults carries LabelSecretCostSettings.Default rather than a null
    /// SecretCost, so callers get populated secret-cost settings without normalizing first.
    /// </summary>
    public static LabelPrintSettingsDto Defaults { get; } = new("THERMAL", 1, true, false, 0m, 0m,
                                                                LabelSecretCostSettings.Default);

    /// Coerce a possibly-empty/stale payload into usable values (mode trimmed and
    /// upper-cased, count clamped to 1..999, secret-cost settings defaulted and normalized).
    public LabelPrintSettingsDto Normalized() => this with
    {
        DefaultMode        = (DefaultMode ?? "").Trim().ToUpperInvariant(),
        DefaultCopies      = Math.Clamp(DefaultCopies, 1, 999),
        SecretCost         = (SecretCost ?? LabelSecretCostSettings.Default).Normalized()
    };
}
