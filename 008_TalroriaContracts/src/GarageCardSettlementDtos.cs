/*
 * Request, result and state records for card-payment settlement: the request gives gross takings
 * and the bank-received amount, and the state holds the clearing balance and recent settlements.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only Gross and BankReceived must be passed; the four string fields default to null when omitted.
/// </summary>
public sealed record GarageCardSettlementRequest(
    decimal Gross,
    decimal BankReceived,
    string? Date = null,
    string? BankAccountCode = null,
    string? Reference = null,
    string? Note = null);

public sealed record GarageCardSettlementDto(
    Guid DocId,
    string DocNo,
    string Date,
    decimal Gross,
    decimal BankReceived,
    decimal Fee,
    string? Reference);

public sealed record GarageCardSettlementStateDto(
    string ClearingAccountCode,
    string BankAccountCode,
    string FeeAccountCode,
    decimal ClearingBalance,
    int Decimals,
    IReadOnlyList<GarageCardSettlementDto> Recent);
