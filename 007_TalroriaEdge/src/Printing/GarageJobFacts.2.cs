using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Printing;

/// The Job Card's footer block: job number, check-in, promised and check-out times,
/// odometer and fuel, advisor, technicians, bay, complaints, the insurance and warranty
/// lines and who received the car.
public static class GarageJobFacts
{
    /// The bd= segment keys, in their fixed order.
    public static readonly string[] Keys = ["jobNo", "checkIn", "promised", "checkOut",
        "odometerOut", "fuelIn", "fuelOut", "advisor", "technicians", "bay", "complaints",
        "insuranceLine", "warrantyLine", "receivedBy", "itemWarrantyLine"];

    // The "/A<n>" suffix an amendment leg carries on the job number; the footer prints
    // the job's number without it.
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);

    /// The job a document is about — a job card is its own job, every other document
    /// points at it through its garage_job_id.
    public static Task<Guid?> JobIdOfAsync(NpgsqlConnection conn, Guid companyId,
        Guid docId, CancellationToken ct)
    {
        // The CTE returns no row for a missing, deleted or other-company document, and then the
        // scalar is null. A non-JC document with no garage_job_id also gives null.
        const string sql = """
WITH d AS (
    SELECT * FROM doc WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
)
SELECT CASE WHEN d.doc_type = 'JC' THEN d.id ELSE d.garage_job_id END FROM d
""";
        // Callers pass the result straight to BlockAsync, which treats null as "no job".
        return conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(sql, new { DocId = docId, CompanyId = companyId },
                cancellationToken: ct));
    }

    /// The visit's own facts. Check-out belongs to the job's standing release and is
    /// blank until one exists; odometer out is the latest LIVE OUT reading.
    public static async Task<Visit?> LoadVisitAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, Guid job, CancellationToken ct)
    {
        // {0} is filled by string.Format, so any literal brace added to this SQL must be doubled.
        // Only an unrevoked RELEASE counts, so a revoked release brings back a blank check-out.
        // The odometer subquery breaks read_at ties on row_version, so the newest edit of a
        // reading wins.
        const string sql = """
SELECT j.doc_no AS DocNo, j.extra->>'receivedAt' AS ReceivedAt, j.extra->>'promisedAt' AS PromisedAt,
       j.extra->>'fuelLevel' AS FuelIn, j.extra->>'complaints' AS Complaints, NULLIF(btrim(j.extra->>'bay'), '') AS Bay,
       e.name AS Advisor, (j.extra->'garageComeback')::text AS Comeback,
       rel.released_at AS ReleasedAt, NULLIF(btrim(rel.released_to_name), '') AS ReleasedTo, NULLIF(btrim(rel.released_to_phone), '') AS ReleasedToPhone,
       rel.fuel_level AS FuelOut,
       (SELECT rd.reading_value FROM garage_vehicle_reading rd
        WHERE rd.doc_id = j.id AND rd.phase = 'OUT' AND rd.reading_type = 'ODO_KM' AND {0}
        ORDER BY rd.read_at DESC, rd.row_version DESC LIMIT 1) AS OdometerOut
FROM doc j
LEFT JOIN employee e ON e.id = j.salesman_id AND e.company_id = j.company_id AND NOT e.is_deleted
LEFT JOIN garage_release rel ON rel.garage_job_id = j.id AND rel.company_id = j.company_id AND rel.kind = 'RELEASE' AND NOT rel.is_deleted
     AND NOT EXISTS (SELECT 1 FROM garage_release rv WHERE rv.revokes_id = rel.id AND NOT rv.is_deleted)
WHERE j.id = @JobId AND j.company_id = @CompanyId AND NOT j.is_deleted
""";
        // Null when the job is missing, deleted or owned by another company.
        return await conn.QuerySingleOrDefaultAsync<Visit>(
            new CommandDefinition(string.Format(sql, GarageSql.LiveReading("rd")),
                new { JobId = job, CompanyId = companyId }, transaction: tx,
                cancellationToken: ct));
    }

    /// The repertoire warranty_line: a comeback visit says so, with or without the original
    /// job and whether it is free; any other visit prints the workshop's warranty days,
    /// blank when there are none.
    public static async Task<string> WarrantyLineAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, string? comebackJson, bool arabic, CancellationToken ct)
    {
        // A comeback with no original job number still prints a comeback line, only without the
        // reference.
        var back = JobComeback.ParseFlag(comebackJson);
        if (back is not null && back.OriginalJobNo is null)
            return arabic ? back.ZeroBill ? "عمل ضمان / مجاملة: بدون رسوم" : "عودة للعمل"
                : back.ZeroBill ? "Warranty / goodwill job: no charge" : "Comeback";
        if (back is not null)
            return arabic ? back.ZeroBill ? $"عودة للعمل {back.OriginalJobNo}: ضمان، بدون رسوم" : $"عودة للعمل {back.OriginalJobNo}"
                : back.ZeroBill ? $"Comeback of {back.OriginalJobNo}: covered by warranty, no charge" : $"Comeback of {back.OriginalJobNo}";

        // Workshop warranty days apply only to a visit that is not a comeback. Zero or negative
        // days print nothing, so "0 days" never appears.
        var days = (await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, ct)).WarrantyDays;
        return days <= 0 ? ""
            : arabic ? $"الضمان: {Digits(days.ToString(CultureInfo.InvariantCulture), arabic)} يوماً على أعمالنا."
            : $"Warranty: {days} days on our workmanship.";
    }

    /// The tenant's own regional format: an allowed date pattern (else the default), the
    /// 24-hour clock (on unless set) and the resolved time zone.
    public static async Task<(string Pattern, bool TwentyFour, TimeZoneInfo Zone)> FormatOfAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // The setting may be absent. A null string then falls through ParseRegional to every
        // default.
        var json = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition("SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
                new { CompanyId = companyId, Key = "display.regional" }, transaction: tx, cancellationToken: ct));
        var dto = ParseRegional(json);
        // Only a pattern in the allowed set is used. Any other stored text falls back to the
        // default and is never passed to ToString as a format.
        var pattern = dto.DateFormat is not null && DisplaySettingsDto.Allowed.Contains(dto.DateFormat)
            ? dto.DateFormat : DisplaySettingsDto.Defaults.DateFormat;
        // The zone is resolved by GarageClock, and the second value of the pair is discarded.
        var (zone, _) = GarageClock.ResolveZone(dto.Timezone);
        // An unset 24-hour flag means the 24-hour clock.
        return (pattern, dto.TwentyFourHourTime ?? true, zone);
    }

    /// A timestamp in the tenant's zone and date pattern, with either a 24-hour clock or a
    /// 12-hour one carrying the AM/PM words of the document's language.
    public static string FormatStamp(DateTimeOffset at, TimeZoneInfo zone, string datePattern,
        bool twentyFourHour, bool arabic)
    {
        // ConvertTime keeps the instant and only moves the wall clock. For example, 05:30+00:00 in
        // a +04:00 zone reads 09:30.
        var local = TimeZoneInfo.ConvertTime(at, zone);
        // The separators are quoted because "/" is a format token that would otherwise take the
        // culture's separator. "dd/MM/yyyy" prints 20/10/2026 whatever the culture.
        var date = local.ToString(datePattern.Replace("/", "'/'").Replace(".", "'.'"),
            CultureInfo.InvariantCulture);
        // The 12-hour clock appends its own AM/PM words instead of "tt", so Arabic documents get
        // ص/م. Hour 12 counts as PM, and 00:xx prints as 12:xx AM.
        var time = twentyFourHour
            ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("hh:mm", CultureInfo.InvariantCulture) + (local.Hour < 12 ? (arabic ? " ص" : " AM") : (arabic ? " م" : " PM"));
        return Digits($"{date} {time}", arabic);
    }

    /// The repertoire footer keys, each blank.
    public static Dictionary<string, object?> Empty()
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Every footer key is text, so a blank footer is all "".
        foreach (var k in Keys) map[k] = "";
        return map;
    }

    /// Western digits. Every formatter in this path pins InvariantCulture, so the text
    /// is returned as it is.
    public static string Digits(string text, bool arabic) => text;

    /// The repertoire exemplar: a completed job with an insurer claim. Every name is present.
    public static Dictionary<string, object?> Sample() =>
        new(StringComparer.Ordinal)
        {
            ["jobNo"] = "JC-00023",
            ["checkIn"] = "20/10/2026 09:30",
            ["promised"] = "21/10/2026 14:00",
            ["checkOut"] = "21/10/2026 13:10",
            ["odometerOut"] = "84,260 km",
            ["fuelIn"] = "1/2", ["fuelOut"] = "3/4",
            ["advisor"] = "Rashid",
            ["technicians"] = "Imran Khan, Sunil Kumar",
            ["bay"] = "Bay 2",
            ["complaints"] = "Brake noise front left · AC not cooling",
            ["insuranceLine"] = "Oman Insurance Co. · Claim CLM-889 · LPO 7712",
            ["warrantyLine"] = "Warranty: 30 days on our workmanship.",
            ["receivedBy"] = "Saeed Akhtar",
            ["itemWarrantyLine"] = "Warranty: Brake pads 6 months · Battery 12 months",
        };

    /// <summary>
    /// The insurance map may hold numbers or null. ToString and Trim turn any of them into text,
    /// and a missing key gives "".
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> map, string key)
    {
        map.TryGetValue(key, out var v);
        return v?.ToString()?.Trim() ?? "";
    }

    private static Regional ParseRegional(string? json)
    {
        // An empty or unparseable setting yields all-null fields, which FormatOfAsync turns into
        // defaults.
        if (string.IsNullOrWhiteSpace(json)) return new Regional();
        try
        {
            using var doc = JsonDocument.Parse(json);
            return new Regional
            {
                DateFormat = Str("dateFormat"),
                Timezone = Str("timezone"),
                TwentyFourHourTime = Bool("twentyFourHourTime"),
            };

            string? Str(string name)
            {
                // Property names match without regard to case. A missing name gives a default
                // property whose ValueKind is Undefined, so the result is null.
                var prop = doc.RootElement.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                return prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : null;
            }

            // Only a real JSON true or false counts. The string "true" or a number leaves the flag
            // unset.
            bool? Bool(string name)
            {
                var prop = doc.RootElement.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                var k = prop.Value.ValueKind;
                return k is JsonValueKind.True or JsonValueKind.False ? prop.Value.GetBoolean() : null;
            }
        }
        catch (JsonException) { return new Regional(); }
    }

    /// One timestamp the way the block's regional settings ask.
    private static string Stamp(DateTimeOffset at, ref BlockCtx a) =>
        FormatStamp(at, a.zone, a.pattern, a.twentyFour, a.arabic);
    /// <summary>
    /// An unparseable or blank stored timestamp prints as blank instead of failing the whole
    /// footer.
    /// </summary>
    private static string StampIso(string? iso, ref BlockCtx a) =>
        string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var at) ? "" : Stamp(at, ref a);

    public sealed class Visit
    {
        public string? DocNo { get; set; }
        public string? ReceivedAt { get; set; }
        public string? PromisedAt { get; set; }
        public string? FuelIn { get; set; }
        public string? Complaints { get; set; }
        public string? Bay { get; set; }
        public string? Advisor { get; set; }
        public string? Comeback { get; set; }
        public DateTimeOffset? ReleasedAt { get; set; }
        public string? ReleasedTo { get; set; }
        public string? ReleasedToPhone { get; set; }
        public string? FuelOut { get; set; }
        public decimal? OdometerOut { get; set; }
        public string? DeliveredState { get; set; }
    }

    /// The regional settings the tenant's app_setting carries, as this path reads them.
    private sealed class Regional
    {
        public string? DateFormat { get; set; }
        public string? Timezone { get; set; }
        public bool? TwentyFourHourTime { get; set; }
    }

    /// <summary>
    /// Any level outside the five known codes, including null, prints blank.
    /// </summary>
    private static string FuelWords(string? level) => level switch
    {
        "EMPTY" => "Empty", "QUARTER" => "1/4", "HALF" => "1/2",
        "THREE_QUARTER" => "3/4", "FULL" => "Full", _ => "",
    };

    /// <summary>
    /// This is passed by ref so that every stamp reads the same settings without copying the
    /// struct.
    /// </summary>
    private struct BlockCtx
    {
        public TimeZoneInfo zone;
        public string pattern;
        public bool twentyFour, arabic;
    }

    /// The footer block for a job, with the insurer line when the invoice serves the
    /// insurer or the excess — Empty() when there is no job or it is not found.
    public static async Task<Dictionary<string, object?>> BlockAsync(NpgsqlConnection conn,
        Guid companyId, Guid? jobId, bool arabic,
        IReadOnlyDictionary<string, object?>? insurance, CancellationToken ct)
    {
        // The block starts fully blank. Each early return therefore still carries every key.
        var block = Empty();
        if (jobId is not { } job) return block;
        var visit = await LoadVisitAsync(conn, null, companyId, job, ct);
        if (visit is null) return block;

        // Settings are read once per block and shared by all the stamps below.
        var (pattern, twentyFour, zone) = await FormatOfAsync(conn, null, companyId, ct);
        var fs = new BlockCtx { pattern = pattern, twentyFour = twentyFour, zone = zone, arabic = arabic };
        // "JC-1023/A1" prints as "JC-1023".
        block["jobNo"] = AmendSuffix.Replace(visit.DocNo ?? "", "");
        block["checkIn"] = StampIso(visit.ReceivedAt, ref fs);
        block["promised"] = StampIso(visit.PromisedAt, ref fs);
        // The promised time is still printed after release. Check-out, fuel out and the odometer
        // appear only once a standing release exists.
        block["checkOut"] = visit.ReleasedAt is { } gone ? Stamp(gone, ref fs) : "";
        // "#,0.##" groups thousands and drops trailing zeros. For example, 84260.50 prints as
        // "84,260.5 km".
        block["odometerOut"] = visit.OdometerOut is { } km && visit.ReleasedAt is not null
            ? $"{Digits(km.ToString("#,0.##", CultureInfo.InvariantCulture), fs.arabic)} km" : "";
        block["fuelIn"] = FuelWords(visit.FuelIn);
        block["fuelOut"] = visit.ReleasedAt is not null ? FuelWords(visit.FuelOut) : "";
        block["advisor"] = visit.Advisor ?? "";
        block["bay"] = visit.Bay ?? "";
        // Every technician assigned to any line of the job, each name once.
        var techMap = await new GarageWorkReader().AssigneesAsync(conn, null, companyId, job, ct);
        // Each line's assignees come as one comma list. Names are split, trimmed and de-duplicated
        // without regard to case, and the first spelling seen is kept.
        var techs = techMap.Values
            .SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        block["technicians"] = string.Join(", ", techs);
        // One complaint per line is accepted with either line ending. Blank lines are dropped, so
        // "a\r\n\r\nb" becomes "a · b".
        block["complaints"] = string.Join(" · ",
            (visit.Complaints ?? "").Replace("\r", "").Split('\n').Select(c => c.Trim()).Where(c => c.Length > 0));
        // Who collected the car and their phone, once it has been released.
        block["receivedBy"] = visit.ReleasedAt is null ? "" : string.Join(" · ",
            new[] { visit.ReleasedTo, visit.ReleasedToPhone is { } p ? Digits(p, fs.arabic) : null }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        // Any role other than INSURER or EXCESS leaves the insurance line blank. That includes the
        // "" role of a document not tied to either side, or a null map.
        var ins = insurance is not null && insurance.TryGetValue("role", out var r)
            && r is "INSURER" or "EXCESS";
        if (ins)
            block["insuranceLine"] = string.Join(" · ",
                new[] { S(insurance!, "insurerName"), S(insurance!, "claimNo") is { Length: > 0 } cn ? $"Claim {cn}" : "",
                    S(insurance!, "lpoNo") is { Length: > 0 } lp ? $"LPO {lp}" : "" }
                .Where(x => x.Length > 0));

        // The comeback JSON comes from the job's own extra data. Its absence falls back to the
        // workshop warranty days.
        block["warrantyLine"] = await WarrantyLineAsync(conn, null, companyId, visit.Comeback, fs.arabic, ct);
        return block;
    }
}
