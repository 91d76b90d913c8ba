/*
 * Describes one party's statement for JSON exchange: headline balances, credit and payment
 * figures, then arrays of ledger lines, monthly activity and bill-wise entries. Attributes on the
 * positional parameters fix each serialized key, so renaming a parameter leaves the wire names
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Advances and OverdueGross come last with 0m defaults, so constructor calls that omit them still
/// compile and yield zero.
/// </summary>
public sealed record PartyStatementResult(
    [property: JsonPropertyName("partyCode")]      string PartyCode,
    [property: JsonPropertyName("partyName")]      string PartyName,
    [property: JsonPropertyName("kind")]           string Kind,
    [property: JsonPropertyName("controlLabel")]   string ControlLabel,
    [property: JsonPropertyName("opening")]        decimal Opening,
    [property: JsonPropertyName("closing")]        decimal Closing,
    [property: JsonPropertyName("overdue")]        decimal Overdue,
    [property: JsonPropertyName("creditLimit")]    decimal CreditLimit,
    [property: JsonPropertyName("creditUsagePct")] decimal CreditUsagePct,
    [property: JsonPropertyName("avgDaysToPay")]   int AvgDaysToPay,
    [property: JsonPropertyName("onTimePct")]      int OnTimePct,
    [property: JsonPropertyName("chequesBounced")] int ChequesBounced,
    [property: JsonPropertyName("gpYtd")]          decimal GpYtd,
    [property: JsonPropertyName("lines")]          PartyStatementLine[] Lines,
    [property: JsonPropertyName("activity")]       PartyMonthlyActivity[] Activity,
    [property: JsonPropertyName("billwise")]       PartyBillwiseLine[] Billwise,
    // The signed balance of the party's advance account, and the overdue total before advances net against it.
    [property: JsonPropertyName("advances")]       decimal Advances = 0m,
    [property: JsonPropertyName("overdueGross")]   decimal OverdueGross = 0m);
