/*
 * Immutable record of four dashboard totals: today's sales, receivables, payables and cash, all
 * decimals.
 */
namespace Talroria.Contracts;

public record DashboardDto(decimal TodaySales, decimal Receivables, decimal Payables, decimal Cash);
