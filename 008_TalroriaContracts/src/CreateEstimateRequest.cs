/*
 * Estimate creation request carrying only an optional idempotency key, null by default.
 */
namespace Talroria.Contracts;
public sealed record CreateEstimateRequest(
    string? IdempotencyKey = null
);
