/*
 * Loads one issued garage estimate revision, scoped to a company, into an immutable Model, then
 * turns that model into a template payload, a PDF, a share message and contract DTOs for other
 * print code. LoadAsync runs first and reads the header, the priced lines and the latest approved
 * approval row. Every other entry point takes either that Model or a revision id that it loads
 * again. BuildPayloadAsync starts from the job's own template payload and overrides its doc,
 * vehicle, estimate, totals and line lists with the revision's stored values. RenderPdfAsync feeds
 * that payload to a resolved layout and drops to the TextPage body when the layout is missing or
 * fails.
 */
using System.Globalization;
using System.Text;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

/// <summary>
/// Garage estimate (S0 original, S1.. extra quotes) printing and sharing. Printing IS the estimate. The
/// header is one revision row (totals stored, never re-derived). Each issued estimate prints from the
/// "JCE" template layout (kind=DOCUMENT doc_type='JCE'), with a plain-text SimplePdf fallback when no
/// usable layout exists; the share message is a PLAIN function here.
/// </summary>
public static class GarageEstimatePrint
{
    /// <summary>
    /// Used as the doc type when resolving the print layout and as the type field of the DTO.
    /// TemplateIdAsync repeats the same literal inside its SQL, so both places must change
    /// together.
    /// </summary>
    public const string ProfileType = "JCE";

    /// <summary>Messages carry at most this many item lines; anything bigger is condensed with a PDF pointer.</summary>
    public const int MaxMessageItems = 20;

    /// <summary>
    /// Revision 0 is the original estimate. Any other number is shown as is, so revision 2 gives
    /// "Extra quote 2".
    /// </summary>
    public static string TitleEn(int revisionNo) => revisionNo == 0 ? "Original estimate" : $"Extra quote {revisionNo}";
    /// <summary>
    /// Same branching as TitleEn, and the revision number is placed in the Arabic text unchanged.
    /// </summary>
    public static string TitleAr(int revisionNo) => revisionNo == 0 ? "تقدير التكلفة الأصلي" : $"عرض سعر إضافي {revisionNo}";

    /// <summary>Load the revision and its lines, or null when it is not this company's.</summary>
    public static async Task<Model?> LoadAsync(
        NpgsqlConnection conn, Guid companyId, Guid revisionId, CancellationToken ct)
    {
        // The company id is checked on the revision and again on the doc join, so another
        // company's revision id matches no row. Vehicle, party, currency and salesman are LEFT
        // JOINs and come back null when absent. The address drops empty parts before concat_ws
        // joins the rest, and an all-empty result becomes NULL. For example, an empty line1 with a
        // city of "X" gives "X". A missing fx_rate reads as 1, and dates are cast to text so they
        // print exactly as stored.
        const string headSql = @"SELECT r.id AS Id, r.revision_no AS RevisionNo, r.garage_job_id AS JobId, d.doc_no AS JobDocNo,
       d.status AS JobStatus, d.amend_seq AS JobAmendSeq,
       r.issued_at::date::text AS IssuedDate, r.valid_until::text AS ValidUntil, r.reason AS Reason,
       r.currency AS Currency, COALESCE(r.fx_rate, 1) AS FxRate,
       r.total_taxable AS TotalTaxable, r.total_vat AS TotalVat, r.total_incl_vat AS TotalInclVat,
       r.prior_approved_incl_vat AS PriorApprovedInclVat, r.running_incl_vat AS RunningInclVat,
       d.garage_vehicle_id AS AssetId, v.plate_display AS Plate, v.make AS Make, v.model AS VehicleModel,
       v.model_year AS ModelYear, v.colour AS Colour, v.secondary_ref AS Vin,
       p.id AS PartyId, p.code AS PartyCode, p.name AS PartyName, p.name_ar AS PartyNameAr,
       p.trn AS PartyTrn, p.legal_name AS PartyLegalName,
       NULLIF(concat_ws(', ',
         NULLIF(p.address->>'line1',''), NULLIF(p.address->>'city',''),
         NULLIF(p.address->>'emirate',''), NULLIF(p.address->>'country','')), '') AS PartyAddress,
       p.mobile AS PartyMobile, p.phone AS PartyPhoneRaw, co.country AS CompanyCountry,
       cur.decimals AS Decimals, e.code AS SalesmanCode, e.name AS SalesmanName,
       NULLIF(btrim(d.lpo_no), '') AS LpoNo, d.lpo_date::text AS LpoDate, NULLIF(btrim(d.manual_ref), '') AS ManualRef
FROM garage_estimate_revision r
JOIN doc d ON d.id = r.garage_job_id AND d.company_id = r.company_id
JOIN company co ON co.id = r.company_id
LEFT JOIN employee e ON e.id = d.salesman_id AND e.company_id = d.company_id AND NOT e.is_deleted
LEFT JOIN currency cur ON cur.code = r.currency AND NOT cur.is_deleted
LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
LEFT JOIN party p ON p.id = d.party_id
WHERE r.id = @RevisionId AND r.company_id = @CompanyId AND NOT r.is_deleted";
        // Dapper maps the column aliases onto HeadRow properties by name, so an alias and its
        // property must keep the same spelling.
        var head = await conn.QuerySingleOrDefaultAsync<HeadRow>(new CommandDefinition(
            headSql, new { CompanyId = companyId, RevisionId = revisionId }, cancellationToken: ct));
        // Null covers an unknown id, a soft-deleted revision and another company's revision alike.
        // Callers treat all three as "not found".
        if (head is null) return null;

        // Only print-relevant columns — images never ride a list.
        const string lineSql = @"SELECT rl.garage_line_key AS LineKey, COALESCE(rl.item_code, '') AS ItemCode, rl.description AS Description,
       rl.qty AS Qty, COALESCE(rl.uom_code, '') AS Uom, rl.rate AS Rate, rl.disc_pct AS DiscPct,
       rl.disc_amt AS DiscAmt, COALESCE(rl.tax_code, '') AS TaxCode, t.rate AS VatRate,
       rl.taxable AS Taxable, rl.vat_amt AS VatAmt, rl.line_total AS LineTotal,
       i.item_type AS ItemType, ig.code AS ItemGroupCode, (i.extra->'garage')::text AS ItemGarageJson
FROM garage_estimate_revision_line rl
LEFT JOIN tax_code t ON t.id = rl.tax_code_id
LEFT JOIN item i ON i.company_id = @CompanyId AND i.code = rl.item_code AND NOT i.is_deleted
LEFT JOIN item_group ig ON ig.id = i.group_id
WHERE rl.revision_id = @RevisionId AND NOT rl.is_deleted
ORDER BY rl.line_no";
        // AsList materialises the rows so the Select that follows numbers them in that same order.
        var lineRows = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            lineSql, new { CompanyId = companyId, RevisionId = revisionId }, cancellationToken: ct))).AsList();
        // LineNo is the list position plus one, not the stored line_no. Stored numbers 1, 3 and 7
        // print as 1, 2 and 3, and the share message and text page rely on this.
        var lines = lineRows.Select((l, i) => new Line(
            i + 1, l.LineKey, l.ItemCode, l.Description, l.Qty, l.Uom, l.Rate, l.DiscPct, l.DiscAmt,
            l.TaxCode, l.VatRate, l.Taxable, l.VatAmt, l.LineTotal,
            l.ItemType, l.ItemGroupCode, l.ItemGarageJson)).ToList();

        // The visible channel-aware confirmation for the customer-proof band (ledger rows remain in internal history).
        ProofInfo? proof = null;
        // Only the newest non-deleted APPROVED decision by recorded_at is read. Older or declined
        // approvals never reach the printed band.
        const string proofSql = @"SELECT a.note AS Note, a.channel AS Channel, a.approver_name AS Approver, a.decided_at AS DecidedAt,
       a.decision AS Decision, a.basis AS Basis, a.evidence_attachment_id AS EvidenceId
