namespace Talroria.Contracts;

/// <summary>
/// Konfigurasi export Excel. Nama sheet dibatasi <see cref="SheetNameMaxLength"/>
/// karakter dan tidak boleh memuat karakter terlarang Excel <c>: \ / ? * [ ]</c>.
/// </summary>
public record ExportExcelSettings(
    bool IncludeHeaderBlock = true,
    bool FreezeHeaderRow = true,
    bool AutoFilter = true,
    string SheetName = "{report}")
{
    /// <summary>
    /// The default "{report}" contains braces, which are not in SheetNameForbidden.
    /// </summary>
    public static ExportExcelSettings Default { get; } = new();

    /// <summary>
    /// Excel's own sheet-name limit.
    /// </summary>
    public const int SheetNameMaxLength = 31;
    public static readonly IReadOnlyList<char> SheetNameForbidden = [':', '\\', '/', '?', '*', '[', ']'];
}
