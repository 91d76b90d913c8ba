namespace Talroria.Contracts;

// Working capital as of a date; stock idle for longer than DeadStockDays
// (90 by default) counts as dead stock.
public sealed record WorkingCapitalRequest(string AsOf, int DeadStockDays = 90);
