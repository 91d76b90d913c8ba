using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// Printed document stationery, stored in the settings row "print.stationery".
    ///
    /// <para>
    /// Modes:
    /// <list type="bullet">
    ///   <item><b>letterhead</b></item>
    ///   <item><b>preprinted</b></item>
    ///   <item><b>none</b></item>
    /// </list>
    /// </para>
    /// </summary>
    public record PrintStationerySettingsDto(
        string Mode = "letterhead",
        decimal HeaderHeightMm = 0m,
        decimal FooterHeightMm = 0m,
        string HeaderPages = "all",
        bool HideCompanyBlock = true)
    {
        public const string SettingKey = "print.stationery";

        /// <summary>
        /// Lower-case to match the values Normalized produces.
        /// </summary>
        public static readonly IReadOnlyList<string> Modes = new[] { "letterhead", "preprinted", "none" };
        public static readonly IReadOnlyList<string> Pages = new[] { "all", "first" };

        /// <summary>Upper bound for the header and footer heights, in millimetres.</summary>
        public const decimal MaxZoneMm = 120m;

        public static PrintStationerySettingsDto Defaults { get; } = new();

        /// <summary>
        /// A null or blank Mode or HeaderPages becomes an empty string, not the default. Heights
        /// are clamped to 0-120 mm, so -5 becomes 0 and 150 becomes 120.
        /// </summary>
        public PrintStationerySettingsDto Normalized() => this with
        {
            Mode = (Mode ?? "").Trim().ToLowerInvariant(),
            HeaderHeightMm = System.Math.Clamp(HeaderHeightMm, 0, MaxZoneMm),
            FooterHeightMm = System.Math.Clamp(FooterHeightMm, 0, MaxZoneMm),
            HeaderPages = (HeaderPages ?? "").Trim().ToLowerInvariant()
        };
    }
}
