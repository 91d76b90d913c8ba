namespace Talroria.Contracts;

/// <summary>
/// Margin PDF dalam **milimeter** (koherensi unit). Rentang nilai wajar:
/// antara <see cref="MinMm"/> dan <see cref="MaxMm"/> mm.
/// </summary>
public record ExportMarginsMm(
    decimal Top = 12m,
    decimal Right = 10m,
    decimal Bottom = 12m,
    decimal Left = 10m)
{
    /// <summary>
    /// Defaults give 12 mm top and bottom and 10 mm left and right.
    /// </summary>
    public static ExportMarginsMm Default { get; } = new();

    /// <summary>
    /// The constructor accepts any decimal, so these bounds constrain nothing by themselves.
    /// </summary>
    public const decimal MinMm = 0m;
    public const decimal MaxMm = 50m;
}
