/*
 * Turns stored service-contract data into the document, per-line and list dictionaries that the
 * print templates read, for three documents: a visit's service report, a contract copy and a
 * contract's visit log. Each public builder loads its head row with Dapper, returns null when no
 * live row matches the company and id, and shapes the fields into plain strings. It then adds the
 * shared party and company blocks and returns a TemplateData whose named lists use keys ending in
 * "[]". The text helpers, such as PatternText and BillingRuleText, are public and need no
 * database.
 */
using System.Text.Json;
using Dapper;
using Talroria.Edge.Api;
using Talroria.Edge.Domain;
using Npgsql;

namespace Talroria.Edge.Printing;

/// <summary>
/// Payload builders for the service contract settlement documents: the service report of a visit, a copy of a contract,
/// and the log of the visits of a contract's period. Each builds a <see cref="TemplateData"/> from live data, the same
/// shape the other documents use, and is rendered through the normal template pipeline.
/// </summary>
public static class ServiceContractPayload
{
    /// <summary>At most this many photos are printed in a report's gallery.</summary>
    public const int MaxPhotos = 8;

    /// <summary>What one gallery photo may weigh on the customer's copy; a larger photo is left out of that copy.</summary>
    public const int SharedPhotoMaxBytes = 900 * 1024;

    /// <summary>What the customer's copy's gallery may weigh together.</summary>
    public const int SharedPhotosBudgetBytes = 3 * 1024 * 1024;

    /// <summary>A visit log covers at most this many visits; a longer period is asked for in pieces rather than printed as one unbounded document.</summary>
    public const int MaxLogVisits = 2000;

    /// <summary>
    /// Maps a stored visit status code to its printed word; a code not listed here is printed as
    /// stored. Note that RESCHEDULED reads "Moved" and CANCELLED reads "Skipped", and the
    /// watermarks and log statuses reuse these words.
    /// </summary>
    public static string VisitStatusName(string s) => s switch
    {
        "PLANNED" => "Planned", "IN_PROGRESS" => "In progress", "DONE" => "Done",
        "MISSED" => "Missed", "RESCHEDULED" => "Moved", "CANCELLED" => "Skipped", _ => s,
    };

    /// <summary>
    /// Same idea for contract status codes; an unlisted code passes through unchanged.
    /// </summary>
    public static string ContractStatusName(string s) => s switch
    {
        "DRAFT" => "Draft", "ACTIVE" => "Active", "ON_HOLD" => "On hold", "EXPIRED" => "Expired", "CANCELLED" => "Cancelled", _ => s,
    };

    /// <summary>
    /// Any term kind not listed here, CUSTOM included, reads "Contract term", though ContractAsync
    /// prints a CUSTOM term as bare dates and never calls this for it.
    /// </summary>
    private static string TermName(string k) => k switch { "YEAR" => "One year", "HALF_YEAR" => "Six months", "QUARTER" => "Three months", "MONTH" => "One month", _ => "Contract term" };

    /// <summary>
    /// Billing frequency wording for BillingRuleText; an unknown frequency is printed as its raw
    /// code.
    /// </summary>
    private static string FrequencyName(string f) => f switch
    {
        "MONTHLY" => "Monthly", "QUARTERLY" => "Quarterly", "HALF_YEARLY" => "Every six months", "YEARLY" => "Yearly", "PER_VISIT" => "Per visit", _ => f,
    };

    /// <summary>
    /// What a client line's schedule reads as on a document: "Every 2 weeks on Mon, Thu at 09:00", "On call".
    /// </summary>
    public static string PatternText(string freqKind, int intervalN, string? weekdays, int? monthDay, int customDateCount, string? visitTime)
    {
        // Only the first five characters of the time are kept, so "09:00:00" prints as " at
        // 09:00". A blank or null time adds nothing.
        var time = string.IsNullOrWhiteSpace(visitTime) ? "" : " at " + visitTime[..Math.Min(5, visitTime.Length)];
        // An interval of 1 or less reads in the singular ("Every week"). Only n greater than 1
        // prints the count, as in "Every 3 days".
        static string Every(int n, string one, string many) => n > 1 ? $"Every {n} {many}" : "Every " + one;
        switch (freqKind)
        {
            case "DAILY":
                return Every(intervalN, "day", "days") + time;
            case "WEEKLY":
            {
                // Stored as Sun 0 .. Sat 6, typed in the same numbers.
                var namesOfDays = (weekdays ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(x => int.TryParse(x, out var n) && n is >= 0 and <= 6 ? Weekdays[n] : x).ToList();
                // Example: weekdays "1,4", interval 2, time "09:00" gives "Every 2 weeks on Mon,
                // Thu at 09:00". An entry that is not 0 to 6, such as "7", is printed as typed, so
                // "1,7" gives "on Mon, 7". With no weekdays the " on " part is dropped.
                return Every(intervalN, "week", "weeks") + (namesOfDays.Count > 0 ? " on " + string.Join(", ", namesOfDays) : "") + time;
            }
            case "MONTHLY":
                // A null month day reads "the start day", 0 reads "the last day" and 15 reads "day
                // 15". The month-day text is always added after the interval.
                return Every(intervalN, "month", "months") + " on " + (monthDay is null ? "the start day" : monthDay == 0 ? "the last day" : $"day {monthDay}") + time;
            case "CUSTOM_DATES":
                // Prints the count of chosen dates rather than the dates. A count of 1 reads "1
                // chosen date", and 0 or more than 1 takes the plural.
                return $"{customDateCount} chosen date{(customDateCount == 1 ? "" : "s")}" + time;
            case "ON_CALL":
                return "On call";
            // An unknown kind comes back as the raw code, without the time suffix. ON_CALL above
            // also ignores the time.
            default:
                return freqKind;
        }
    }

    /// <summary>
    /// Invariant culture keeps date digits, separators and the "0.##" percent format the same
    /// whatever the server's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Indexed by the stored day number, Sunday 0 through Saturday 6, which PatternText checks
    /// before it indexes.
    /// </summary>
    private static readonly string[] Weekdays = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];

