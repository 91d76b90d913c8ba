/*
 * Holds the discount print mode. Normalized trims and lower-cases Mode, so " Hide " becomes hide
 * and a null becomes an empty string.
 */
namespace Talroria.Contracts;

/// <summary>
/// How the per-line discount appears on printed invoices: "show" splits
/// it out, "hide" prints each line's net value only.
/// </summary>
public record PrintDiscountSettingsDto(string Mode = "show")
{
    /// <summary>
    /// The two accepted mode values, both lower-case to match the output of Normalized.
    /// </summary>
    public static readonly IReadOnlyList<string> Modes = new[] { "show", "hide" };

    /// <summary>
    /// The default setting: discounts shown.
    /// </summary>
    public static PrintDiscountSettingsDto Defaults { get; } = new("show");

    public const string SettingKey = "print.discounts";

    public PrintDiscountSettingsDto Normalized() => this with
    {
        Mode = (Mode ?? "").Trim().ToLowerInvariant(),
    };
}
