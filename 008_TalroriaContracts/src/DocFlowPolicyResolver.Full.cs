using System.Text.Json.Serialization;

namespace Talroria.Contracts;
// DocFlowGlobalEffective pins the global doc-flow policy values used outside the
// per-doc-type override surface — draft reservation, cross-branch pull, the
// credit-at points, the bounced-PDC treatment, and the stock-movement timing —
// so a consumer can read them alongside DocFlowDocTypeEffective.
/// <summary>Global effective policy values.</summary>
public sealed record DocFlowGlobalEffective(
    [property: JsonPropertyName("draftReservation")] string DraftReservation,
    [property: JsonPropertyName("crossBranchPull")]  bool   CrossBranchPull,
    [property: JsonPropertyName("creditAtOrder")]    bool   CreditAtOrder,
    [property: JsonPropertyName("creditAtDelivery")] bool   CreditAtDelivery,
    [property: JsonPropertyName("creditAtInvoice")]  bool   CreditAtInvoice,
    [property: JsonPropertyName("skipWhenSource")]   bool   CreditSkipWhenSourceChecked,
    [property: JsonPropertyName("pdcInExposure")]    bool   CreditPdcInExposure,
    [property: JsonPropertyName("bouncedPdc")]       string CreditBouncedPdc,
    [property: JsonPropertyName("stockSalesOn")]     string StockSalesMovesOn,
    [property: JsonPropertyName("stockPurchaseOn")]  string StockPurchaseMovesOn);