FROM garage_line_approval a
WHERE a.revision_id = @RevisionId AND a.decision = 'APPROVED' AND NOT a.is_deleted
ORDER BY a.recorded_at DESC LIMIT 1";
        var pr = await conn.QueryFirstOrDefaultAsync<ProofRow>(new CommandDefinition(
            proofSql, new { RevisionId = revisionId }, cancellationToken: ct));
        if (pr is not null)
        {
            // Only the kind returned by the proof reader is kept. It decides both whether a
            // picture is loaded and which wording ProofInfo prints.
            var (_, kind) = Api.Garage.GarageApprovalProof.Read(pr.Note, pr.Channel, pr.Decision, pr.Basis);
            string? picture = null;
            // Only the SIGNATURE and LINK kinds look for a picture. Every other kind keeps a null
            // picture but still prints its approval line.
            if (kind == "SIGNATURE" || kind == "LINK")
            {
                // Both drawn kinds (canvas ink AND the portal's drawn+typed name image) carry
                // their picture in the signature BYTEA.
                if (pr.EvidenceId is { } eid)
                {
                    const string bin = "SELECT bytes FROM doc_attachment WHERE id = @Id AND NOT is_deleted";
                    var png = await conn.ExecuteScalarAsync<byte[]?>(new CommandDefinition(
                        bin, new { Id = eid }, cancellationToken: ct));
                    // The picture is embedded only when the bytes exist, pass the PNG check and
                    // are at most 600,000 bytes. Otherwise the proof is kept without a picture, so
                    // the data URI can only ever carry PNG content.
                    if (png is not null && Data.Garage.GarageAttachmentStore.IsPng(png) && png.Length <= 600_000)
                        picture = "data:image/png;base64," + Convert.ToBase64String(png);
                }
            }
            // A missing approver name becomes an empty string, so the formatted proof line never
            // contains "null".
            proof = new ProofInfo(kind, pr.Channel, pr.Approver ?? "", pr.DecidedAt, picture);
        }

        // The year is formatted with the invariant culture. Blank parts are dropped and the rest
        // are trimmed, so a make of "A", no model, year 2020 and a colour of " White " give "A
        // 2020 White".
        string[] vehicleParts = [head.Make, head.VehicleModel, head.ModelYear?.ToString(CultureInfo.InvariantCulture), head.Colour];
        var vehicle = string.Join(" ", vehicleParts.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        // Fields are normalised here: a blank reason becomes null and is trimmed otherwise, and
        // MakeModel becomes null when nothing was left to join. Decimals fall back to 2 when the
        // currency row is missing before normalising. VehicleName joins only the make and model,
        // without year or colour, for the share message.
        return new Model(
            RevisionId: head.Id, RevisionNo: head.RevisionNo, JobId: head.JobId,
            JobDocNo: head.JobDocNo, JobStatus: head.JobStatus, JobAmendSeq: head.JobAmendSeq,
            DocNoDisplay: Api.Garage.GarageEstimatesApi.DocNoDisplay(head.JobDocNo, head.RevisionNo),
            IssuedDate: head.IssuedDate,
            ValidUntil: head.ValidUntil,
            Reason: string.IsNullOrWhiteSpace(head.Reason) ? null : head.Reason.Trim(),
            Currency: head.Currency, FxRate: head.FxRate,
            TotalTaxable: head.TotalTaxable, TotalVat: head.TotalVat, TotalInclVat: head.TotalInclVat,
            PriorApprovedInclVat: head.PriorApprovedInclVat, RunningInclVat: head.RunningInclVat,
            AssetId: head.AssetId, Plate: NullIfBlank(head.Plate),
            MakeModel: vehicle.Length > 0 ? vehicle : null,
            Vin: NullIfBlank(head.Vin),
            PartyId: head.PartyId, PartyCode: head.PartyCode, PartyName: head.PartyName,
            PartyNameAr: head.PartyNameAr, PartyTrn: head.PartyTrn, PartyLegalName: head.PartyLegalName,
            PartyAddress: head.PartyAddress,
            PartyPhone: Api.Garage.GaragePhone.Preferred(head.PartyMobile, head.PartyPhoneRaw,
                Api.Garage.GaragePhone.DialCodeFor(head.CompanyCountry)),
            Decimals: MoneyMath.NormalizeDecimals(head.Decimals ?? 2),
            Lines: lines,
            SalesmanCode: head.SalesmanCode, SalesmanName: head.SalesmanName,
            VehicleName: NullIfBlank(string.Join(" ", new[] { head.Make, head.VehicleModel }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()))),
            Proof: proof,
            LpoNo: head.LpoNo, LpoDate: head.LpoDate, ManualRef: head.ManualRef);
    }

    /// <summary>What was approved before this extra quote (none for the original estimate).</summary>
    public static decimal? Prior(Model m) => m.RevisionNo == 0 ? null : m.PriorApprovedInclVat;

    /// <summary>The job total if this extra quote is approved (none for the original estimate).</summary>
    public static decimal? Running(Model m) => m.RevisionNo == 0 ? null : m.RunningInclVat;

    /// <summary>One priced line of an issued estimate, as printed.</summary>
    public sealed record Line(
        int LineNo, Guid LineKey, string ItemCode, string Description, decimal Qty, string Uom,
        decimal Rate, decimal DiscPct, decimal DiscAmt, string TaxCode, decimal? VatRate,
        decimal Taxable, decimal VatAmt, decimal LineTotal,
        string? ItemType = null, string? ItemGroupCode = null, string? ItemGarageJson = null);

    /// <summary>The issued revision, shaped the way the print reads it.</summary>
    public sealed record Model(
        Guid RevisionId, int RevisionNo, Guid JobId, string JobDocNo, string JobStatus, int JobAmendSeq,
        string DocNoDisplay, string IssuedDate, string? ValidUntil, string? Reason,
        string Currency, decimal FxRate, decimal TotalTaxable, decimal TotalVat, decimal TotalInclVat,
        decimal PriorApprovedInclVat, decimal RunningInclVat,
        Guid? AssetId, string? Plate, string? MakeModel, string? Vin,
        Guid? PartyId, string? PartyCode, string? PartyName, string? PartyNameAr, string? PartyTrn,
        string? PartyLegalName, string? PartyAddress, string? PartyPhone,
        int Decimals, IReadOnlyList<Line> Lines,
        string? SalesmanCode = null, string? SalesmanName = null, string? VehicleName = null,
        ProofInfo? Proof = null, string? LpoNo = null, string? LpoDate = null, string? ManualRef = null)
    {
        /// <summary>Printed notes: the revision reason plus the approval line in both languages, if any.</summary>
        public string? PrintNotes
        {
            get
            {
                // Blank parts are skipped, so an approval with no reason prints just the English
                // and Arabic proof lines joined by " · ". When there is neither a reason nor a
                // proof, the notes are null.
                var terms = string.Join(" · ", new[] { Reason, Proof?.LineEn, Proof?.LineAr }.Where(s => !string.IsNullOrWhiteSpace(s)));
                return terms.Length > 0 ? terms : null;
            }
        }

        /// <summary>
        /// Delegates to the static helper, so the record's title always matches the one used in
        /// share subjects.
        /// </summary>
        public string TitleEn => GarageEstimatePrint.TitleEn(RevisionNo);
        public string TitleAr => GarageEstimatePrint.TitleAr(RevisionNo);
        /// <summary>
        /// The revision number follows an "S", so revision 0 gives "S0" and revision 3 gives "S3".
        /// </summary>
        public string RevisionLabel => $"S{RevisionNo}";
        public string? VehicleDisplay
        {
            get
            {
                // Plate and make/model are joined with " · ". Either one alone prints without a
                // separator, and when both are blank the result is null.
                var parts = string.Join(" · ", new[] { Plate, MakeModel }.Where(s => !string.IsNullOrWhiteSpace(s)));
                return parts.Length > 0 ? parts : null;
            }
        }
    }

    /// <summary>The signed proof, ready for the printed band: the picture data URI is PNG-only (or null) — verbatim HTML stays out by construction.</summary>
    public sealed record ProofInfo(string Kind, string Channel, string Approver, DateTimeOffset DecidedAt, string? SignatureDataUri)
    {
        /// <summary>
        /// An unknown or null channel yields an empty phrase. Line later collapses the double space
        /// this leaves.
        /// </summary>
        private string Way(bool ar) => Channel switch
        {
            "PHONE" => ar ? "عبر الهاتف" : "by phone",
            "WHATSAPP" => ar ? "عبر واتساب" : "on WhatsApp",
            "IN_PERSON" => ar ? "حضورياً" : "in person",
            _ => "",
        };

        /// <summary>
        /// Builds one approval sentence in the requested language, then appends the approver and
        /// the UTC decision time.
        /// </summary>
        private string Line(bool ar)
        {
            var way = Way(ar);
            // SIGNATURE and LINK have fixed wording with no channel. CODE, CODE_PHOTO and PHOTO
            // put the channel phrase in the middle. Any other kind is shown as recorded only.
            var what = Kind switch
            {
                "SIGNATURE" => ar ? "موافقة: وقّع العميل على الجهاز اللوحي" : "Approved: customer signed on the tablet",
                "LINK" => ar ? "موافقة: العميل وافق بنفسه عبر الرابط" : "Approved: customer approved himself via link",
                "CODE" => $"{(ar ? "موافقة" : "Approved")} {way} {(ar ? "برمز" : "with code")}",
                "CODE_PHOTO" => $"{(ar ? "موافقة" : "Approved")} {way} {(ar ? "برمز وصورة" : "with code and photo")}",
                "PHOTO" => $"{(ar ? "موافقة" : "Approved")} {way} {(ar ? "بصورة" : "with photo")}",
                _ => $"{(ar ? "موافقة" : "Approved")} {way} ({(ar ? "تسجيل فقط" : "recorded only")})",
            };
            // The single Replace pass closes the gap left by an empty channel. With no channel,
            // "Approved  with code" becomes "Approved with code". The time is printed in UTC as
            // yyyy-MM-dd HH:mm.
            return $"{what.Replace("  ", " ")} · {Approver} · {DecidedAt.UtcDateTime:yyyy-MM-dd HH:mm} UTC";
        }

        public string LineEn => Line(false);
        public string LineAr => Line(true);
    }

    /// <summary>
    /// Receives the approval query by alias name. Decision and Basis default to empty strings so
    /// the proof reader never gets null for them.
    /// </summary>
    private sealed class ProofRow
    {
        public string? Note { get; set; }
        public string? Channel { get; set; }
        public string? Approver { get; set; }
        public DateTimeOffset DecidedAt { get; set; }
        public string Decision { get; set; } = "";
        public string Basis { get; set; } = "";
        public Guid? EvidenceId { get; set; }
    }

    /// <summary>
    /// Holds one header query row, with each property named after its SQL alias. The nullable
    /// members are the ones that can come from LEFT JOINs or nullable columns.
    /// </summary>
    private sealed class HeadRow
    {
        public Guid Id { get; set; }
        public int RevisionNo { get; set; }
        public Guid JobId { get; set; }
        public string JobDocNo { get; set; } = "";
        public string JobStatus { get; set; } = "";
        public int JobAmendSeq { get; set; }
        public string IssuedDate { get; set; } = "";
        public string? ValidUntil { get; set; }
        public string? Reason { get; set; }
        public string Currency { get; set; } = "";
        public decimal FxRate { get; set; }
        public decimal TotalTaxable { get; set; }
        public decimal TotalVat { get; set; }
        public decimal TotalInclVat { get; set; }
        public decimal PriorApprovedInclVat { get; set; }
        public decimal RunningInclVat { get; set; }
        public Guid? AssetId { get; set; }
        public string? Plate { get; set; }
        public string? Make { get; set; }
        public string? VehicleModel { get; set; }
        public short? ModelYear { get; set; }
        public string? Colour { get; set; }
        public string? Vin { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string? PartyNameAr { get; set; }
        public string? PartyTrn { get; set; }
        public string? PartyLegalName { get; set; }
        public string? PartyAddress { get; set; }
        public string? PartyMobile { get; set; }
        public string? PartyPhoneRaw { get; set; }
        public string? CompanyCountry { get; set; }
        public int? Decimals { get; set; }
        public string? SalesmanCode { get; set; }
        public string? SalesmanName { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? ManualRef { get; set; }
    }

    /// <summary>
    /// Holds one line query row. The COALESCEd columns are non-nullable strings, and the item
    /// lookup fields are nullable because the item join may miss.
    /// </summary>
    private sealed class LineRow
    {
        public Guid LineKey { get; set; }
        public string ItemCode { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public string Uom { get; set; } = "";
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public decimal DiscAmt { get; set; }
        public string TaxCode { get; set; } = "";
        public decimal? VatRate { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatAmt { get; set; }
        public decimal LineTotal { get; set; }
        public string? ItemType { get; set; }
        public string? ItemGroupCode { get; set; }
        public string? ItemGarageJson { get; set; }
    }

    /// <summary>
    /// Holds the currency naming columns for the amount in words. SubunitRatio is checked for a
    /// positive value before it is used.
    /// </summary>
    private sealed class CurrencyWordsRow
    {
        public string? UnitName { get; set; }
        public string? UnitNamePlural { get; set; }
        public string? UnitNameAr { get; set; }
        public string? SubunitName { get; set; }
        public string? SubunitNamePlural { get; set; }
        public string? SubunitNameAr { get; set; }
        public int SubunitRatio { get; set; }
    }

    /// <summary>The exact template object model (payload.doc / .vehicle / .estimate + totals).</summary>
    public static async Task<TemplateData?> BuildPayloadAsync(
        NpgsqlConnection conn, Guid companyId, Guid revisionId,
        CancellationToken ct, bool includeImages = true, string? lang = null)
    {
        // The revision is loaded again from its id, so a revision that is not found or belongs to
        // another company yields null before any payload work.
        var m = await LoadAsync(conn, companyId, revisionId, ct);
        if (m is null) return null;

        // The job's own payload supplies every key that this method does not override. If it
        // cannot be built, there is no estimate payload either.
        var fallback = await TemplatePayload.BuildAsync(conn, companyId, m.JobId, ct, includeImages, false, lang);
        if (fallback is null) return null;
        // The money decimals come from the job payload's doc.decimals and are used only for the
        // vatDisplay strings below.
        int dp = TemplateData.MoneyDecimalsOf(fallback.Resolve("doc.decimals"));

        // The root and the doc map are copied before any changes, so the job payload's own
        // top-level and doc dictionaries are left as they were.
        var root = new Dictionary<string, object?>(fallback.Root, StringComparer.Ordinal);
        // Estimate number, dates, notes and titles come from the revision. Job-level fields that
        // do not apply to an estimate are blanked so the template prints nothing for them: payment
        // terms, warehouse, supply date and source references.
        var doc = new Dictionary<string, object?>((IReadOnlyDictionary<string, object?>)root["doc"]!, StringComparer.Ordinal)
        {
            ["docNo"] = m.DocNoDisplay,
            ["date"] = m.IssuedDate,
            ["validUntil"] = m.ValidUntil ?? "",
            ["notes"] = m.PrintNotes ?? "",
            ["revisionLabel"] = m.RevisionLabel,
            ["revisionTitle"] = m.TitleEn,
            ["revisionTitleAr"] = m.TitleAr,
            ["paymentTermCode"] = "", ["paymentTermName"] = "", ["paymentTerm"] = "",
            ["paymentTermsDays"] = 0, ["dueDate"] = null,
            ["warehouse"] = "", ["location"] = "", ["supplyDate"] = null,
            ["paymentSummary"] = "", ["discountSummary"] = "", ["deliveryRefs"] = "", ["sourceRefs"] = "",
        };
        root["doc"] = doc;
        // The job's vehicle map is copied when present. Otherwise an empty vehicle map is used,
        // and in both cases the four keys below are overwritten from the model.
        var vehicle = root.TryGetValue("vehicle", out var vh) && vh is IReadOnlyDictionary<string, object?> vd
            ? new Dictionary<string, object?>(vd, StringComparer.Ordinal) : GarageVehiclePrint.Empty();
        vehicle["plate"] = m.Plate ?? "";
        vehicle["makeModel"] = m.MakeModel ?? "";
        vehicle["vin"] = m.Vin ?? "";
        vehicle["display"] = m.VehicleDisplay ?? "";
        root["vehicle"] = vehicle;
        // Prior and running totals are null for the original estimate. The signature URI is
        // included only when includeImages is set, and is empty otherwise.
        root["estimate"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["priorApprovedInclVat"] = Prior(m),
            ["runningInclVat"] = Running(m),
            ["approvalSignature"] = includeImages ? m.Proof?.SignatureDataUri ?? "" : "",
        };
        var currencyWords = await CurrencyWordsAsync(conn, m.Currency, ct);
        var wordsStyle = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
        // All totals come from the stored revision header and are never re-summed from lines.
        // Subtotal and taxable are both TotalTaxable, discount and rounding are 0, and the grand
        // total is TotalInclVat.
        root["totals"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["subtotal"] = m.TotalTaxable,
            ["discount"] = 0m,
            ["taxable"] = m.TotalTaxable,
            ["vatTotal"] = m.TotalVat,
            ["rounding"] = 0m,
            ["grandTotal"] = m.TotalInclVat,
            ["amountInWordsEn"] = AmountInWords.English(m.TotalInclVat, currencyWords, wordsStyle),
            ["amountInWordsAr"] = AmountInWords.Arabic(m.TotalInclVat, currencyWords),
        };
        // Approval decisions for the whole job are keyed by line key. ToDictionary requires each
        // line key to appear only once.
        var states = (await Domain.Garage.ServiceApprovalReader.LoadAsync(conn, null, companyId, m.JobId, ct))
            .ToDictionary(s => s.Line.LineKey, s => s.Decision);
        // Each line is classified once, in the same order as m.Lines, so kinds[i] belongs to the
        // i-th line.
        var kinds = m.Lines
            .Select(l => Domain.Garage.GarageLineKinds.Classify(Domain.Garage.GarageLineKinds.FactsOf(
                l.ItemType, l.ItemCode, l.ItemGroupCode, l.Uom, l.ItemGarageJson)))
            .ToList();
        // The index moves forward only inside the sectionNo entry. The kind, section and sectionNo
        // entries of one row therefore all read the same kind, because the initializer runs its
        // entries in order. For the first line, all three read kinds[0], and then the index
        // becomes 1.
        int lineIndex = 0;
        var rows = m.Lines.Select(l => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["lineNo"] = l.LineNo,
            ["itemCode"] = l.ItemCode,
            ["description"] = l.Description,
            ["qty"] = l.Qty,
            ["uom"] = l.Uom,
            ["rate"] = l.Rate,
            ["discPct"] = l.DiscPct,
            ["discAmt"] = l.DiscAmt,
            ["kind"] = Domain.Garage.GarageLineKinds.Key(kinds[lineIndex]),
            ["section"] = Domain.Garage.GarageLineKinds.Label(kinds[lineIndex]),
            ["sectionNo"] = Domain.Garage.GarageLineKinds.Order(kinds[lineIndex++]),
            ["qtyUom"] = GarageSectionsPayload.QtyUom(l.Qty, l.Uom),
            ["approval"] = ApprovalWords(states.TryGetValue(l.LineKey, out var d) ? d : null),
            ["discountRuleId"] = null, ["discountRuleCode"] = null,
            ["discountRuleName"] = null, ["discountDetailId"] = null, ["discountReason"] = null,
            ["taxCode"] = l.TaxCode,
            ["vatRate"] = l.VatRate,
            ["vatPct"] = l.VatRate is { } v ? v.ToString("0.##", CultureInfo.InvariantCulture) + "%" : "",
            ["taxable"] = l.Taxable,
            ["vatAmt"] = l.VatAmt,
            ["lineTotal"] = l.LineTotal,
            ["codeDesc"] = string.IsNullOrWhiteSpace(l.ItemCode)
                ? l.Description : l.ItemCode + "  —  " + l.Description,
            ["vatDisplay"] = l.VatRate is { } vr && vr > 0m
                ? $"{l.VatAmt.ToString("N" + dp)} ({l.VatRate:0.##}%)" : l.VatAmt.ToString("N" + dp),
            ["sourceDocNo"] = null, ["sourceDocType"] = null, ["sourceDocDate"] = null,
            ["sourceLineNo"] = null, ["sourceLpoNo"] = null, ["sourceLpoDate"] = null, ["sourceLocation"] = null,
            ["warehouseCode"] = "", ["rackCode"] = "", ["batchNo"] = "", ["expiryDate"] = null,
            ["serialNos"] = "", ["rcmCategoryCode"] = "", ["rcmTaxableValue"] = null,
            ["rcmStatement"] = "", ["rcmStatementAr"] = "",
        }).ToList();
        // One row is built per tax code and rate pair, ordered by tax code. The same VAT sum is
        // written under both "vat" and "vatAmt" so templates can use either key. Total is taxable
        // plus VAT for that group.
        var vatSummary = m.Lines
            .GroupBy(l => new { l.TaxCode, l.VatRate })
            .OrderBy(g => g.Key.TaxCode)
            .Select(g => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["taxCode"] = g.Key.TaxCode,
                ["vatRate"] = g.Key.VatRate,
                ["taxable"] = g.Sum(x => x.Taxable),
                ["vat"] = g.Sum(x => x.VatAmt),
                ["vatAmt"] = g.Sum(x => x.VatAmt),
                ["total"] = g.Sum(x => x.Taxable + x.VatAmt),
            })
            .ToList();

        // These named lists feed the template's repeating blocks. Payments are always empty for an
        // estimate, and sections are built from the same kinds used for the rows.
        var context = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>(StringComparer.Ordinal)
        {
            ["lines[]"] = rows,
            ["payments[]"] = new List<IReadOnlyDictionary<string, object?>>(),
            ["vatSummary[]"] = vatSummary,
            ["sections[]"] = GarageSectionsPayload.Rows(m.Lines.Select((l, i) => (kinds[i], l.Taxable, l.VatAmt, l.LineTotal))),
        };
        // The line rows are passed both as the main rows and under "lines[]" in the context.
        return new TemplateData(root, rows, context);
    }

    /// <summary>
    /// APPROVED and DIRECT print the same words. Every other value, null included, prints as
    /// Withdrawn.
    /// </summary>
    internal static string? ApprovalWords(string? decision) => decision switch
    {
        "APPROVED" or "DIRECT" => "Approved · موافق",
        "DECLINED" => "Declined · مرفوض",
        "PENDING" => "Not approved · لم يُعتمد",
        _ => "Withdrawn · مسحوب",
    };

    /// <summary>Photo-sheet bridge: map the estimate to the shape <see cref="PhotoSheet"/> already
    /// consumes (DocDetailDto + lines + vehicle + extras) — one print route, just a foreign source.</summary>
    public static async Task<Talroria.Contracts.DocDetailDto?> ToPrintDocAsync(
        NpgsqlConnection conn, Guid companyId, Model m, CancellationToken ct)
    {
        // The amounts in words are computed the same way as in BuildPayloadAsync, so both print
        // routes show the same text.
        var currencyWords = await CurrencyWordsAsync(conn, m.Currency, ct);
        var wordsStyle = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
        // Each line keeps its line key, taxable amount and VAT rate. Positional fields that have
        // no estimate meaning are null, false or 0.
        var lines = m.Lines.Select(l => new Talroria.Contracts.DocLineDto(
            l.LineNo, NullIfBlank(l.ItemCode), l.Description, l.Qty, NullIfBlank(l.Uom), l.Rate,
            l.DiscPct, l.DiscAmt, NullIfBlank(l.TaxCode), l.VatAmt, l.LineTotal, null, null, null, 0m, null, null,
            null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, l.Taxable, l.VatRate, null,
            null, null, null, null, null, 0m, 0m, null, null, null, null, (Guid?)l.LineKey,
            null, null, null, null)).ToList();
        // The DTO's id is the revision id and its type is the JCE profile. Discount and rounding
        // are 0, the totals are the stored revision totals, and the job id, job number and asset
        // id are carried as references.
        return new Talroria.Contracts.DocDetailDto(
            m.RevisionId, m.DocNoDisplay, ProfileType, m.IssuedDate, m.JobStatus, m.JobAmendSeq,
            m.PartyId, m.PartyCode, m.PartyName, m.Currency, m.TotalTaxable, 0m,
            m.TotalTaxable, m.TotalVat, 0m, m.TotalInclVat,
            m.JobId, m.LpoNo, m.LpoDate, null, lines, new List<Talroria.Contracts.DocPaymentDto>(),
            null, false, null, null, m.PartyTrn, m.PartyNameAr, m.PartyAddress, m.PartyLegalName,
            m.PrintNotes, null, null, m.FxRate, Domain.AmountInWords.English(m.TotalInclVat, currencyWords, wordsStyle),
            Domain.AmountInWords.Arabic(m.TotalInclVat, currencyWords), null, 0, null, null, null,
            m.SalesmanCode, m.SalesmanName, null, null, null, null,
            null, null, null, null, null,
            m.AssetId, m.JobId, m.JobDocNo, null, false, null, null, null,
            null, null, 0m, null, null, 0m, 0m, m.ManualRef);
    }

    /// <summary>
    /// Carries the estimate-only fields that the document DTO has no slot for. Prior and running
    /// follow the same original-versus-extra rule.
    /// </summary>
    public static Talroria.Contracts.EstimatePrintExtrasDto ToExtras(Model m) =>
        new(m.RevisionLabel, m.TitleEn, m.TitleAr, m.ValidUntil, m.Plate, m.MakeModel, m.Vin,
            m.VehicleDisplay, Prior(m), Running(m), m.Proof?.SignatureDataUri);

    /// <summary>Vehicle/line text for a share message: no newlines, no markdown markers, one space
    /// between words, bounded length and count — user text can never shape the message template.</summary>
    internal static string Plain(string? text, int max)
    {
        // Runs of whitespace collapse to one space. Leading whitespace is dropped because a space
        // is pending only once text exists, and trailing whitespace is dropped because a pending
        // space is never written at the end.
        var sb = new StringBuilder();
        bool pendingSpace = false;
        foreach (var ch in text ?? "")
        {
            if (char.IsWhiteSpace(ch)) { pendingSpace = sb.Length > 0; continue; }
            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            // A list like "  a   *b*  " becomes "a ×b×".
            sb.Append(ch switch
            {
                // Collapse WhatsApp/Markdown markers into plain characters.
                '*' => '×', '_' => '-', '~' => '-', '`' => '\'', _ => ch,
            });
        }
        var flat = sb.ToString();
        // When the text is too long, max−1 characters are kept, or one fewer if that cut would
        // split a surrogate pair. The result is then trimmed and an ellipsis added, so it never
        // exceeds max. With max 5, "abcdefg" gives "abcd…". max must be at least 2 for the index
        // check.
        return flat.Length <= max ? flat : flat[..(char.IsHighSurrogate(flat[max - 2]) ? max - 2 : max - 1)].TrimEnd() + "…";
    }

    /// <summary>The WhatsApp share message (plain text; images only in the attached PDF).
    /// Lines are list entries — never plain prose — so they survive newline normalization intact;
    /// the total is the estimate's.
    /// Long estimates are CONDENSED: the first items, a count of the rest, and a PDF pointer.</summary>
    public static (string Subject, string Message) ShareMessage(Model m, bool arabic)
    {
        // Amounts use the currency's decimals and the invariant culture, so the message reads the
        // same on any server.
        var mask = TemplateData.MoneyMask(m.Decimals);
        string Amount(decimal v) => $"{m.Currency} {v.ToString(mask, CultureInfo.InvariantCulture)}";

        // With 23 lines, the first 20 are listed and hidden is 3.
        var shown = m.Lines.Take(MaxMessageItems).ToList();
        int hidden = m.Lines.Count - shown.Count;
        // Reply-native: every line begins "N. ", so replying with a number or "YES" parses
        // unambiguously; the wording is localized, the format is not.
        string Item(Line l) => $"{l.LineNo}. {Plain(l.Description, 80)} — {Amount(l.LineTotal)}";
        var items = shown.Select(Item);
        // The plate is capped at MaxMessageItems characters, which is 20.
        var plate = m.Plate is null ? "" : " (" + Plain(m.Plate, MaxMessageItems) + ")";

        if (arabic)
        {
            // The Arabic greeting prefers the Arabic party name and falls back to the English
            // name. With neither, it uses the bare greeting.
            var greet = NullIfBlank(m.PartyNameAr) is { } ar ? Plain(ar, 60)
                : (NullIfBlank(m.PartyName) is { } en ? Plain(en, 60) : null);
            // The subject and the intro both switch on the revision number, so revision 0 reads as
            // the cost estimate and any later revision as an extra quote.
            var subject = m.RevisionNo == 0 ? $"تقدير التكلفة {m.DocNoDisplay}" : $"عرض سعر إضافي {m.DocNoDisplay}";
            var what = m.RevisionNo == 0 ? "هذا تقدير التكلفة" : "هذا عرض سعر إضافي";
            var vehicle = m.VehicleName is null ? $"لسيارتك{plate}" : $"لسيارتك {Plain(m.VehicleName, 60)}{plate}";
            var msg = new List<string>
            {
                greet is null ? "مرحباً،" : $"مرحباً {greet}،",
                $"{what} {vehicle}:",
            };
            msg.AddRange(items);
            // The count of hidden items points the customer to the PDF for the full list.
            if (hidden > 0) msg.Add($"… وبنود أخرى: {hidden} (التفاصيل في ملف PDF)");
            // The total is the stored TotalInclVat, not a sum of the listed items, so it stays
            // right when items are hidden.
            msg.Add($"الإجمالي: {Amount(m.TotalInclVat)} شامل الضريبة");
            msg.Add("للموافقة على الكل ردّ بكلمة «نعم»، أو أخبرنا بالبنود التي تريد تنفيذها.");
            msg.Add($"المرجع: {m.DocNoDisplay}");
            return (subject, string.Join("\n", msg));
        }

        // The English greeting uses only the party's English name.
        var greetEn = NullIfBlank(m.PartyName) is { } en2 ? Plain(en2, 60) : null;
        var subjectEn = m.RevisionNo == 0 ? $"Estimate {m.DocNoDisplay}" : $"Extra quote {m.DocNoDisplay}";
        var intro = m.RevisionNo == 0 ? "here is the estimate" : "here is an extra quote";
        // Without a vehicle name, the text falls back to "your car" plus the plate, if there is
        // one.
        var vehicleEn = m.VehicleName is null ? $"your car{plate}" : $"your {Plain(m.VehicleName, 60)}{plate}";
        var msgEn = new List<string>
        {
            greetEn is null ? "Hello," : $"Hello {greetEn},",
            $"{intro} for {vehicleEn}:",
        };
        msgEn.AddRange(items);
        // One hidden item uses the singular wording. Two or more use the count with "items".
        if (hidden > 0) msgEn.Add(hidden == 1 ? "… and 1 more item (see the PDF)" : $"… and {hidden} more items (see the PDF)");
        msgEn.Add($"Total: {Amount(m.TotalInclVat)} (incl. VAT)");
        msgEn.Add("Reply YES to approve all, or tell us which items to do.");
        msgEn.Add($"Ref: {m.DocNoDisplay}");
        // Lines are joined with bare newlines, and each item line already starts with its number.
        return (subjectEn, string.Join("\n", msgEn));
    }

    /// <summary>Render the issued estimate — template engine first, SimplePdf fallback. Never throws for print alone.</summary>
    public static Task<byte[]> RenderPdfAsync(
        NpgsqlConnection conn, Guid companyId, Model m, CancellationToken ct)
        => RenderPdfAsync(conn, companyId, m, new GarageDocPrint.Request(null, null, null, null), ct);

    /// <summary>
    /// The template path is tried first, and anything thrown while building, resolving, parsing or
    /// rendering falls through to the plain-text page. A null payload or a blank layout also falls
    /// through.
    /// </summary>
    public static async Task<byte[]> RenderPdfAsync(
        NpgsqlConnection conn, Guid companyId, Model m, GarageDocPrint.Request print, CancellationToken ct)
    {
        try
        {
            // The requested print language is passed through to the job payload builder.
            var data = await BuildPayloadAsync(conn, companyId, m.RevisionId, ct, lang: print.Lang);
            if (data is not null)
            {
                // The built payload is the default. If the resolver returns its own data, that
                // data is rendered instead.
                var resolved = await GarageDocPrint.ResolveAsync(conn, companyId, ProfileType, print, ct: ct, defaultPayload: data);
                if (!string.IsNullOrWhiteSpace(resolved.Layout))
                {
                    // The parsed layout is disposed only after the awaited render finishes.
                    using var layout = System.Text.Json.JsonDocument.Parse(resolved.Layout!);
                    return await TemplatePdf.RenderAsync(layout.RootElement, resolved.Data ?? data, ct);
                }
            }
        }
        catch (Exception)
        {
            // Unusable template — degrade to the plain-text page below; printing never hard-fails.
        }

        // A missing company row gives an empty name before it is cleaned, and a null cleaned name
        // also becomes empty.
        const string nameSql = "SELECT name FROM company WHERE id = @CompanyId";
        var companyName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            nameSql, new { CompanyId = companyId }, cancellationToken: ct)) ?? "";
        companyName = (await Api.Garage.GarageCompanyTaxApi.CleanIdentityAsync(conn, companyId, companyName, null, null, ct)).Name ?? "";
        return SimplePdf.BuildTextPage(TextPage(m, companyName));
    }

    /// <summary>
    /// A default template wins first. Between equal defaults, a company-specific template beats a
    /// shared one (NULLS LAST), and then the name decides. The result is null when no JCE template
    /// exists.
    /// </summary>
    internal static async Task<Guid?> TemplateIdAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        const string sql = @"SELECT id FROM print_template
