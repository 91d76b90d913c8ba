namespace Talroria.Contracts;

/// <summary>
/// Counted totals for the day.
/// Null = that mode wasn't counted.
/// </summary>
public record GarageDayCloseCounted(
    decimal? Cash, decimal? Card, decimal? Bank, decimal? Cheque);

/// <summary>What a cashier or supervisor submits to close the day.</summary>
public record GarageDayCloseRequest(
    string Date,
    GarageDayCloseCounted Counted,
    string Note,
    decimal? OpeningFloat = null);

// Same field names as JobDriverDto so the
// client keeps one driverName/driverMobile mapping.
public record JobDriverRequest(string DriverName, string DriverMobile);
