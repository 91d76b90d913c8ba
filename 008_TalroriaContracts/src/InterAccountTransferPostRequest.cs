/*
 * Carries the inputs for posting a transfer between two account codes.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only both account codes are required; amounts default to zero, Currency to "AED" at FxRate 1,
/// and other fields to null or false.
/// </summary>
public record InterAccountTransferPostRequest(
    string FromAccountCode,
    string ToAccountCode,
    decimal Amount = 0m,
    decimal ReceivedAmount = 0m,
    string? Mode = null,
    string? Ref = null,
    string? DepositedBy = null,
    bool InTransit = false,
    string? ClearingAccountCode = null,
    string? ExpectedClearDate = null,
    decimal Charges = 0m,
    string? ChargesAccountCode = null,
    string Currency = "AED",
    decimal FxRate = 1m,
    string? CostCenterCode = null,
    string? JobCenterCode = null,
    string? ProjectCenterCode = null,
    string? Date = null,
    string? Notes = null,
    string? BranchCode = null);