WHERE kind = 'DOCUMENT' AND doc_type = 'JCE' AND NOT is_deleted
  AND (company_id = @CompanyId OR company_id IS NULL)
ORDER BY is_default DESC, company_id NULLS LAST, name
LIMIT 1";
        return await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct));
    }

    /// <summary>Stored file name ("Estimate-26SJC-0002.pdf"), filesystem-safe.</summary>
    public static string PdfFileName(Model m) =>
        "Estimate-" + System.Text.RegularExpressions.Regex.Replace(m.DocNoDisplay, @"[^A-Za-z0-9_-]+", "-").Trim('-') + ".pdf";

    /// <summary>The plain-text page body — one row per line (no guessing around SimplePdf's one-line writer).</summary>
    public static List<string> TextPage(Model m, string companyName)
    {
        // Amounts use the currency's decimals in the invariant culture, and quantities print with
        // at most two decimals.
        var mask = TemplateData.MoneyMask(m.Decimals);
        string A(decimal v) => v.ToString(mask, CultureInfo.InvariantCulture);

        // The header holds the company, title, number, dates and customer. Valid-until and vehicle
        // are appended only when present.
        var rows = new List<string>
        {
            companyName,
            $"ESTIMATE - {m.TitleEn}",
            $"Estimate: {m.DocNoDisplay}",
            $"Date: {m.IssuedDate}" + (m.ValidUntil is null ? "" : $"   Valid until: {m.ValidUntil}"),
            $"Customer: {m.PartyName}" + (m.VehicleDisplay is null ? "" : $"   Vehicle: {m.VehicleDisplay}"),
            "",
        };
        // The totals come before the lines. Prior and running totals are added only for extra
        // quotes, because both helpers return null for revision 0.
        rows.Add($"Total {m.Currency}: {A(m.TotalInclVat)}");
        rows.Add($"Taxable {m.Currency}: {A(m.TotalTaxable)}   VAT {m.Currency}: {A(m.TotalVat)}");
        if (Prior(m) is { } prior) rows.Add($"Approved before {m.Currency}: {A(prior)}");
        if (Running(m) is { } running) rows.Add($"Job total if approved {m.Currency}: {A(running)}");
        rows.Add("");
        // Each line prints as "N. code description qty uom x rate = total". An empty item code
        // leaves a double space.
        rows.AddRange(m.Lines.Select(l =>
            $"{l.LineNo}. {l.ItemCode} {l.Description} {l.Qty.ToString("0.##", CultureInfo.InvariantCulture)} {l.Uom} x {A(l.Rate)} = {A(l.LineTotal)}"));
        rows.Add("");
        // The fixed footer marks the page as an estimate and not a tax invoice.
        rows.Add("This is an estimate, not a tax invoice.");
        return rows;
    }

    /// <summary>Currency unit names for the amount in words.</summary>
    private static async Task<MoneyWordsCurrency> CurrencyWordsAsync(NpgsqlConnection conn, string? currency, CancellationToken ct)
    {
        // A missing or deleted currency gives a null row, so every unit name is null and the ratio
        // falls back to 100.
        const string sql = @"SELECT unit_name AS UnitName, unit_name_plural AS UnitNamePlural, unit_name_ar AS UnitNameAr,
       subunit_name AS SubunitName, subunit_name_plural AS SubunitNamePlural,
       subunit_name_ar AS SubunitNameAr, subunit_ratio AS SubunitRatio
FROM currency WHERE code = @Code AND NOT is_deleted";
        var row = await conn.QuerySingleOrDefaultAsync<CurrencyWordsRow>(new CommandDefinition(
            sql, new { Code = currency }, cancellationToken: ct));
        // A subunit ratio of zero or less also falls back to 100. The currency code is passed on
        // even when no row was found.
        return new MoneyWordsCurrency(
            currency, row?.UnitName, row?.UnitNamePlural, row?.UnitNameAr,
            row?.SubunitName, row?.SubunitNamePlural, row?.SubunitNameAr,
            row is { SubunitRatio: > 0 } ? row.SubunitRatio : 100);
    }

    /// <summary>
    /// Non-blank text comes back trimmed, so "  AB1 " gives "AB1" and whitespace-only text gives
    /// null.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
