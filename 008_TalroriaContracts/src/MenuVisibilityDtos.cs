/*
 * Describes a menu and page visibility setting stored under a fixed key, with per-role overrides
 * stored under keys built from a role GUID. KeyOk checks one hidden key, while Normalized trims,
 * dedupes and sorts the list without calling KeyOk, so the two checks are separate.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

// Demo ve sunum için menü ve sayfa gizleme. Anahtarlar
// screen:/widget:/report: önekleriyle başlar.
public record MenuVisibilitySettingsDto(
    IReadOnlyList<string>? Hidden = null,
    string? Preset = null)
{
    public const string SettingKey = "ui.menu-visibility";
    public const string RoleKeyPrefix = "ui.menu-visibility.role.";
    public const int MaxKeys = 3000;
    public const int MaxKeyLength = 160;

    public const string MinimalPreset = "minimal";
    public static readonly IReadOnlyList<string> Prefixes = ["screen:", "widget:", "report:"];

    public static MenuVisibilitySettingsDto Defaults { get; } = new([], null);
    /// <summary>
    /// Minimal hides nothing by itself and differs from Defaults only by naming the minimal preset.
    /// </summary>
    public static MenuVisibilitySettingsDto Minimal { get; } = new([], MinimalPreset);

    /// <summary>
    /// The "D" format gives the hyphenated 36-character GUID, so every role key has a fixed length
    /// after the prefix.
    /// </summary>
    public static string RoleKey(System.Guid roleId) => RoleKeyPrefix + roleId.ToString("D");

    /// <summary>
    /// Keys must be 1 to 160 characters, must have text after a known prefix, and must use only
    /// printable ASCII from '!' to '~', so spaces are rejected; "screen:" fails and "screen:home"
    /// passes.
    /// </summary>
    public static bool KeyOk(string key) =>
        key.Length is > 0 and <= MaxKeyLength
        && Prefixes.Any(p => key.StartsWith(p, System.StringComparison.Ordinal) && key.Length > p.Length)
        && key.All(c => c is >= '!' and <= '~');

    // Sıralı + tekil + trim'li. Bilinmeyen preset adı düşer.
    public MenuVisibilitySettingsDto Normalized() => new(
        Hidden: (Hidden ?? [])
            .Where(k => k is not null).Select(k => k.Trim())
            .Where(k => k.Length > 0)
            .Distinct(System.StringComparer.Ordinal)
            .OrderBy(k => k, System.StringComparer.Ordinal).ToList(),
        Preset: string.Equals(Preset?.Trim(), MinimalPreset, System.StringComparison.OrdinalIgnoreCase)
            ? MinimalPreset : null);
}

public record RoleMenuVisibilityDto(
    System.Guid RoleId,
    string RoleName,
    IReadOnlyList<string> Hidden);

// Rol listesinde hangisinin override'ı olduğunu rozet gösterebilsin diye.
public record MenuVisibilityRoleDto(System.Guid Id, string Name, int HiddenCount);
