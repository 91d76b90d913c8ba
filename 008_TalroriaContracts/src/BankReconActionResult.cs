/*
 * Wraps a single integer count as the result of a reconciliation action.
 */
namespace Talroria.Contracts;

public record BankReconActionResult(int Count);
