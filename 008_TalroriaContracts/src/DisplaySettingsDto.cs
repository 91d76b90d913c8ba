using System;

namespace Talroria.Contracts;

/// <summary>
/// Global display / regional defaults applied to dates, times, and amounts.
/// Stored in settings under SettingKey.
/// </summary>
public record DisplaySettingsDto(
  string DateFormat = "dd/MM/yyyy",
  bool TwentyFourHourTime = true,
  // System default IANA zone for date/time display.
  string Timezone = "Asia/Dubai",
  // Digit grouping rule for displayed amounts & totals.
  string NumberGrouping = "WESTERN",
  // Amount-words grouping: International (Million / Billion) vs Indian (Lakh / Crore).
  string AmountWordsStyle = "INTERNATIONAL")
{
  public const string SettingKey = "display.regional";
  public static readonly string[] Allowed = { "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "MM/dd/yyyy" };
  public static readonly string[] AmountWordsStyles = { "INTERNATIONAL", "INDIAN" };
  public static readonly string[] NumberGroupings = { "WESTERN", "INDIAN", "NONE" };
  /// <summary>
  /// Only these zone names survive Normalized; any other reverts to Asia/Dubai.
  /// </summary>
  public static readonly string[] Timezones =
  {
    "Asia/Dubai", "Asia/Riyadh", "Asia/Qatar", "Asia/Bahrain", "Asia/Kuwait", "Asia/Muscat",
    "Asia/Kolkata", "Asia/Karachi", "Asia/Dhaka", "Asia/Manila", "Europe/London", "UTC",
  };

  public static DisplaySettingsDto Defaults { get; } = new();

  /// <summary>
  /// DateFormat must match an allowed pattern exactly, with no trimming and case-sensitive.
  /// Timezone is trimmed but keeps its case. The two style fields are trimmed and upper-cased, so "
  /// indian " becomes "INDIAN". Unknown or null values revert to the default, and
  /// TwentyFourHourTime is kept as is.
  /// </summary>
  public DisplaySettingsDto Normalized() => this with
  {
    DateFormat = Array.IndexOf(Allowed, DateFormat) >= 0 ? DateFormat : Defaults.DateFormat,
    Timezone = Array.IndexOf(Timezones, (Timezone ?? "").Trim()) >= 0
      ? Timezone.Trim() : Defaults.Timezone,
    NumberGrouping = Array.IndexOf(NumberGroupings, (NumberGrouping ?? "").Trim().ToUpperInvariant()) >= 0
      ? NumberGrouping.Trim().ToUpperInvariant() : Defaults.NumberGrouping,
    AmountWordsStyle = Array.IndexOf(AmountWordsStyles, (AmountWordsStyle ?? "").Trim().ToUpperInvariant()) >= 0
      ? AmountWordsStyle.Trim().ToUpperInvariant() : Defaults.AmountWordsStyle,
  };
}
