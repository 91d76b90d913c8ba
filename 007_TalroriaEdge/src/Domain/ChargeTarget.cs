/*
 * Holds the measures a charge can be spread across.
 */
namespace Talroria.Edge.Domain;

public sealed record ChargeTarget(
    Guid Key,
    decimal Value,
    decimal Qty,
    decimal? Weight,
    decimal? Volume);
