using System.Globalization;

namespace Talroria.Contracts;

/// <summary>
/// Scheduled, verified backup — the <c>backups.schedule</c> company setting. When
/// <see cref="Enabled"/> a daily backup is written to <see cref="TargetId"/> at <see cref="TimeOfDay"/>.
/// </summary>
/// <param name="Enabled">Master switch. Default false so a fresh book never writes surprise files.</param>
/// <param name="TargetId">
/// Where to write, resolved against the books&apos; backup target list. May be empty until
/// one exists.
/// </param>
/// <param name="TimeOfDay">24h "HH:mm" wall-clock time the daily run starts. Malformed → 02:00.</param>
/// <param name="Verify">
/// When to re-open and verify a backup before counting it done. NEVER | MONTHLY | ALWAYS.
/// Anything else normalises to MONTHLY, so verification is never off by accident.
/// </param>
/// <param name="AutoDefault">
/// True once the write target was chosen automatically rather than picked by the user.
/// False = the user picked the target themselves.
/// </param>
/// <param name="OffsitePromptDismissed">
/// The "keep a folder somewhere else too" prompt was shown and dismissed for this
/// company, so it is never shown again.
/// </param>
public record BackupScheduleDto(
    bool   Enabled               = false,
    string TargetId              = "",
    string TimeOfDay             = "02:00",
    string Verify                = "MONTHLY",
    bool   AutoDefault           = false,
    bool   OffsitePromptDismissed = false)
{
    /// <summary>
    /// Must stay equal to the backups.schedule name given in the summary above.
    /// </summary>
    public const string SettingKey = "backups.schedule";

    /// <summary>The only verification modes accepted.</summary>
    public static readonly IReadOnlyList<string> VerifyModes = new[] { "NEVER", "MONTHLY", "ALWAYS" };

    /// <summary>Default row when no <c>backups.schedule</c> setting exists yet — scheduling off.</summary>
    public static BackupScheduleDto Defaults { get; } = new BackupScheduleDto();

    /// <summary>Returns a copy with <c>TimeOfDay</c> as "HH:mm" and <c>Verify</c> a known mode.</summary>
    public BackupScheduleDto Normalized() =>
        this with
        {
            TargetId  = (TargetId ?? "").Trim(),
            TimeOfDay = NormalizeTime(TimeOfDay),
            Verify    = NormalizeVerify(Verify),
        };

    /// <summary>The wall-clock time the daily run is due, or null when <c>TimeOfDay</c> is malformed.</summary>
    public TimeOnly? RunAt() =>
        TimeOnly.TryParseExact((TimeOfDay ?? "").Trim(), "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    /// <summary>
    /// Parses and formats with the invariant culture, so the stored form does not vary with server
    /// locale. Because the fallback "02:00" also parses, RunAt() on a normalised record never
    /// returns null.
    /// </summary>
    private static string NormalizeTime(string? raw) =>
        TimeOnly.TryParseExact((raw ?? "").Trim(), "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("HH:mm", CultureInfo.InvariantCulture)
            : "02:00";

    /// <summary>
    /// Unknown or blank input becomes MONTHLY, the same as the parameter default, so normalising
    /// can never turn verification off.
    /// </summary>
    private static string NormalizeVerify(string? raw)
    {
        // Upper-cased first so that "always" is kept as "ALWAYS" rather than falling back.
        var v = (raw ?? "").Trim().ToUpperInvariant();
        return VerifyModes.Contains(v) ? v : "MONTHLY";
    }
}
