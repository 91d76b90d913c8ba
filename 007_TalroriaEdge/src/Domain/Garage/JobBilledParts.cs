namespace Talroria.Edge.Domain.Garage;

// 請求書OK済み明細の「品番×価格」帳と、その上澄みの部品ごと集約。
// 価格 = 請求書単価そのまま。

/// <summary>請求書由来のライン単一情報。
/// Qty はラインの「注文数」、IssuedQty は請求書に記載された出庫数。
/// InvoiceNos は請求書番号。</summary>
public sealed record BilledPartLine(
    Guid   LineKey,
    Guid   ItemId,
    decimal Qty,
    decimal IssuedQty,
    string InvoiceNos) {

    /// <summary>全量出庫 (請求書の出庫数 ≥ 注文数)。
    /// Qty = 0 (明細欠落等) は部分扱い。</summary>
    public bool Full => Qty > 0 && IssuedQty >= Qty;
}

/// <summary>品番別の請求情報 (品番単位で集約)。
/// Cost = 請求書単価 (消費税前)。FirstInvoiceId/Date は最古の請求書。</summary>
public sealed record BilledPartItem(
    Guid   ItemId,
    string ItemCode,
    string Description,
    string Uom,
    decimal Qty,
    decimal Cost,
    string InvoiceNos,
    Guid   FirstInvoiceId,
    string FirstInvoiceDate);

/// <summary>
/// Billed view of one job: ByLine is keyed by quote line Guid, Items holds one entry per part. Use
/// None for a job without approved invoices.
/// </summary>
public sealed record JobBilledParts(
    IReadOnlyDictionary<Guid, BilledPartLine> ByLine,
    IReadOnlyList<BilledPartItem> Items) {

    /// <summary>
    /// Shared empty instance; both collections are typed read-only, so callers get no lookup hits
    /// and an empty list instead of null.
    /// </summary>
    public static readonly JobBilledParts None =
        new(new Dictionary<Guid, BilledPartLine>(), Array.Empty<BilledPartItem>());

    /// <summary>見積ライン Guid から請求書由来の単一情報を引く。請求書OK済みでなければ null。</summary>
    public BilledPartLine? Of(Guid lineKey) =>
        ByLine.TryGetValue(lineKey, out var l) ? l : null;
}
