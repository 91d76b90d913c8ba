using System.Collections.Generic;

namespace Talroria.Edge.Domain;

// Nakit & Likidite (Cash & Liquidity) read-model'lerinin wire-kontratı.
// `Position` pozisyon bilinmiyorsa null kalır; `Days` seçili pencere gün sayısıdır.
public sealed record CashLiquidityDto(
    string? AsOf, string? Currency, int Decimals, int Days, string? From,
    List<MgmtTile> Tiles, decimal? Position, List<CashAccountRow> Accounts,
    List<BalancePoint> Trend, List<WeekRow> Weekly, List<CashCategory> Inflows,
    List<CashCategory> Outflows, PdcSummary Pdc, CashForecast Forecast, CashRunway Runway,
    List<MgmtFinding> Findings, List<string> Unavailable, long Ms);

// Forecast zarfı — açılış bakiyesi, gün noktaları, ufuklar, kaynaklar ve ilk negatif gün.
public sealed record CashForecast(string? Basis, string? Confidence, string? ConfidenceNote,
    decimal Opening, List<ForecastPoint> Points, List<ForecastHorizon> Horizons,
    List<ForecastSource> Sources, string? FirstNegativeDate, List<string> Excluded);

// Nakit Pisti — günlük net akış, kalan gün ve hesaplamanın dayandığı gün sayısı.
public sealed record CashRunway(decimal NetPerDay, int? Days, int BasisDays);
