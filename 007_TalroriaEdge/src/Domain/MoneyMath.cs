namespace Talroria.Edge.Domain;

/// <summary>
/// Çok dövizli parasal yuvarlama ve sayı biçimlendirme yardımcıları. Çok-dövizli
/// modda her doküman/cari/kasa/banka kendi para biriminde; yuvarlama kuruş değil,
/// o para biriminin ondalık sayısına göredir (TL,USD,EUR=2; JPY=0; BHD=3).
/// </summary>
public static class MoneyMath
{
    /// <summary>
    /// Fallback used by NormalizeDecimals when a currency's decimal count is outside
    /// 0..MaxDecimals, so a bad value rounds like TL instead of throwing.
    /// </summary>
    public const int DefaultDecimals = 2;
    /// <summary>
    /// Upper bound for valid decimal counts. Anything above it or below zero becomes
    /// DefaultDecimals; for example, Round(1.23456m, 5) yields 1.23, not 1.2346.
    /// </summary>
    public const int MaxDecimals = 4;

    /// <summary>Tolerance for comparing two amounts at the default decimals: half the smallest unit.</summary>
    public const decimal Tol = 0.005m;

    /// <summary>Geriye-uyumlu: TL (2 ondalık) yuvarlaması.</summary>
    public static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>4 ondalıklı (dahili sayı) yuvarlaması; en-yakın, yarımda
    /// sıfırdan uzak.</summary>
    public static decimal Round4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

    /// <summary>Para biriminin ondalık sayısına göre yuvarlama.</summary>
    public static decimal Round(decimal v, int decimals)
        => Math.Round(v, NormalizeDecimals(decimals), MidpointRounding.AwayFromZero);

    /// <summary>Para birimi ondalığı 0..4 aralığındaysa aynen döner; geçersize 2.</summary>
    public static int NormalizeDecimals(int decimals)
        => (decimals < 0 || decimals > MaxDecimals) ? DefaultDecimals : decimals;

    /// <summary>O ondalık sayısındaki en küçük birim (JPY=1; USD/TL=0,01; BHD=0,001).</summary>
    public static decimal SmallestUnit(int decimals) => NormalizeDecimals(decimals) switch
    {
        0 => 1m,
        1 => 0.1m,
        2 => 0.01m,
        3 => 0.001m,
        _ => 0.0001m,
    };

    /// <summary>O ondalık sayısındaki yarım birim.</summary>
    public static decimal HalfUnit(int decimals) => SmallestUnit(decimals) / 2m;

    /// <summary>
    /// SQL for a document amount column in the books' currency: as stored at rate 1, otherwise
    /// converted at the document's rate and rounded to the base currency's decimals (as FxContext.ToBase).
    /// </summary>
    public static string BaseDocTotalSql(string alias, string column) =>
        $"(CASE WHEN COALESCE({alias}.fx_rate, 1) = 1 THEN {alias}.{column} " +
        $"ELSE ROUND({alias}.{column} * {alias}.fx_rate, COALESCE((SELECT cu.decimals FROM company co " +
        $"JOIN currency cu ON cu.code = co.base_currency AND NOT cu.is_deleted WHERE co.id = {alias}.company_id), {DefaultDecimals})) END)";
}
