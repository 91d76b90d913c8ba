namespace Talroria.Contracts;

/// <summary>
/// Konfigurasi export CSV. <see cref="IncludeBom"/> default <c>true</c> agar
/// Excel di Windows mendeteksi UTF-8. Delimiter hanya menerima 4 pilihan tetap.
/// </summary>
public record ExportCsvSettings(
    string Delimiter = ",",
    bool IncludeBom = true)
{
    /// <summary>
    /// "\t" is a tab, so all four delimiters are single characters.
    /// </summary>
    public static readonly IReadOnlyList<string> Delimiters = [",", ";", "\t", "|"];

    public static ExportCsvSettings Default { get; } = new();
}
