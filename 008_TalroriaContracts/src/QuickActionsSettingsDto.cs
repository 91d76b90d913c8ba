using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

// "Hızlı işlem" çubuğu: kullanıcının çubuğa hangi eylemleri ve hangi sırayla
// koyduğu bir ayarda tutulur. Actions null = henüz özelleştirilmemiş.
public record QuickActionsSettingsDto(IReadOnlyList<string>? Actions = null)
{
    public const string SettingKey = "ui.quick-actions";
    public const int MaxActions = 40;
    public const int MaxIdLength = 60;

    public static QuickActionsSettingsDto Defaults { get; } = new(Actions: null);

    /// <summary>
    /// Ids are lowercase letters, digits, '-' and '.' only, 1 to 60 characters.
    /// </summary>
    public static bool IdOk(string id) =>
        id.Length is > 0 and <= MaxIdLength
        && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.');

    /// <summary>
    /// Order is kept here because it is the bar order; only the first occurrence of a duplicate
    /// survives. A null list stays null so "not customized" is not turned into an empty bar.
    /// </summary>
    public QuickActionsSettingsDto Normalized() => new(Actions?
        .Where(a => a is not null).Select(a => a.Trim()).Where(a => a.Length > 0)
        .Distinct(System.StringComparer.Ordinal).ToList());
}
