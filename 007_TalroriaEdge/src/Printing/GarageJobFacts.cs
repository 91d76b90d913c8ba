/*
 * Turns one garage job into the fixed set of print placeholders a job-card template fills, with
 * every key always present and set to "" when unknown. BlockAsync starts from Empty and loads the
 * job row through LoadVisitAsync. It reads the shop's date pattern, clock and zone through
 * FormatOfAsync, then paints each field, taking technicians from the work reader and the warranty
 * or comeback wording from WarrantyLineAsync. Every query is scoped by company and skips
 * soft-deleted rows. BlockAsync runs without a transaction, while the public loaders accept one.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain.Garage;
namespace Talroria.Edge.Printing;

/// The job-card facts a print template fills in: numbers, visit times, fuel and odometer, people, complaints, insurance and the warranty line. Anything unknown is printed as "".
public static class GarageJobFacts
{
    /// Every placeholder this block fills.
    public static readonly string[] Keys =
    [
        "jobNo", "checkIn", "promised", "checkOut", "odometerOut", "fuelIn", "fuelOut", "advisor", "technicians",
        "bay", "complaints", "insuranceLine", "warrantyLine", "receivedBy", "itemWarrantyLine",
        "estNo", "jobRefLine",
    ];

    /// The "/A{n}" revision tail of an amended number, dropped from the printed job number.
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);

    /// A block with every key present and blank.
    public static Dictionary<string, object> Empty()
    {
        // The ordinal comparer means a template key must match in case exactly; each key starts as
        // "" rather than null, so an early return still gives the template every placeholder.
        Dictionary<string, object> block = new(Keys.Length, StringComparer.Ordinal);
        foreach (string key in Keys) block[key] = "";
        return block;
    }

    /// Illustrative values for previewing a template's placeholders.
    public static Dictionary<string, object> Sample() => new(StringComparer.Ordinal)
    {
        ["jobNo"] = "JC-00023", ["checkIn"] = "20/10/2026 09:30", ["promised"] = "21/10/2026 14:00",
        ["checkOut"] = "21/10/2026 13:10", ["odometerOut"] = "84,260 km", ["fuelIn"] = "1/2", ["fuelOut"] = "3/4",
        ["advisor"] = "Rashid", ["technicians"] = "Imran Khan, Sunil Kumar", ["bay"] = "Bay 2",
        ["complaints"] = "Brake noise front left · AC not cooling",
        ["insuranceLine"] = "Oman Insurance Co. · Claim CLM-889 · LPO 7712",
        ["warrantyLine"] = "Warranty: 30 days on our workmanship.", ["receivedBy"] = "Saeed Akhtar",
        ["itemWarrantyLine"] = "Warranty: Brake pads 6 months · Battery 12 months",
        ["estNo"] = "EST-0001", ["jobRefLine"] = "Job card JC-00023 · Estimate EST-0001 · LPO 7712",
    };

    /// <summary>
    /// Resolves any document to its job: a 'JC' document is its own job, and any other type yields
    /// its garage_job_id, which may be null. A deleted or other-company document returns no row, so
    /// the result is null.
    /// </summary>
    public static Task<Guid?> JobIdOfAsync(NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            WITH d AS (
                SELECT * FROM doc WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
            )
            SELECT CASE WHEN d.doc_type = 'JC' THEN d.id ELSE d.garage_job_id END FROM d
            """,
            new { DocId = docId, CompanyId = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));

    /// The job row with its advisor, its live release (one not revoked) and the latest live outgoing odometer reading.
    public static Task<Visit?> LoadVisitAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid job, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<Visit>(new CommandDefinition(
            $"""
            SELECT j.doc_no AS DocNo, j.status AS JobStatus, {GarageEstimateFirst.EstNoOf("j")} AS EstNo,
                   NULLIF(btrim(j.lpo_no), '') AS LpoNo, j.lpo_date::text AS LpoDate, j.extra->>'receivedAt' AS ReceivedAt, j.extra->>'promisedAt' AS PromisedAt,
                   j.extra->>'fuelLevel' AS FuelIn, j.extra->>'complaints' AS Complaints, NULLIF(btrim(j.extra->>'bay'), '') AS Bay,
                   e.name AS Advisor, (j.extra->'garageComeback')::text AS Comeback,
                   rel.released_at AS ReleasedAt, NULLIF(btrim(rel.released_to_name), '') AS ReleasedTo, NULLIF(btrim(rel.released_to_phone), '') AS ReleasedToPhone,
                   rel.fuel_level AS FuelOut,
                   (SELECT rd.reading_value FROM garage_vehicle_reading rd
                    WHERE rd.doc_id = j.id AND rd.phase = 'OUT' AND rd.reading_type = 'ODO_KM' AND {GarageSql.LiveReading("rd")}
                    ORDER BY rd.read_at DESC, rd.row_version DESC LIMIT 1) AS OdometerOut
            FROM doc j
            LEFT JOIN employee e ON e.id = j.salesman_id AND e.company_id = j.company_id AND NOT e.is_deleted
            LEFT JOIN garage_release rel ON rel.garage_job_id = j.id AND rel.company_id = j.company_id AND rel.kind = 'RELEASE' AND NOT rel.is_deleted
                 AND NOT EXISTS (SELECT 1 FROM garage_release rv WHERE rv.revokes_id = rel.id AND NOT rv.is_deleted)
            WHERE j.id = @JobId AND j.company_id = @CompanyId AND NOT j.is_deleted
            """, new { JobId = job, CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

    /// The warranty line a job card prints. A comeback prints its comeback wording (naming the original job when it is known, and saying "no charge" when it is billed at zero); any other job prints the workshop's warranty days, or nothing when none are set.
    public static async Task<string> WarrantyLineAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string? comebackJson, bool arabic, CancellationToken ct)
    {
        // A null result means the job is not a comeback; a comeback whose original job is unknown
        // gets the generic wording, with ZeroBill choosing the no-charge variant.
        JobComeback? comeback = JobComeback.ParseFlag(comebackJson);
        if (comeback is not null && comeback.OriginalJobNo is null)
            return arabic
                ? comeback.ZeroBill ? "عمل ضمان / مجاملة: بدون رسوم" : "عودة للعمل"
                : comeback.ZeroBill ? "Warranty / goodwill job: no charge" : "Comeback";
        // Here the original job number is known and woven in, e.g. original JC-00010 billed at
        // zero prints "Comeback of JC-00010: covered by warranty, no charge".
        if (comeback is not null)
            return arabic
                ? comeback.ZeroBill ? "عودة للعمل " + comeback.OriginalJobNo + ": ضمان، بدون رسوم" : "عودة للعمل " + comeback.OriginalJobNo
                : comeback.ZeroBill ? "Comeback of " + comeback.OriginalJobNo + ": covered by warranty, no charge" : "Comeback of " + comeback.OriginalJobNo;
        // Only non-comeback jobs read the workshop settings. Zero or negative days print nothing,
        // and 30 prints "Warranty: 30 days on our workmanship."; the Arabic line formats the
        // number invariantly before passing it through Digits.
        int days = (await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, ct)).WarrantyDays;
        return days <= 0
            ? ""
            : arabic
                ? "الضمان: " + Digits(days.ToString(CultureInfo.InvariantCulture), true) + " يوماً على أعمالنا."
                : $"Warranty: {days} days on our workmanship.";
    }

    /// Fills the block for one job; a missing job or an unknown row leaves it blank. Times are painted in the shop's own date format, clock and zone.
    public static async Task<Dictionary<string, object>> BlockAsync(NpgsqlConnection conn, Guid companyId, Guid? jobId, bool arabic, IReadOnlyDictionary<string, object?>? insurance, CancellationToken ct)
    {
        Dictionary<string, object> block = Empty();
        // A null job id, or a job the query cannot see, returns the blank block before any
        // settings are read.
        if (jobId is not { } job) return block;
        Visit? visit = await LoadVisitAsync(conn, null, companyId, job, ct);
        if (visit is null) return block;
        (string pattern, bool twentyFour, TimeZoneInfo zone) = await FormatOfAsync(conn, null, companyId, ct);
        // StampAt converts an instant into the shop's zone and format; the release time is already
        // a DateTimeOffset and goes straight through it.
        string StampAt(DateTimeOffset at) => FormatStamp(at, zone, pattern, twentyFour, arabic);
        // Check-in and promised times are raw text from the job's extra JSON, so they are parsed
        // first; empty or unparseable text prints "" instead of throwing.
        string Stamp(string? iso) =>
            !string.IsNullOrWhiteSpace(iso) && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset at) ? StampAt(at) : "";
        // A draft job that already has an estimate number prints under that estimate number, and
        // its reference line then leaves out the job card part. Otherwise the "/A{n}" tail is
        // stripped, so "JC-00023/A2" prints as "JC-00023".
        bool draft = visit.JobStatus == "DRAFT" && visit.EstNo is not null;
        block["jobNo"] = draft ? visit.EstNo! : AmendSuffix.Replace(visit.DocNo ?? "", "");
        block["estNo"] = visit.EstNo ?? "";
        // For example, a non-draft JC-00023 with EST-0001 and LPO 7712 gives "Job card JC-00023 ·
        // Estimate EST-0001 · LPO 7712", with the LPO date in brackets when one is stored.
        block["jobRefLine"] = JobRefLine(draft ? null : AmendSuffix.Replace(visit.DocNo ?? "", ""), visit.EstNo, visit.LpoNo, visit.LpoDate);
        block["checkIn"] = Stamp(visit.ReceivedAt);
        block["promised"] = Stamp(visit.PromisedAt);
        // Check-out, outgoing odometer and outgoing fuel print only when a live release exists;
        // LoadVisitAsync ignores revoked releases, so revoking blanks all three.
        block["checkOut"] = visit.ReleasedAt is { } at ? StampAt(at) : "";
        // The reading is grouped with commas and keeps up to two decimals: 84260 prints "84,260
        // km" and 1234.5 prints "1,234.5 km".
        block["odometerOut"] = visit.OdometerOut is { } km && visit.ReleasedAt is not null ? Digits(km.ToString("#,0.##", CultureInfo.InvariantCulture), arabic) + " km" : "";
        // Only the five stored fuel codes map to words; anything else, including null, prints "".
        block["fuelIn"] = FuelWords(visit.FuelIn);
        block["fuelOut"] = visit.ReleasedAt is null ? "" : FuelWords(visit.FuelOut);
        block["advisor"] = visit.Advisor ?? "";
        block["bay"] = visit.Bay ?? "";
        // One complaint per line; blank lines are dropped and the rest joined with a middle dot.
        block["complaints"] = string.Join(" · ", (visit.Complaints ?? "")
            .Replace("\r", "").Split('\n').Select(c => c.Trim()).Where(c => c.Length > 0));
        // Only a released job names who collected it: name and phone, whichever are present.
        block["receivedBy"] = visit.ReleasedAt is not null
            ? string.Join(" · ", new[] { visit.ReleasedTo, visit.ReleasedToPhone is { } phone ? Digits(phone, arabic) : null }
                .Where(x => !string.IsNullOrWhiteSpace(x)))
            : "";
        // Each assignee value is a comma-separated list of names. They are split, trimmed, emptied
        // entries dropped and de-duplicated ignoring case, keeping the first spelling met. So
        // "Imran, Sunil" and "imran" yield "Imran, Sunil".
        List<string> techs = [.. (await new GarageWorkReader().AssigneesAsync(conn, null, companyId, job, ct)).Values
            .SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        block["technicians"] = string.Join(", ", techs);
        // Filled only when the role is the string "INSURER" or "EXCESS"; a null map, another role
        // or a non-string role leaves it "". Empty parts are dropped, so a claim number alone
        // prints "Claim CLM-889".
        if (insurance is not null && insurance.TryGetValue("role", out object? role) && role as string is "INSURER" or "EXCESS")
            block["insuranceLine"] = string.Join(" · ", new[]
            {
                S(insurance, "insurerName"),
                S(insurance, "claimNo") is { Length: > 0 } claim ? "Claim " + claim : "",
                S(insurance, "lpoNo") is { Length: > 0 } lpo ? "LPO " + lpo : "",
            }.Where(x => x.Length > 0));
        // The comeback JSON read with the visit decides between comeback wording and the
        // workshop's warranty days.
        block["warrantyLine"] = await WarrantyLineAsync(conn, null, companyId, visit.Comeback, arabic, ct);
        return block;
    }

    /// <summary>
    /// Nullable fields let FormatOfAsync tell an absent setting from a set one and fall back per
    /// field.
    /// </summary>
    private sealed record Regional(string? DateFormat, string? Timezone, bool? TwentyFourHourTime);

    /// The display.regional setting, falling back to the default date format, a 24-hour clock and the default zone where it is missing or unreadable.
    public static async Task<(string Pattern, bool TwentyFour, TimeZoneInfo Zone)> FormatOfAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // Reads the setting as JSON text; no row gives null, which ParseRegional turns into
        // all-null values and so all defaults.
        string? json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = "display.regional" }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        Regional regional = ParseRegional(json);
        // A stored date format is used only if it appears in the allowed list, so only listed
        // patterns ever reach FormatStamp.
        string pattern = regional.DateFormat is not null && DisplaySettingsDto.Allowed.Contains(regional.DateFormat) ? regional.DateFormat : DisplaySettingsDto.Defaults.DateFormat;
        // A missing clock flag means 24-hour; the zone comes from GarageClock.ResolveZone given
        // the stored name, which may be null.
        return (pattern, regional.TwentyFourHourTime ?? true, GarageClock.ResolveZone(regional.Timezone).Zone);
    }

    private static Regional ParseRegional(string? json)
    {
        // Blank or missing JSON skips parsing and yields all-null values.
        if (string.IsNullOrWhiteSpace(json)) return new(null, null, null);
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
            // Property names match ignoring case and the first match wins. A value of the wrong
            // JSON kind reads as null, so twentyFourHourTime stored as the string "true" falls
            // back to the 24-hour default.
            string? S(string name) => doc.RootElement.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: System.Text.Json.JsonValueKind.String } p ? p.Value.GetString() : null;
            bool? B(string name) => doc.RootElement.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False } p ? p.Value.GetBoolean() : null;
            return new(S("dateFormat"), S("timezone"), B("twentyFourHourTime"));
        }
        catch (System.Text.Json.JsonException) { return new(null, null, null); }
    }

    /// <summary>
    /// A missing key or null value gives ""; otherwise the value's text, trimmed, which BlockAsync
    /// then treats as empty or present by its length.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> map, string key) => map.TryGetValue(key, out object? v) ? v?.ToString()?.Trim() ?? "" : "";

    /// <summary>
    /// Without an estimate number the whole line is "". Otherwise it holds the estimate and, when
    /// present, the job card and the LPO (with its date in brackets), joined by middle dots.
    /// </summary>
    public static string JobRefLine(string? jobNo, string? estNo, string? lpoNo, string? lpoDate) =>
        string.IsNullOrWhiteSpace(estNo) ? "" : string.Join(" · ",
            new[] { string.IsNullOrWhiteSpace(jobNo) ? null : "Job card " + jobNo, "Estimate " + estNo,
                string.IsNullOrWhiteSpace(lpoNo) ? null : string.IsNullOrWhiteSpace(lpoDate) ? "LPO " + lpoNo : $"LPO {lpoNo} ({lpoDate})" }
                .Where(x => !string.IsNullOrWhiteSpace(x)));

    /// "24/12/2026 09:05 AM" / "24/12/2026 21:05": the given date pattern, a 12- or 24-hour clock, in the given zone.
    public static string FormatStamp(DateTimeOffset at, TimeZoneInfo zone, string datePattern, bool twentyFourHour, bool arabic)
    {
        // Converting to the shop's zone first makes the printed date, hour and AM/PM marker local
        // rather than UTC.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(at, zone);
        // Slashes and dots are quoted as literals because an unquoted "/" is replaced by the
        // culture's date separator; quoting keeps "dd/MM/yyyy" printing with slashes.
        string date = local.ToString(datePattern.Replace("/", "'/'").Replace(".", "'.'"), CultureInfo.InvariantCulture);
        // The 12-hour branch appends its own marker from the hour, Arabic when arabic is set. Hour
        // 0 prints "12:05 AM" and hour 12 prints "12:05 PM", since "hh" turns both into 12.
        string time = twentyFourHour
            ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("hh:mm", CultureInfo.InvariantCulture) + (local.Hour < 12 ? arabic ? " ص" : " AM" : arabic ? " م" : " PM");
        return Digits(date + " " + time, arabic);
    }

    /// Digits are printed as written, in either language.
    public static string Digits(string text, bool arabic) => text;

    /// The stored fuel level as printed; an unknown value is "".
    private static string FuelWords(string? level) => level switch { "EMPTY" => "Empty", "QUARTER" => "1/4", "HALF" => "1/2", "THREE_QUARTER" => "3/4", "FULL" => "Full", _ => "" };

    /// The job row as LoadVisitAsync reads it.
    public sealed class Visit
    {
        /// <summary>
        /// Dapper fills each property from the matching column alias in LoadVisitAsync, so renaming
        /// one side alone leaves the property null.
        /// </summary>
        public string? DocNo { get; set; }
        /// <summary>
        /// Kept as raw text from the extra JSON; BlockAsync parses it only when printing.
        /// </summary>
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
        /// <summary>
        /// Decimal holds the latest live outgoing odometer reading; it stays null when the job has
        /// none.
        /// </summary>
        public decimal? OdometerOut { get; set; }

        public string? DeliveredState { get; set; }
        public string? EstNo { get; set; }
        public string? JobStatus { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
    }
}
