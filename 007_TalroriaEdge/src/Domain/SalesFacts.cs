namespace Talroria.Edge.Domain;

// Pure sales data for the analysis engine. No SQL, no HTTP, no formatting decisions beyond the money currency.
public sealed record SalesFacts(
    string Currency, int Decimals,                       // money column symbol + decimal places
    decimal Sales, decimal PriorSales,                   // period total; same period prior year
    decimal GrossProfit,                                 // period total
    IReadOnlyList<HeatCell> Heat,                        // weekday × hour
    IReadOnlyList<NamedAmount> Salesmen,                 // sales per salesman
    decimal Top5CustomerSales, decimal CustomerSalesTotal,// Top-5 share indicator
    string TopCustomer, decimal TopCustomerSales,        // largest single customer
    decimal BelowCostLoss, int BelowCostItems,           // negative gross profit
    decimal TargetShortfall, int BelowTargetItems,       // margin below target
    decimal TargetMarginPct,                             // the target ratio (for the summary sentence)
    decimal Discount,                                    // discount given in the period
    decimal GrossBeforeDiscount,                         // period total, discount-gaveback line
    decimal PriorDiscount, decimal PriorGrossBeforeDiscount, //the same two from the comparison year
    decimal PromoSales, decimal PromoGrossProfit,         // promotions
    decimal OtherSales, decimal OtherGrossProfit,         // other sales groups
    decimal Returned, decimal Sold, decimal PriorReturned, decimal PriorSold, // quantity buckets
    int PeriodDays = 30);
