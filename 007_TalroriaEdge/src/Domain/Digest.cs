namespace Talroria.Edge.Domain;

// The business's day, in one sitting: what was sold, collected and spent, and what is
// owed to and by the business. Figures carry their comparison ("yesterday", "the same day
// last week") so a sentence needn't reach for a report.
public sealed record DigestPair(decimal Value, decimal? Yesterday, decimal? LastWeek);
public sealed record DigestSales(DigestPair Net, DigestPair GrossProfit, int Documents,
    decimal MonthToDate, decimal? LastMonthToDate);
public sealed record DigestMoney(decimal CashIn, decimal CashOut, decimal Position, decimal Expenses);
public sealed record DigestOpenItems(decimal Total, decimal Overdue, int OverdueDocs);
