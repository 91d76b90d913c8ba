using System.Globalization;

using Dapper;

using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The evaluation context a money report is worked in: the money as-at instant, the
/// reporting calendar's zone and today, and the company's configured currency.
/// </summary>
public sealed class GarageReportScope
{
  /// <summary>The reporting clock fell back rather than reading the company's own
  /// zone.</summary>
  public const string TimezoneFallbackNote = "TIMEZONE_FALLBACK";

  /// <summary>The insurance claim register is not installed.</summary>
  public const string InsuranceNotInstalledNote = "INSURANCE_NOT_INSTALLED";

  /// <summary>Documents in a currency other than the report's were left out of its
  /// sums; the count is carried on a FOREIGN_CURRENCY_EXCLUDED:&lt;count&gt; note.</summary>
  public const string ForeignCurrencyExcludedNote = "FOREIGN_CURRENCY_EXCLUDED";

  GarageReportScope(
    GarageClock clock, string currency, bool insuranceInstalled, bool clockInstalled)
  {
    Clock = clock;
    Currency = currency;
    InsuranceInstalled = insuranceInstalled;
    ClockInstalled = clockInstalled;
  }

  /// <summary>The report's clock - the as-at instant and the reporting zone.</summary>
  public GarageClock Clock { get; }

  public DateTimeOffset AsOf => Clock.AsOf;
  public DateOnly Today => Clock.Today;
  public TimeZoneInfo Zone => Clock.Zone;
  public bool Fallback => Clock.Fallback;

  public string Currency { get; }
  public bool InsuranceInstalled { get; }
  public bool ClockInstalled { get; }

  /// <summary>The first day of the reporting month today falls in.</summary>
  public DateOnly FirstOfMonth => new(Today.Year, Today.Month, 1);

  /// <summary>The first day of the calendar month before this one.</summary>
  public DateOnly FirstOfLastMonth => Clock.FirstOfLastMonth;

  /// <summary>The reporting-calendar day a stored instant is written down on.</summary>
  public DateOnly LocalDate(DateTimeOffset instant) => Clock.LocalDate(instant);

  /// <summary>The day the reporting calendar writes an instant down on.</summary>
  public string? LocalDay(DateTimeOffset? instant) => instant is { } value ? Day(LocalDate(value)) : null;

  /// <summary>The time of day an instant reads as in the reporting zone.</summary>
  public string LocalTime(DateTimeOffset instant) =>
    TimeZoneInfo.ConvertTime(instant, Zone).ToString("HH:mm", CultureInfo.InvariantCulture);

  /// <summary>The half-open UTC range a calendar day spans in the reporting zone.</summary>
  public (DateTimeOffset Start, DateTimeOffset End) DayBoundsUtc(DateOnly day) => Clock.DayBoundsUtc(day);

  /// <summary>A day as it is written down - invariant culture, so the report never
  /// depends on the host's locale.</summary>
  public static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

  /// <summary>The as-at instant in UTC, in round-trip format.</summary>
  public string AsAtIso => AsOf.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

  /// <summary>The fallback note a report's summary carries - an empty list when the
  /// clock did not fall back.</summary>
  public List<string> NewNotes() => Fallback ? [TimezoneFallbackNote] : [];

  /// <summary>The FOREIGN_CURRENCY_EXCLUDED note carrying the excluded document count,
  /// or null when nothing was excluded.</summary>
  public static string? ForeignCurrencyNote(int excluded) =>
    excluded > 0 ? $"{ForeignCurrencyExcludedNote}:{excluded.ToString(CultureInfo.InvariantCulture)}" : null;

  /// <summary>
  /// The scope a report is worked in: a requested instant is taken as it stands;
  /// otherwise the company's clock is read, and a requested day reads as that day's
  /// close, a requested wall-clock time as its instant in the reporting zone. The
  /// currency is the company's, or AED where none is set.
  /// </summary>
  public static async Task<GarageReportScope> CreateAsync(
    NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, ReportAsOf asOf,
    TimeZoneInfo zone, bool? insuranceInstalled, CancellationToken ct)
  {
    GarageClock clock;
    if (asOf.Instant is { } instant)
      clock = await GarageClock.CreateAsync(conn, tx, companyId, instant, zone, ct);
    else
    {
      // Without an explicit instant, the company's clock is still read first. This supplies the
      // zone and the fallback flag that a day or a wall time is resolved in.
      var anchor = await GarageClock.CreateAsync(conn, tx, companyId, null, zone, ct);
      if (asOf.Day is { } day)
      {
        // A requested day resolves to the last tick before the next day starts in the reporting
        // zone. For example, a day ending at 2024-03-31T20:00Z gives 19:59:59.9999999Z, so the
        // whole day is included.
        var (_, end) = anchor.DayBoundsUtc(day);
        clock = GarageClock.For(end.AddTicks(-1), anchor.Zone, anchor.Fallback);
      }
      else
      {
        // With neither a day nor a wall time, the anchor itself, meaning the company's present
        // moment, is the as-at.
        clock = asOf.LocalWallTime is { } wall
          ? GarageClock.For(FromLocal(wall, anchor.Zone), anchor.Zone, anchor.Fallback)
          : anchor;
      }
    }

    // QuerySingleOrDefault yields a default tuple when no company row matches: a null currency,
    // and false for both registers.
    var scoped = await conn.QuerySingleOrDefaultAsync<(string? Currency, bool Insurance, bool Clock)>(new CommandDefinition(
      """
      SELECT btrim(c.base_currency) AS Currency,
             to_regclass('garage_insurance_claim') IS NOT NULL AS Insurance,
             (to_regclass('garage_work_event') IS NOT NULL) AS Clock
      FROM company c WHERE c.id = @CompanyId
      """, new { CompanyId = companyId }, tx, cancellationToken: ct));

    // A blank or missing base currency falls back to AED, and the value is trimmed in case the
    // column holds padding.
    var currency = string.IsNullOrWhiteSpace(scoped.Currency) ? "AED" : scoped.Currency!.Trim();
    // An explicit insuranceInstalled from the caller overrides the catalogue check; null defers to
    // it.
    return new(clock, currency, insuranceInstalled ?? scoped.Insurance, scoped.Clock);
  }

  /// <summary>DST-aware inverse transform: a wall clock in a zone has an offset - and in
  /// a fall-back window two, of which the larger is taken - so the instant is resolved
  /// through the zone itself; a time in a gap moves forward in 15-minute steps.</summary>
  static DateTimeOffset FromLocal(DateTime wall, TimeZoneInfo zone)
  {
    var local = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
    // A wall time in a spring-forward gap is moved on 15 minutes at a time until it exists, for
    // example 02:30 becomes 03:00 where the gap is 02:00 to 03:00.
    while (zone.IsInvalidTime(local))
      local = local.AddMinutes(15);
    // In a fall-back overlap the larger offset is taken, which maps to the earlier of the two
    // instants.
    var offset = zone.IsAmbiguousTime(local)
      ? zone.GetAmbiguousTimeOffsets(local).Max()
      : zone.GetUtcOffset(local);
    return new DateTimeOffset(local, offset);
  }
}

/// <summary>One day's money movements - net, VAT, total, the amount collected, and the
/// collections by payment mode.</summary>
public sealed record DayMoney(
  decimal Net, decimal Vat, decimal Total, decimal Collected,
  IReadOnlyList<(string Mode, decimal Amount)> ByMode);

/// <summary>One day-and-kind group of the invoices in a period.</summary>
public sealed record InvoiceDayGroup(
  DateOnly Day, string Kind, int Count, decimal Net, decimal Vat, decimal Gross);
