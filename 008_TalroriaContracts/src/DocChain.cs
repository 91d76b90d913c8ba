using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// 文書連鎖ツリー（現状ビュー）の 1 ノード。生きている書類はツリー上の節であり、
/// 下流は通常複数枚になる。ツリーは親→子へ伸びる前進方向の連鎖で、Amend/Revise は
/// Children に含めず同一ノード内の DocNo 別名として畳み込む。ルート（出発点）が唯一の ROOT。
/// </summary>
public record DocChainNodeDto(
    Guid Id,
    string DocNo,
    string Type,
    string Date,
    string Status,
    int AmendSeq,
    decimal TotalQty,
    decimal ConsumedQty,
    decimal TotalAmount,
    // このノードに至る関係の表示ラベル（ROOT は null）
    string? Relation = null,
    // UP（引用）の内訳。RelationQty/RelationAmount は
    // 「このノードが親から引用された分」の数量/金額を示す参照用（DOWN では null）。
    decimal? RelationQty = null,
    decimal? RelationAmount = null,
    // ノードの状態が「置いただけ（Draft）」だが在庫/発注残を Reserved に畳み込んでいるか
    // （出荷指示・注文請書の reservedWare/reservedOrder 経過状態）。ラベル表記に使う
    bool DraftReserved = false,
    List<DocChainNodeDto>? Parents = null,
    List<DocChainNodeDto>? Children = null,
    // 節点の強制クローズ＋取消で閉じた（二重クローズ防止の参照マークであり、
    // 通常のマッチング/ステータス進行では立たない）。
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool WfClosed = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WfClosedMode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WfClosedReason = null,
    // 二箇所目以降の同一書類参照の表示ラベル（主参照元は Relation、それ以外はここに列挙）
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<string>? AlsoFrom = null);

/// <summary>文書連鎖ツリー全体。</summary>
public record DocChainDto(DocChainNodeDto Root);
