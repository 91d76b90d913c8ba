// Compiled for net48 only: DateOnly and TimeOnly as the .NET code uses them (.NET Framework has neither).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// Holds a DateTime cut to midnight, so the default value is the date of DateTime.MinValue, which
/// MinValue returns; the converter attribute makes System.Text.Json read and write it as
/// "yyyy-MM-dd".
/// </summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>
{
    private readonly DateTime _date;

    /// <summary>
    /// Taking .Date drops the time of day, so equality, ordering and hashing compare days only: a
    /// value taken at 14:30 equals one built from the same year, month and day.
    /// </summary>
    private DateOnly(DateTime date) => _date = date.Date;

    /// <summary>
    /// An impossible date such as month 2, day 30 throws ArgumentOutOfRangeException from the
    /// DateTime constructor.
    /// </summary>
    public DateOnly(int year, int month, int day) : this(new DateTime(year, month, day)) { }

    public static DateOnly MinValue => default;
    public int Year => _date.Year;
    public int Month => _date.Month;
    public int Day => _date.Day;

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);
    public DateTime ToDateTime(TimeOnly time) => _date + time.ToTimeSpan();

    /// <summary>
    /// Parsing uses the invariant culture with no styles, so surrounding whitespace fails; on
    /// failure result is MinValue, and any time the format parses is dropped.
    /// </summary>
    public static bool TryParseExact(string? s, string format, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d);
        result = ok ? new DateOnly(d) : default;
        return ok;
    }

    public string ToString(string? format) => _date.ToString(format);
    public string ToString(string? format, IFormatProvider? provider) => _date.ToString(format, provider);
    /// <summary>
    /// "d" is the current culture's short date pattern, so this text varies by culture, unlike the
    /// JSON form.
    /// </summary>
    public override string ToString() => _date.ToString("d");

    public int CompareTo(DateOnly other) => _date.CompareTo(other._date);
    public bool Equals(DateOnly other) => _date == other._date;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => _date.GetHashCode();
    public static bool operator ==(DateOnly a, DateOnly b) => a._date == b._date;
    public static bool operator !=(DateOnly a, DateOnly b) => a._date != b._date;
    public static bool operator <(DateOnly a, DateOnly b) => a._date < b._date;
    public static bool operator >(DateOnly a, DateOnly b) => a._date > b._date;
    public static bool operator <=(DateOnly a, DateOnly b) => a._date <= b._date;
    public static bool operator >=(DateOnly a, DateOnly b) => a._date >= b._date;
}

/// <summary>Writes and reads a DateOnly as "yyyy-MM-dd", as System.Text.Json does on .NET.</summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    /// <summary>
    /// Text in any other shape throws FormatException rather than yielding a default.
    /// </summary>
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateOnly.FromDateTime(DateTime.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture));

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}

public readonly struct TimeOnly
{
    private readonly TimeSpan _time;

    private TimeOnly(TimeSpan time) => _time = time;

    public static TimeOnly MinValue => default;
    public TimeSpan ToTimeSpan() => _time;

    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out TimeOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var d);
        // Only the time of day is kept from the parsed DateTime; "09:30" with format "HH:mm" gives
        // 9 hours 30 minutes.
        result = ok ? new TimeOnly(d.TimeOfDay) : default;
        return ok;
    }

    /// <summary>
    /// Adding the span to DateTime.MinValue lets DateTime time formats such as "HH:mm" apply.
    /// </summary>
    public string ToString(string? format, IFormatProvider? provider) => (DateTime.MinValue + _time).ToString(format, provider);
}
