using System.Globalization;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Http;

using Dapper;

using Npgsql;

using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The reports' shared query parameters - the dates, the money as-at, and the
/// workshop's own vocabulary - validated and normalised, so the store takes values it
/// can trust and an error reads in the same voice as every other garage rejection.
/// </summary>
public static class GarageReportParams
{
  /// <summary>The one shape a state code must match - a status the caller names is
  /// checked against it before it is ever run against the database.</summary>
  static readonly Regex StateCodeShape = new("^[A-Z][A-Z0-9_]{0,39}$", RegexOptions.CultureInvariant);

  /// <summary>A Z or offset suffix at the time part - what makes asOf an instant rather
  /// than a wall clock.</summary>
  static readonly Regex OffsetSuffix = new(@"(Z|[+-]\d{2}(:?\d{2})?)$",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  /// <summary>The free-text search is clamped to this length.</summary>
  public const int MaxQ = 60;

  /// <summary>Every status the caller may name beyond a state's own code.</summary>
  public const string All = "ALL";
  public const string Open = "OPEN";
  public const string Ready = "READY";

  public const string PayerAll = "ALL";
  public const string PayerInsurance = "INSURANCE";
  public const string PayerCash = "CASH";

  public const string ViewRegister = "register";
  public const string ViewDetails = "details";

  /// <summary>The workshop's ready-to-bill pair. Ready is the one alias that expands
  /// into two codes.</summary>
  public static readonly IReadOnlyList<string> ReadyStates = ["WORK_DONE", "INVOICED"];

  /// <summary>
  /// A scope date - yyyy-MM-dd. <paramref name="name"/> is the parameter's name in the
  /// response, so the error points at the field the caller actually sent.
  /// </summary>
  public static (DateOnly? Value, IResult? Problem) Date(string text, string name)
  {
    // A blank date means no bound rather than an error.
    if (string.IsNullOrWhiteSpace(text)) return (null, null);
    return DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd",
      CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
      ? (day, null)
      : (null, GarageErrors.Validation("DATE_INVALID", $"{name} must be a date written yyyy-MM-dd."));
  }

  /// <summary>A scope range - from must be on or before to.</summary>
  public static IResult? Range(DateOnly from, DateOnly to) =>
    from > to ? GarageErrors.Validation("RANGE_INVALID", "from must be on or before to.") : null;

  /// <summary>
  /// The money as-at: a date, or a date-time. A date stays a date; a date-time with an
  /// offset is the instant itself; a date-time without one is kept as a wall clock of
  /// unspecified kind, so no offset is read into a value that never carried one.
  /// </summary>
  public static (ReportAsOf Value, IResult? Problem) AsOf(string text)
  {
    // An absent asOf is the default ReportAsOf with no error; the scope then reads the company's
    // clock.
    if (string.IsNullOrWhiteSpace(text)) return (default(ReportAsOf), null);
    var value = text.Trim();
    // The plain date is tried first, so "2024-03-31" is kept as a day rather than parsed as
    // midnight.
    if (DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
          DateTimeStyles.None, out var day))
      return (new ReportAsOf(null, day, null), null);
    // The length check guards value[10], and a date-time is at least yyyy-MM-ddTHH:mm, 16
    // characters. The suffix is matched only from the time part on, so the dashes of the date
    // itself are never mistaken for an offset.
    if (value.Length >= 16 && value[10] is 'T' or 't' or ' ' &&
        OffsetSuffix.IsMatch(value[10..]) &&
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant))
      return (new ReportAsOf(instant, null, null), null);
    // This is the same shape as the branch above, but with no offset suffix. SpecifyKind drops any
    // Local or Utc kind the parse may have set, so the value stays a plain wall clock for the
    // scope to place in the reporting zone.
    if (value.Length >= 16 && value[10] is 'T' or 't' or ' ' &&
        !OffsetSuffix.IsMatch(value[10..]) &&
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var wall))
      return (new ReportAsOf(null, null, DateTime.SpecifyKind(wall, DateTimeKind.Unspecified)), null);
    // Anything shorter than 16 characters that is not a date, or that fails both parses, falls
    // through to here.
    return (default(ReportAsOf), GarageErrors.Validation("ASOF_INVALID",
      "asOf must be a date (yyyy-MM-dd) or a date and time (yyyy-MM-ddTHH:mm, optionally with an offset)."));
  }

  /// <summary>The payer filter - all, insurance or cash.</summary>
  public static (string Value, IResult? Problem) Payer(string text)
  {
    if (string.IsNullOrWhiteSpace(text)) return (PayerAll, null);
    // Payer is case-insensitive. An unknown value still returns ALL alongside the error, so the
    // tuple never carries an unvalidated string.
    var payer = text.Trim().ToUpperInvariant();
    return payer is PayerAll or PayerInsurance or PayerCash
      ? (payer, null)
      : (PayerAll, GarageErrors.Validation("PAYER_INVALID", "payer must be ALL, INSURANCE or CASH."));
  }

  /// <summary>A yes/no query flag - Y/N, true/false, 1/0, Yes/No - read leniently, so a
  /// caller need not spell one convention. Anything else reads as not set.</summary>
  public static bool Flag(string text) => text?.Trim().ToUpperInvariant() is "Y" or "YES" or "TRUE" or "1";

  /// <summary>The search text - trimmed, clamped, empty as none.</summary>
  public static string? Q(string text)
  {
    if (string.IsNullOrWhiteSpace(text)) return null;
    var t = text.Trim();
    // For example, a 75-character search keeps its first 60 characters. The trim happens before
    // the clamp, so leading spaces do not use up the limit.
    return t.Length > MaxQ ? t[..MaxQ] : t;
  }

  /// <summary>
  /// The status the caller names - ALL, OPEN, READY, or one of the workshop's own
  /// state codes. <paramref name="default"/> is what an absent status reads as.
  /// Checking a named code's existence is done once the codes are loaded
  /// (<see cref="StatusKnown"/>) - this checks only the shape, which is enough to keep
  /// a free string away from the database.
  /// </summary>
  public static (string, IResult?) Status(string text, string @default)
  {
    // Blank input takes the caller's default and is never checked against the code shape.
    if (string.IsNullOrWhiteSpace(text)) return (@default, null);
    // The text is upper-cased before the shape check, so "work_done" is accepted as WORK_DONE. The
    // shape allows at most 40 characters: one letter, then up to 39 letters, digits or
    // underscores.
    var status = text.Trim().ToUpperInvariant();
    return StateCodeShape.IsMatch(status) ? (status, null) : (@default, StatusInvalid());
  }

  /// <summary>A status names a state the workshop actually defines - checked once the
  /// job-state codes are listed. ALL/OPEN/READY always pass, as does CANCELLED.</summary>
  public static IResult? StatusKnown(string status, IReadOnlyCollection<string> liveStateCodes) =>
    (status is All or Open or Ready) || status == "CANCELLED" || liveStateCodes.Contains(status, StringComparer.Ordinal)
      ? null : StatusInvalid();

  /// <summary>
  /// Status and StatusKnown share this error so that both stages reject with the same code and
  /// message.
  /// </summary>
  static IResult StatusInvalid() => GarageErrors.Validation("STATUS_INVALID",
    "status must be ALL, OPEN, READY or one of the job states.");

  /// <summary>
  /// What a status means as a set of states: all of them, the open ones, the ready
  /// pair, or a named code. READY is the one that expands - see ReadyStates.
  /// </summary>
  public static (IReadOnlyList<string>? States, bool Open) Expand(string status) => status switch
  {
    All => (null, false),
    Open => (null, true),
    Ready => (ReadyStates, false),
    var code => ([code], false)
  };

  /// <summary>The view - the figures, or the rows behind them. One report serves
  /// both, so the two cannot drift apart.</summary>
  public static (string, IResult?) View(string text)
  {
    if (string.IsNullOrWhiteSpace(text)) return (ViewRegister, null);
    // View names are compared in lower case, unlike status and payer.
    var view = text.Trim().ToLowerInvariant();
    return view is ViewRegister or ViewDetails
      ? (view, null)
      : (ViewRegister, GarageErrors.Validation("VIEW_INVALID", "view must be register or details."));
  }

  /// <summary>Which configured job state codes are live - the set a caller's named
  /// status is checked against (<see cref="StatusKnown"/>).</summary>
  public static async Task<IReadOnlyList<string>> JobStateCodesAsync(
    NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct) =>
    [.. await conn.QueryAsync<string>(new CommandDefinition(
      """
      SELECT ws.code FROM workflow_state ws
      JOIN workflow_definition wd ON wd.id = ws.definition_id
      WHERE wd.company_id = @CompanyId AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted AND NOT ws.is_deleted
      """, new { CompanyId = companyId }, tx, cancellationToken: ct))];
}
