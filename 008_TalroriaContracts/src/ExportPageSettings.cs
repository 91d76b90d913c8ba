namespace Talroria.Contracts;

/// <summary>
/// Ukuran halaman PDF. Nilai valid tetap (controlled vocabulary) supaya FE pilih dari
/// daftar, bukan bebas.
/// </summary>
public record ExportPageSettings(
    string Size = "A4",
    string Orientation = "portrait",
    ExportMarginsMm? MarginsMm = null)
{
    /// <summary>
    /// Sizes are capitalized but orientations are lower-case, matching the constructor defaults.
    /// </summary>
    public static readonly IReadOnlyList<string> Sizes = ["A4", "Letter", "Legal"];
    public static readonly IReadOnlyList<string> Orientations = ["portrait", "landscape"];

    /// <summary>
    /// Unlike new(), this sets margins explicitly, so Normalized() returns Default unchanged.
    /// </summary>
    public static ExportPageSettings Default { get; } = new(MarginsMm: ExportMarginsMm.Default);

    /// <summary>
    /// Mengisi <see cref="MarginsMm"/> yang <c>null</c> dengan
    /// <see cref="ExportMarginsMm.Default"/>, agar downstream bisa percaya
    /// <see cref="MarginsMm"/> non-null.
    /// </summary>
    public ExportPageSettings Normalized() =>
        MarginsMm is not null ? this : this with { MarginsMm = ExportMarginsMm.Default };
}
