namespace Talroria.Contracts;

/// <summary>
/// UOM 最小ビュー（GET-only 公開API の expand 用）。
/// </summary>
public sealed record ItemUomBrief(
    string Code,
    decimal Factor,
    bool IsSalesDefault,
    bool IsPurchaseDefault);
