namespace Talroria.Contracts;

/// <summary>
/// DTO lengkap tata-letak export laporan, disimpan dengan key
/// <see cref="SettingKey"/>. Bagian yang tidak terisi jatuh ke
/// <see cref="Defaults"/> lewat <see cref="Normalized"/>.
/// </summary>
public record ExportSettingsDto(
    ExportHeaderSettings? Header = null,
    ExportFooterSettings? Footer = null,
    ExportPageSettings? Page = null,
    ExportExcelSettings? Excel = null,
    ExportCsvSettings? Csv = null)
{
    public const string SettingKey = "export.defaults";
    public const int CustomTextMaxLength = 200;

    /// <summary>
    /// Every branch is set, and Page carries margins, so Defaults.Normalized() equals Defaults by
    /// value. Normalized also normalizes a supplied Page, because it may still have null margins.
    /// </summary>
    public static ExportSettingsDto Defaults { get; } = new(
        Header: ExportHeaderSettings.Default,
        Footer: ExportFooterSettings.Default,
        Page: ExportPageSettings.Default,
        Excel: ExportExcelSettings.Default,
        Csv: ExportCsvSettings.Default);

    /// <summary>
    /// Coerce setiap nested nullable → nilainya sendiri atau default
    /// sub-record-nya, sehingga downstream bisa berasumsi semua cabang non-null.
    /// </summary>
    public ExportSettingsDto Normalized() => new(
        Header: Header ?? ExportHeaderSettings.Default,
        Footer: Footer ?? ExportFooterSettings.Default,
        Page: (Page ?? ExportPageSettings.Default).Normalized(),
        Excel: Excel ?? ExportExcelSettings.Default,
        Csv: Csv ?? ExportCsvSettings.Default);
}
