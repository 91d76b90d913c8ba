/*
 * Carries one stock movement's quantities and value change, plus the resulting running balances.
 */
namespace Talroria.Edge.Domain;

public record struct StockMove(decimal QtyIn, decimal QtyOut, decimal Rate, decimal ValueDelta,
    decimal BalanceQty, decimal BalanceValue, decimal MavgAfter, string CostLayerJson = null);
