using System.Text.Json.Serialization;

namespace Talroria.Contracts;
// Effective doc-flow policy values for one document type, with JSON property
// names pinning the wire shape.
/// <summary>Compact effective sub-object.</summary>
public sealed record DocFlowDocTypeEffective(
    [property: JsonPropertyName("docType")]       string DocType,
    [property: JsonPropertyName("closeAuto")]     string CloseAuto,
    [property: JsonPropertyName("closeAfterDays")] int    CloseAfterDays,
    [property: JsonPropertyName("shortClose")]    bool   ShortCloseAllowed,
    [property: JsonPropertyName("reason")]        bool   CloseReasonRequired,
    [property: JsonPropertyName("reopen")]        bool   ReopenAllowed,
    [property: JsonPropertyName("backorder")]     string Backorder,
    [property: JsonPropertyName("lockSource")]    string LockSource,
    [property: JsonPropertyName("expiry")]        string Expiry,
    [property: JsonPropertyName("matchMode")]     string MatchMode,
    [property: JsonPropertyName("matchQty")]      decimal MatchQtyTolerancePct,
    [property: JsonPropertyName("matchPrice")]    decimal MatchPriceTolerancePct,
    [property: JsonPropertyName("matchBeyond")]   string MatchBeyondAction,
    [property: JsonPropertyName("directPi")]      bool   DirectPiAllowed);