    /// <summary>
    /// Day-first form used in the contract's term text. Iso below is the form stored in the date
    /// fields of the document dictionaries.
    /// </summary>
    private static string Dmy(DateOnly d) => d.ToString("dd/MM/yyyy", Inv);
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// A missing timestamp prints as empty. Otherwise the value goes through
    /// ServiceContractsApi.ToCompanyTime before it is formatted as 24-hour "HH:mm".
    /// </summary>
    private static string Hm(DateTime? t) => t is null ? "" : ServiceContractsApi.ToCompanyTime(t.Value).ToString("HH:mm", Inv);

    /// <summary>
    /// Builds one template row from key and value pairs with ordinal keys. A repeated key keeps its
    /// last value.
    /// </summary>
    private static IReadOnlyDictionary<string, object> Row(params (string Key, object Value)[] cells)
    {
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (k, v) in cells) d[k] = v;
        return d;
    }

    /// <summary>
    /// Drops null or whitespace parts and trims the rest before it joins them, so Join(", ", " x ",
    /// null, "y") gives "x, y" and no stray separator is left when a part is missing.
    /// </summary>
    private static string Join(string sep, params string?[] parts) =>
        string.Join(sep, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

    /// <summary>
    /// Loads the customer block shared by all three documents. Phone falls back to mobile when
    /// phone is empty, and the address is the non-empty parts of the address JSON joined by ", ".
    /// </summary>
    private static async Task<Dictionary<string, object>> PartyAsync(NpgsqlConnection conn, Guid companyId, Guid partyId, CancellationToken ct)
    {
        // A missing party yields an empty PartyHead rather than null, so code and name print as ""
        // and the document is still built.
        var p = await conn.QuerySingleOrDefaultAsync<PartyHead>(new CommandDefinition(
            """
            SELECT code AS Code, name AS Name, name_ar AS NameAr, trn AS Trn, legal_name AS LegalName,
                   COALESCE(NULLIF(phone, ''), NULLIF(mobile, '')) AS Phone, email AS Email, contact_person AS ContactPerson, po_box AS PoBox,
                   NULLIF(concat_ws(', ', NULLIF(address->>'line1',''), NULLIF(address->>'city',''), NULLIF(address->>'emirate',''), NULLIF(address->>'country','')), '') AS Address
            FROM party WHERE company_id = @C AND id = @P
            """, new { C = companyId, P = partyId }, cancellationToken: ct)) ?? new PartyHead();
        // Every nullable column is turned into "" so templates always find a string, and
        // tradeLicense is always set to "".
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["code"] = p.Code, ["name"] = p.Name, ["nameAr"] = p.NameAr ?? "", ["legalName"] = p.LegalName ?? "", ["trn"] = p.Trn ?? "",
            ["address"] = p.Address ?? "", ["phone"] = p.Phone ?? "", ["email"] = p.Email ?? "", ["contactPerson"] = p.ContactPerson ?? "",
            ["poBox"] = p.PoBox ?? "", ["tradeLicense"] = "",
        };
    }

    /// <summary>
    /// Dapper target for the party query; the property names match the SQL aliases.
    /// </summary>
    private sealed class PartyHead
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? Trn { get; set; }
        public string? LegalName { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? ContactPerson { get; set; }
        public string? PoBox { get; set; }
        public string? Address { get; set; }
    }

    /// <summary>
    /// Builds the company block and adds the company's date format. includeImages is passed
    /// through, so a call without images also gets a company block without them.
    /// </summary>
    private static async Task<Dictionary<string, object>> CompanyAsync(NpgsqlConnection conn, Guid companyId, bool includeImages, CancellationToken ct)
    {
        var regional = await TemplatePayload.RegionalAsync(conn, companyId, ct);
        // A stored date format that is not in DisplaySettingsDto.Allowed is replaced by the
        // default format, so the templates only ever see an allowed value.
        var dateFormat = Array.IndexOf(Talroria.Contracts.DisplaySettingsDto.Allowed, regional.DateFormat) >= 0 ? regional.DateFormat : Talroria.Contracts.DisplaySettingsDto.Defaults.DateFormat;
        // The block is copied into a new ordinal dictionary so that dateFormat can be added to it.
        var company = new Dictionary<string, object>(await TemplatePayload.CompanyBlockAsync(conn, companyId, includeImages, ct), StringComparer.Ordinal);
        company["dateFormat"] = dateFormat;
        return company;
    }

    /// <summary>
    /// Common document fields. Status is always "SUBMITTED" and watermark and notes start empty;
    /// the builders overwrite them where they need to. The date is stored in ISO form.
    /// </summary>
    private static Dictionary<string, object> DocBase(
        string docNo, DateOnly date, string printedBy, string currency = "", int decimals = 2) => new(StringComparer.Ordinal)
        {
            ["docNo"] = docNo, ["date"] = Iso(date), ["status"] = "SUBMITTED", ["watermark"] = "", ["printedBy"] = printedBy ?? "", ["notes"] = "",
            ["currency"] = currency, ["decimals"] = decimals,
        };

    /// <summary>
    /// Embeds the image bytes inline as a base64 data URI, so the rendered document needs no
    /// separate file.
    /// </summary>
    private static string DataUri(string mime, byte[] bytes) => "data:" + mime + ";base64," + Convert.ToBase64String(bytes);

    /// <summary>
    /// Builds the service report of one visit: the visit and site, the crew, the schedule, the check-in and check-out
    /// times, the checklist, the remarks, the customer's signature and the captured photos.
    /// </summary>
    public static async Task<TemplateData?> ServiceReportAsync(
        NpgsqlConnection conn, Guid companyId, Guid visitId, string printedBy, CancellationToken ct, bool includeImages = true, bool forCustomer = false)
    {
        // Loads the visit with its contract, service, site and reason. ReasonName is set only for
        // MISSED, RESCHEDULED or CANCELLED: the company's MISS_REASON lookup name comes first,
        // then fixed words for SKIPPED and HOLD, then the code title-cased, so NO_ACCESS reads "No
        // Access". Crew is resolved in order: the visit's own crew rows, leader first. Next, for a
        // DONE visit completed at or after the applied_at of a named schema_migration row, the
        // completing user's employee name or full name. Last, the team leader and members, leader
        // first. If none of these gives a value, the crew is "".
        var head = await conn.QuerySingleOrDefaultAsync<VisitHead>(new CommandDefinition(
            $"""
            SELECT v.id AS Id, v.party_id AS PartyId, c.contract_no AS ContractNo, c.title AS ContractTitle, v.visit_no AS VisitNo,
                   v.scheduled_date AS ScheduledDate, to_char(v.scheduled_time, 'HH24:MI') AS ScheduledTime, v.status AS Status,
                   st.name AS SiteName, st.address AS SiteAddress, st.area AS SiteArea, st.contact_person AS SiteContact, st.contact_phone AS SitePhone,
                   COALESCE(NULLIF(s.description, ''), i.name) AS Service, v.check_in_at AS CheckInAt, v.check_out_at AS CheckOutAt, v.checklist::text AS Checklist,
                   v.remarks AS Remarks, v.customer_signed_by AS SignedBy, v.customer_rating AS Rating, v.completed_at AS CompletedAt,
                   CASE WHEN v.status IN ('MISSED','RESCHEDULED','CANCELLED') THEN
                     COALESCE(rl.name, CASE v.reason_code WHEN 'SKIPPED' THEN 'Skipped' WHEN 'HOLD' THEN 'Contract on hold' ELSE initcap(replace(lower(v.reason_code), '_', ' ')) END) END AS ReasonName,
                   v.reason_note AS ReasonNote,
                   COALESCE(
              (SELECT string_agg(e.name, ', ' ORDER BY vc.is_leader DESC, e.name) FROM sc_visit_crew vc JOIN employee e ON e.id = vc.employee_id
               WHERE vc.visit_id = v.id AND NOT vc.is_deleted),
              CASE WHEN v.status = 'DONE' AND v.completed_at >= COALESCE((SELECT applied_at FROM schema_migration WHERE version = '0223-service-visit-crew'), 'infinity'::timestamptz)
                   THEN COALESCE((SELECT e.name FROM employee e WHERE e.app_user_id = v.completed_by AND e.company_id = v.company_id AND NOT e.is_deleted LIMIT 1),
                                 (SELECT u.full_name FROM app_user u WHERE u.id = v.completed_by), '') END,
              (SELECT string_agg(x.name, ', ' ORDER BY x.lead DESC, x.name) FROM (
                 SELECT e.name, true AS lead FROM sc_team t JOIN employee e ON e.id = t.leader_id WHERE t.id = v.team_id
                 UNION
                 SELECT e.name, false FROM sc_team_member m JOIN employee e ON e.id = m.employee_id WHERE m.team_id = v.team_id AND NOT m.is_deleted
                   AND m.employee_id IS DISTINCT FROM (SELECT leader_id FROM sc_team WHERE id = v.team_id)) x),
              '') AS Crew
            FROM sc_visit v
            JOIN sc_contract c ON c.id = v.contract_id
            JOIN sc_contract_service s ON s.id = v.service_id
            JOIN item i ON i.id = s.item_id
            LEFT JOIN sc_site st ON st.id = v.site_id
            LEFT JOIN sc_lookup rl ON rl.company_id = v.company_id AND rl.kind = 'MISS_REASON' AND upper(rl.code) = v.reason_code AND NOT rl.is_deleted
            WHERE v.id = @Id AND v.company_id = @C AND NOT v.is_deleted
            """, new { Id = visitId, C = companyId }, cancellationToken: ct));
        // An unknown, deleted or other-company visit gives null, and nothing else is queried.
        if (head is null) return null;

        // The results recorded when the visit was done: done or not done, with a note.
        var checklist = new List<IReadOnlyDictionary<string, object>>();
        var doneCount = 0;
        // Each element may be a bare string, read as "Not done", or an object with text, done and
        // note. done counts only when it is JSON true, so a string "true" still reads "Not done".
        if (!string.IsNullOrWhiteSpace(head.Checklist))
        {
            try
            {
                // Parse reads the whole text before any row is added. Malformed JSON therefore
                // throws here and is swallowed below, which leaves the checklist empty and its
                // summary blank.
                using var json = System.Text.Json.JsonDocument.Parse(head.Checklist);
                if (json.RootElement.ValueKind == JsonValueKind.Array)
                    foreach (var element in json.RootElement.EnumerateArray())
                    {
                    string? text = null, note = null;
                    var done = false;
                    if (element.ValueKind == JsonValueKind.String) text = element.GetString();
                    else if (element.ValueKind == JsonValueKind.Object)
                    {
                        if (element.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String) text = t.GetString();
                        if (element.TryGetProperty("done", out var d) && d.ValueKind == JsonValueKind.True) done = true;
                        if (element.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String) note = n.GetString();
                    }
                    // Items with no text are skipped and take no line number, so lineNo stays 1,
                    // 2, 3 over the printed items only.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    if (done) doneCount++;
                    // lineNo is taken from the count before the add, so it always matches the
                    // item's printed position.
                    checklist.Add(Row(("lineNo", checklist.Count + 1), ("item", text.Trim()), ("result", done ? "Done" : "Not done"), ("note", note?.Trim() ?? "")));
                    }
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        // Photos too large for the customer's own copy are counted; the visit's signature
        // is printed under the signature heading, not repeated in the gallery.
        var photos = new List<IReadOnlyDictionary<string, object>>();
        var signatureImage = "";
        var photosNote = "";
        if (includeImages)
        {
            // Only JPEG and PNG attachments are read. They come back with signatures first, then
            // BEFORE, then AFTER, then others, each group by upload time.
            var files = (await conn.QueryAsync<(string Kind, string Mime, string? Caption, byte[] Bytes)>(new CommandDefinition(
                """
                SELECT kind, mime, caption, bytes FROM sc_attachment
                WHERE company_id = @C AND owner_kind = 'VISIT' AND owner_id = @V AND NOT is_deleted AND mime IN ('image/jpeg','image/png')
                ORDER BY CASE kind WHEN 'SIGNATURE' THEN 0 WHEN 'BEFORE' THEN 1 WHEN 'AFTER' THEN 2 ELSE 3 END, uploaded_at
                """, new { C = companyId, V = visitId }, cancellationToken: ct))).ToList();
            // With signatures sorted by upload time, the last one is the most recent. When there
            // is none, the default tuple has null bytes, so the pattern check fails and
            // signatureImage stays "".
            var signature = files.LastOrDefault(p => p.Kind == "SIGNATURE");
            if (signature.Bytes is { Length: > 0 }) signatureImage = DataUri(signature.Mime, signature.Bytes);
            // The gallery never carries a signature; the customer's copy carries only the before and after photos.
            var galleryBudget = SharedPhotosBudgetBytes;
            var skippedBySize = 0;
            // The internal copy shows every non-signature kind. The customer's copy keeps only
            // BEFORE and AFTER.
            foreach (var p in files.Where(p => p.Kind != "SIGNATURE" && (!forCustomer || p.Kind is "BEFORE" or "AFTER")))
            {
                // The cap is checked before the size test, so once eight photos are placed the
                // rest are neither printed nor counted as too large.
                if (photos.Count >= MaxPhotos) break;
                // On the customer's copy a photo that is too large, or beyond what the gallery may still
                // weigh, is left out and counted.
                if (forCustomer)
                {
                    // A photo is left out if it is over 921,600 bytes on its own or over what
                    // remains of the 3,145,728-byte budget. Example: three photos of 819,200 bytes
                    // use 2,457,600 bytes and leave 688,128. A fourth of the same size is skipped,
                    // but a later one of 500,000 bytes still fits.
                    if (p.Bytes.Length > SharedPhotoMaxBytes || p.Bytes.Length > galleryBudget)
                    {
                        skippedBySize++;
                        continue;
                    }
                    // Only photos actually placed on the customer's copy use up the budget. The
                    // internal copy has no size limit.
                    galleryBudget -= p.Bytes.Length;
                }
                photos.Add(Row(("lineNo", photos.Count + 1), ("photo", DataUri(p.Mime, p.Bytes)), ("kind", p.Kind switch { "BEFORE" => "Before", "AFTER" => "After", "DOCUMENT" => "Document", _ => "Other" }),
                    ("caption", p.Caption?.Trim() ?? "")));
            }
            // The note counts only photos skipped for size, with the singular wording for one.
            if (skippedBySize > 0)
                photosNote = $"{(skippedBySize == 1 ? "1 photo was too large to include." : $"{skippedBySize} photos were too large to include.")}";
        }

        // A visit already done is dated by its check-in, or by its completion when it has none; any other visit
        // by the date it is scheduled for.
        var visitPrintedOn = head.Status == "DONE" && (head.CheckInAt ?? head.CompletedAt) is { } whenDone
            ? DateOnly.FromDateTime(ServiceContractsApi.ToCompanyTime(whenDone))
            : DateOnly.FromDateTime(head.ScheduledDate);
        // The document number is the contract number plus "-V" and the visit number padded to
        // three digits, so visit 7 of "SC-1" is "SC-1-V007" and visit 1234 keeps all four digits.
        var doc = DocBase(head.ContractNo + "-V" + head.VisitNo.ToString("000", Inv), visitPrintedOn, printedBy);
        doc["contractNo"] = head.ContractNo;
        doc["contractTitle"] = head.ContractTitle ?? "";
        doc["siteName"] = head.SiteName ?? "";
        doc["siteAddress"] = Join(", ", head.SiteAddress, head.SiteArea);
        doc["siteContact"] = Join(" - ", head.SiteContact, head.SitePhone);
        doc["serviceName"] = head.Service;
        doc["visitStatus"] = VisitStatusName(head.Status);
        doc["timeIn"] = Hm(head.CheckInAt);
        doc["timeOut"] = Hm(head.CheckOutAt);
        doc["crew"] = head.Crew;
        doc["signedBy"] = head.SignedBy ?? "";
        // A rating of 4 prints as "4 of 5", and a missing rating as "".
        doc["rating"] = head.Rating is null ? "" : $"{head.Rating} of 5";
        doc["remarks"] = head.Remarks ?? "";
        // Example: 3 of 4 items marked done gives "3 of 4 items done", and a single item uses
        // "item". No checklist gives "".
        doc["checklistSummary"] = checklist.Count == 0 ? "" : $"{doneCount} of {checklist.Count} item{(checklist.Count == 1 ? "" : "s")} done";
        // ReasonName is null for statuses outside the three reasoned ones, so done or planned
        // visits never show a reason. The note is appended after ": " when present.
        doc["missedReason"] = head.ReasonName is null ? "" : Join(": ", head.ReasonName, head.ReasonNote);
        doc["signatureImage"] = signatureImage;
        doc["photosNote"] = photosNote;
        // Any status but DONE is stamped with its printed word in capitals, so a missed visit
        // shows "MISSED" and a rescheduled one "MOVED".
        doc["watermark"] = head.Status == "DONE" ? "" : VisitStatusName(head.Status).ToUpperInvariant();

        // Top-level shape shared by all three documents: doc, party, company and an empty totals
        // block.
        var doc2 = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["doc"] = doc,
            ["party"] = await PartyAsync(conn, companyId, head.PartyId, ct),
            ["company"] = await CompanyAsync(conn, companyId, includeImages, ct),
            ["totals"] = new Dictionary<string, object>(StringComparer.Ordinal),
        };
        // The second argument is left empty. The checklist and photo rows go in the named lists
        // that the template reads as "checklist[]" and "photos[]".
        return new TemplateData(doc2, Array.Empty<IReadOnlyDictionary<string, object>>(), new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object>>>(StringComparer.Ordinal)
        {
            ["checklist[]"] = checklist, ["photos[]"] = photos,
        });
    }

    /// <summary>
    /// Dapper target for the visit query. Every property is filled by a same-named alias in that
    /// SQL, and the non-nullable strings default to "".
    /// </summary>
    private sealed class VisitHead
    {
        public Guid Id { get; set; }
        public Guid PartyId { get; set; }
        public string ContractNo { get; set; } = "";
        public string? ContractTitle { get; set; }
        public int VisitNo { get; set; }
        public DateTime ScheduledDate { get; set; }
        public string? ScheduledTime { get; set; }
        public string Status { get; set; } = "";
        public string? SiteName { get; set; }
        public string? SiteAddress { get; set; }
        public string? SiteArea { get; set; }
        public string? SiteContact { get; set; }
        public string? SitePhone { get; set; }
        public string Service { get; set; } = "";
        public string Crew { get; set; } = "";
        public DateTime? CheckInAt { get; set; }
        public DateTime? CheckOutAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? Checklist { get; set; }
        public string? Remarks { get; set; }
        public string? SignedBy { get; set; }
        public int? Rating { get; set; }
        public string? ReasonName { get; set; }
        public string? ReasonNote { get; set; }
    }

    /// <summary>
    /// Builds a copy of a service contract: the parties and the period, the rule for billing and for renewal, the
    /// services and their schedules, the covered sites, and the salesman.
    /// </summary>
    public static async Task<TemplateData?> ContractAsync(NpgsqlConnection conn, Guid companyId, Guid contractId, string printedBy, CancellationToken ct, bool includeImages = true)
    {
        // The contract head is shared with the visit log through LoadContractAsync, and an unknown
        // or deleted contract gives null.
        var head = await LoadContractAsync(conn, companyId, contractId, ct);
        if (head is null) return null;
        // Currency and decimal places are set on the contract copy only. The other two documents
        // keep DocBase's empty currency and 2 decimals.
        var (currency, dp) = await CurrencyAsync(conn, companyId, ct);
        var start = DateOnly.FromDateTime(head.StartDate);
        var end = DateOnly.FromDateTime(head.EndDate);

        // Only active, non-deleted service lines are read, in their stored line order. The custom
        // date list is reduced to its length, which is 0 when null.
        var lines = (await conn.QueryAsync<(Guid? SiteId, string? SiteName, string ItemName, string FreqKind, int IntervalN, string? Weekdays, int? MonthDay, int CustomDateCount, string? VisitTime, decimal MonthlyFee, decimal VisitRate)>(new CommandDefinition(
            """
            SELECT s.site_id, st.name, COALESCE(NULLIF(s.description, ''), i.name), s.freq_kind, s.interval_n, s.weekdays, s.month_day,
                   COALESCE(jsonb_array_length(s.custom_dates), 0), to_char(s.visit_time, 'HH24:MI'), s.monthly_fee, s.visit_rate
            FROM sc_contract_service s JOIN item i ON i.id = s.item_id LEFT JOIN sc_site st ON st.id = s.site_id
            WHERE s.contract_id = @K AND s.company_id = @C AND NOT s.is_deleted AND s.is_active
            ORDER BY s.line_no
            """, new { K = contractId, C = companyId }, cancellationToken: ct))).ToList();
        // A zero monthly fee or visit rate is stored as null rather than 0m, so the cell is left
        // without a value.
        var services = lines.Select((l, i) => Row(("lineNo", i + 1), ("site", l.SiteName ?? ""), ("service", l.ItemName),
            ("pattern", PatternText(l.FreqKind, l.IntervalN, l.Weekdays, l.MonthDay, l.CustomDateCount, l.VisitTime)),
            ("monthlyFee", l.MonthlyFee == 0m ? (object?)null : l.MonthlyFee), ("visitRate", l.VisitRate == 0m ? (object?)null : l.VisitRate))).ToList();

        // Distinct keeps each site's first appearance, so sites list in the order their first
        // service line appears. Lines with no site add nothing.
        var siteIds = lines.Where(l => l.SiteId is not null).Select(l => l.SiteId!.Value).Distinct().ToArray();
        // What a crew needs to find the site: the address and contact, so a paper copy still says it.
        var siteRows = (await conn.QueryAsync<(Guid Id, string Name, string Address, string Area, string Contact, string Phone)>(new CommandDefinition(
            "SELECT id, name, address, area, contact_person, contact_phone FROM sc_site WHERE company_id = @C AND id = ANY(@Ids)", new { C = companyId, Ids = siteIds }, cancellationToken: ct)))
            .ToDictionary(s => s.Id);
        // Ids with no row returned are dropped before numbering, so site lineNo stays continuous.
        var sites = siteIds.Where(siteRows.ContainsKey).Select((id, i) =>
        {
            var s = siteRows[id];
            return Row(("lineNo", i + 1), ("name", s.Name), ("address", Join(", ", s.Address, s.Area)), ("contact", Join(" - ", s.Contact, s.Phone)));
        }).ToList();
        var doc = DocBase(head.ContractNo, start, printedBy, currency, dp);
        doc["contractNo"] = head.ContractNo;
        doc["contractTitle"] = head.Title ?? "";
        doc["periodFrom"] = Iso(start);
        doc["periodTo"] = Iso(end);
        // A CUSTOM term prints only "dd/MM/yyyy to dd/MM/yyyy". Any other kind is prefixed with
        // its name, as in "One year: ...".
        doc["term"] = head.TermKind == "CUSTOM" ? Dmy(start) + " to " + Dmy(end) : $"{TermName(head.TermKind)}: {Dmy(start)} to {Dmy(end)}";
        doc["contractStatus"] = ContractStatusName(head.Status);
        // The billing and renewal sentences are built from the contract's own settings by the two
        // text helpers below.
        doc["billingRule"] = BillingRuleText(head.BillingFrequency, head.BillingTiming, head.BillingDay, head.BillingBasis, head.Prorate);
        doc["renewalRule"] = RenewalText(head.AutoRenew, head.RenewalNoticeDays, head.RenewalUpliftPct);
        doc["paymentTermName"] = head.PaymentTermName ?? "";
        doc["salesmanName"] = head.SalesmanName ?? "";
        doc["notes"] = head.Notes ?? "";
        // Only draft and cancelled contracts get a watermark ("DRAFT", "CANCELLED"), while active,
        // on-hold and expired copies print clean.
        doc["watermark"] = head.Status is "DRAFT" or "CANCELLED" ? ContractStatusName(head.Status).ToUpperInvariant() : "";

        var doc2 = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["doc"] = doc,
            ["party"] = await PartyAsync(conn, companyId, head.PartyId, ct),
            ["company"] = await CompanyAsync(conn, companyId, includeImages, ct),
            ["totals"] = new Dictionary<string, object>(StringComparer.Ordinal),
        };
        return new TemplateData(doc2, Array.Empty<IReadOnlyDictionary<string, object>>(), new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object>>>(StringComparer.Ordinal)
        {
            ["services[]"] = services, ["sites[]"] = sites,
        });
    }

    /// <summary>
    /// Dapper target for the contract head query; the property names match the SQL aliases.
    /// </summary>
    private sealed class ContractHead
    {
        public Guid Id { get; set; }
        public Guid PartyId { get; set; }
        public string ContractNo { get; set; } = "";
        public string? Title { get; set; }
        public string Status { get; set; } = "";
        public string TermKind { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string BillingFrequency { get; set; } = "";
        public string BillingTiming { get; set; } = "";
        public int? BillingDay { get; set; }
        public string BillingBasis { get; set; } = "";
        public bool Prorate { get; set; }
        public bool AutoRenew { get; set; }
        public int RenewalNoticeDays { get; set; }
        public decimal RenewalUpliftPct { get; set; }
        public string? PaymentTermName { get; set; }
        public string? SalesmanName { get; set; }
        public string? TeamName { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Loads the contract head with its payment term, salesman and team names through left joins,
    /// so a missing link leaves that name null instead of dropping the contract.
    /// </summary>
    private static Task<ContractHead?> LoadContractAsync(NpgsqlConnection conn, Guid companyId, Guid contractId, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<ContractHead>(new CommandDefinition(
            """
            SELECT c.id AS Id, c.party_id AS PartyId, c.contract_no AS ContractNo, c.title AS Title, c.status AS Status, c.term_kind AS TermKind,
                   c.start_date AS StartDate, c.end_date AS EndDate, c.billing_frequency AS BillingFrequency, c.billing_timing AS BillingTiming,
                   c.billing_day AS BillingDay, c.billing_basis AS BillingBasis, c.prorate AS Prorate, c.auto_renew AS AutoRenew,
                   c.renewal_notice_days AS RenewalNoticeDays, c.renewal_uplift_pct AS RenewalUpliftPct, pt.name AS PaymentTermName,
                   e.name AS SalesmanName, t.name AS TeamName, c.notes AS Notes
            FROM sc_contract c
            LEFT JOIN payment_term pt ON pt.id = c.payment_term_id
            LEFT JOIN employee e ON e.id = c.salesman_id
            LEFT JOIN sc_team t ON t.id = c.team_id
            WHERE c.id = @Id AND c.company_id = @C AND NOT c.is_deleted
            """, new { Id = contractId, C = companyId }, cancellationToken: ct));

    /// <summary>
    /// The rule the contract bills by, as it reads on the document: "Monthly, invoiced after each month on day 1,
    /// a fixed monthly fee (a part period is charged by days)."
    /// </summary>
    public static string BillingRuleText(string frequency, string timing, int? billingDay, string basis, bool prorate)
    {
        // The frequency word comes from FrequencyName. The period noun falls back to "month" for
        // MONTHLY and for any unknown frequency.
        var every = FrequencyName(frequency);
        var period = frequency switch { "QUARTERLY" => "quarter", "HALF_YEARLY" => "six months", "YEARLY" => "year", _ => "month" };
        var when = timing == "ADVANCE" ? "invoiced at the start of each " + period : "invoiced after each " + period;
        // The billing day is printed only for billing after the period. Example: QUARTERLY,
        // ADVANCE, day 5, fixed basis, prorate on gives "Quarterly, invoiced at the start of each
        // quarter, a fixed monthly fee (a part period is charged by days)." with day 5 left out.
        if (billingDay is { } day && timing != "ADVANCE") when += $" on day {day}";
        var what = basis == "VISITS" ? "for the visits completed, at the visit rate" : "a fixed monthly fee";
        // The part-period note applies only to the fixed-fee basis. Visit-based billing prints no
        // note, whatever prorate holds.
        var part = basis == "VISITS" ? "" : prorate ? " (a part period is charged by days)" : " (a part period is charged in full)";
        return $"{every}, {when}, {what}{part}.";
    }

    /// <summary>"Renews automatically; renewal is offered 30 days before the end; price change on renewal 5%."</summary>
    private static string RenewalText(bool autoRenew, int noticeDays, decimal upliftPct)
    {
        // A notice of 0 or fewer days and an uplift of exactly 0 each leave their clause out. The
        // sentence always ends with a full stop.
        var text = autoRenew ? "Renews automatically" : "Renewal by agreement";
        if (noticeDays > 0) text += $"; renewal is offered {noticeDays} day{(noticeDays == 1 ? "" : "s")} before the end";
        // "0.##" drops trailing zeros, so an uplift of 2.50 prints as "2.5%" and -3 as "-3%".
        if (upliftPct != 0) text += "; price change on renewal " + upliftPct.ToString("0.##", Inv) + "%";
        return text + ".";
    }

    /// <summary>
    /// The company's base currency is used, falling back to "AED" when it is null. The decimals
    /// come from that currency's row, 2 when the row is missing, and are passed through
    /// MoneyMath.NormalizeDecimals.
    /// </summary>
    private static async Task<(string Code, int Decimals)> CurrencyAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var currency = (await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct))) ?? "AED";
        var decimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE code = @Code AND NOT is_deleted", new { Code = currency }, cancellationToken: ct));
        return (currency, Talroria.Edge.Domain.MoneyMath.NormalizeDecimals(decimals ?? 2));
    }

    /// <summary>
    /// Builds the log of one contract's visits over a period, one line per visit: the date, the site and the service,
    /// how each ended, and who did it, with the visits done and missed, the moved and the skipped counted.
    /// </summary>
    public static async Task<TemplateData?> VisitLogAsync(NpgsqlConnection conn, Guid companyId, Guid contractId, DateOnly from, DateOnly to, string printedBy, CancellationToken ct, bool includeImages = true)
    {
        // Reuses the contract head only for the number, title and party. An unknown contract gives
        // null before the visits are queried.
        var head = await LoadContractAsync(conn, companyId, contractId, ct);
        if (head is null) return null;
        // Both period ends are inclusive, and visits are ordered by date, then time with untimed
        // visits last, then visit number. The reason here is only for MISSED and RESCHEDULED, and
        // the crew text comes from ServiceContractsApi.CrewNamesSql. At most MaxLogVisits rows are
        // read.
        var visits = (await conn.QueryAsync<(DateTime ScheduledDate, string? ScheduledTime, DateTime? CheckInAt, string? SiteName, string Service, string Status, string? ReasonName, string Crew, string? SignedBy)>(new CommandDefinition(
            $"""
            SELECT v.scheduled_date, to_char(v.scheduled_time, 'HH24:MI'), v.check_in_at, st.name, COALESCE(NULLIF(s.description, ''), i.name), v.status,
                   CASE WHEN v.status IN ('MISSED','RESCHEDULED') THEN COALESCE(rl.name, initcap(replace(lower(v.reason_code), '_', ' '))) END,
                   {ServiceContractsApi.CrewNamesSql}, v.customer_signed_by
            FROM sc_visit v
            JOIN sc_contract_service s ON s.id = v.service_id
            JOIN item i ON i.id = s.item_id
            LEFT JOIN sc_site st ON st.id = v.site_id
            LEFT JOIN sc_lookup rl ON rl.company_id = v.company_id AND rl.kind = 'MISS_REASON' AND upper(rl.code) = v.reason_code AND NOT rl.is_deleted
            WHERE v.contract_id = @K AND v.company_id = @C AND NOT v.is_deleted AND v.scheduled_date BETWEEN @F AND @T
            ORDER BY v.scheduled_date, v.scheduled_time NULLS LAST, v.visit_no
            LIMIT {MaxLogVisits}
            """, new { K = contractId, C = companyId, F = from, T = to }, cancellationToken: ct))).ToList();
        // The time column shows the check-in time in company time when there is one, else the
        // scheduled time, else "". A reason is appended in brackets, as in "Missed (reason)". The
        // crew is printed only for done, in-progress and planned visits.
        var rows = visits.Select((v, i) => Row(("lineNo", i + 1), ("date", Iso(DateOnly.FromDateTime(v.ScheduledDate))), ("time", v.CheckInAt is null ? v.ScheduledTime ?? "" : Hm(v.CheckInAt)),
            ("site", v.SiteName ?? ""), ("service", v.Service), ("status", v.ReasonName is null ? VisitStatusName(v.Status) : VisitStatusName(v.Status) + " (" + v.ReasonName + ")"),
            ("crew", v.Status is "DONE" or "IN_PROGRESS" or "PLANNED" ? v.Crew : ""), ("signedBy", v.SignedBy ?? ""))).ToList();

        var bits = new List<string>();
        // Counts are listed in this fixed order, and a status with no visits is left out. Example:
        // 3 DONE, 1 MISSED and 1 PLANNED give "5 visits: 3 done, 1 missed, 1 planned."
        foreach (var (status, name) in new[] { ("DONE", "done"), ("MISSED", "missed"), ("PLANNED", "planned"), ("IN_PROGRESS", "in progress"), ("RESCHEDULED", "moved"), ("CANCELLED", "skipped") })
            if (Count(visits, status) > 0) bits.Add($"{Count(visits, status)} {name}");
        // The total counts every row read, so a status outside the six listed adds to the total
        // without a part of its own. An empty period prints "No visits in this period."
        var summary = visits.Count == 0 ? "No visits in this period." : $"{visits.Count} visit{(visits.Count == 1 ? "" : "s")}: {string.Join(", ", bits)}.";
        // The log is dated by the end of the period and numbered as the contract number plus "
        // visit log".
        var doc = DocBase(head.ContractNo + " visit log", to, printedBy);
        doc["contractNo"] = head.ContractNo;
        doc["contractTitle"] = head.Title ?? "";
        doc["periodFrom"] = Iso(from);
        doc["periodTo"] = Iso(to);
        doc["visitSummary"] = summary;

        var doc2 = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["doc"] = doc,
            ["party"] = await PartyAsync(conn, companyId, head.PartyId, ct),
            ["company"] = await CompanyAsync(conn, companyId, includeImages, ct),
            ["totals"] = new Dictionary<string, object>(StringComparer.Ordinal),
        };
        return new TemplateData(doc2, Array.Empty<IReadOnlyDictionary<string, object>>(), new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object>>>(StringComparer.Ordinal)
        {
            ["visits[]"] = rows,
        });
    }
    /// <summary>
    /// Counts the log rows whose stored status equals the given code exactly.
    /// </summary>
    private static int Count(System.Collections.Generic.List<(DateTime ScheduledDate, string? ScheduledTime, DateTime? CheckInAt, string? SiteName, string Service, string Status, string? ReasonName, string Crew, string? SignedBy)> visits, string status) =>
        visits.Count(v => v.Status == status);

    /// <summary>
    /// The contract number and the party's name.
    /// </summary>
    public static Task<(string ContractNo, string PartyName)?> ContractNameAsync(NpgsqlConnection conn, Guid companyId, Guid contractId, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<(string ContractNo, string PartyName)?>(new CommandDefinition(
            "SELECT c.contract_no, p.name FROM sc_contract c JOIN party p ON p.id = c.party_id WHERE c.id = @K AND c.company_id = @C AND NOT c.is_deleted",
            new { K = contractId, C = companyId }, cancellationToken: ct));
}
