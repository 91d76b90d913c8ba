using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Dates are plain strings, so the serializer never parses or checks their format. The attributes
/// fix the JSON keys, so renaming a property leaves the wire contract unchanged.
/// </summary>
public sealed record PartyBillwiseLine(
    [property: JsonPropertyName("invoice")]     string Invoice,
    [property: JsonPropertyName("date")]        string Date,
    [property: JsonPropertyName("lpo")]         string Lpo,
    [property: JsonPropertyName("lpoDate")]     string LpoDate,
    [property: JsonPropertyName("invoiced")]    decimal Invoiced,
    [property: JsonPropertyName("settled")]     decimal Settled,
    [property: JsonPropertyName("outstanding")] decimal Outstanding,
    [property: JsonPropertyName("daysOverdue")] int DaysOverdue);

/// <summary>
/// CreditUsagePct is decimal but OnTimePct is int, so OnTimePct carries no fraction. A field
/// missing from the input binds as its default: null for the arrays, zero for numbers.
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
    [property: JsonPropertyName("billwise")]       PartyBillwiseLine[] Billwise);
