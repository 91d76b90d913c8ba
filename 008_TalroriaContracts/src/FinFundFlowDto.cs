namespace Talroria.Contracts;

/// <summary>
/// قائمة المصادر والاستخدامات للفترة بين تاريخين، مع إجمالي المصادر وإجمالي الاستخدامات
/// والتغير في رأس المال العامل.
///
/// والجدول الثاني يبيّن التسوية: أصول متداولة − خصوم متداولة في الافتتاح مقابل الإقفال،
/// والفرق بينهما.
/// </summary>
public sealed record FinFundFlowDto(
    string From, string To,
    IReadOnlyList<StmtLine> Sources, decimal TotalSources,
    IReadOnlyList<StmtLine> Applications, decimal TotalApplications,
    decimal WorkingCapitalChange,
    IReadOnlyList<WcLineDto> CurrentAssets, decimal CurrentAssetsOpening, decimal CurrentAssetsClosing,
    IReadOnlyList<WcLineDto> CurrentLiabilities, decimal CurrentLiabilitiesOpening, decimal CurrentLiabilitiesClosing,
    decimal WorkingCapitalOpening, decimal WorkingCapitalClosing,
    decimal Difference);
