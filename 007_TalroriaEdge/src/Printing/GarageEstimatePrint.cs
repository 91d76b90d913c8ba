/*
 * Builds print output for a garage estimate. The estimate is either a saved revision (LoadAsync,
 * keyed by revision id) or a job's draft estimate (LoadDraftAsync, keyed by job id), and both are
 * mapped into the one Model record. BuildPayloadAsync and BuildDraftPayloadAsync start from the
 * job's TemplatePayload and override its doc, vehicle, estimate, totals and table entries, so a
 * print template shows the estimate instead of the job card. RenderPdfAsync tries that template
 * first and uses the plain lines from TextPage whenever the payload, the template lookup or the
 * rendering fails. ShareMessage and Plain turn the same Model into a capped, plain-text customer
 * message, while ToPrintDocAsync and ToExtras map it to display DTOs.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>Wedge 2 — loads an estimate *revision* & renders it on the garage's <c>print_template</c>
/// via the estimate template's <c>doc</c> block (<c>docNo</c> = <c>&lt;etNo&gt;-S&lt;rev&gt;</c>, <c>title</c> =
/// "Original estimate"/"Extra quote &lt;n&gt;") — with the same SimplePdf fallback. PDF name
/// <c>Estimate-&lt;docNo&gt;.pdf</c>.</summary>
public static class GarageEstimatePrint
{
    /// <summary>
    /// Document type code used to resolve the print template through GarageDocPrint and as the
    /// profile type of the DocDetailDto. It matches the doc_type filter in TemplateIdAsync.
    /// </summary>
    public const string ProfileType = "JCE";
    /// <summary>Hard ceiling for ONE WhatsApp message — our own clamp, independent of provider config.
    /// When an estimate has more lines than this, the message lists the first 20 and points at the PDF.</summary>
    public const int MaxMessageItems = 20;

    /// <summary>English title of an estimate revision: rev 0 → "Original estimate", rev ≥ 1 → "Extra quote &lt;n&gt;".</summary>
    public static string TitleEn(int revisionNo) => revisionNo == 0 ? "Original estimate" : $"Extra quote {revisionNo}";

    /// <summary>Arabic title of an estimate revision: rev 0 → "تقدير التكلفة الأصلي", rev ≥ 1 → "عرض سعر إضافي &lt;n&gt;".</summary>
    public static string TitleAr(int revisionNo) => revisionNo == 0 ? "تقدير التكلفة الأصلي" : $"عرض سعر إضافي {revisionNo}";

    /// <summary>Number-assignment B — titles of a DRAFT (a plain <c>ESTIMATE</c> doc): its own number, no revision
    /// suffix. Bilingual, consistent with <see cref="TitleEn"/>/<see cref="TitleAr"/>.</summary>
    public static string DraftTitleEn(string estNo) => "Estimate " + estNo;
    /// <summary>Arabic title of a DRAFT estimate.</summary>
    public static string DraftTitleAr(string estNo) => "تقدير التكلفة " + estNo;

    /// <summary>One doc_note line: «Ref. estimate &lt;doc no&gt;» — the estimate the job card was made
    /// from (links a Job Card back to its estimate). Null when the job card has no estimate.</summary>
    public static string? EstRefLine(string? estNo) => estNo == null ? null : "Ref. estimate " + estNo;

    /// <summary>The full estimate-revision details for printing (<c>revisionId</c> + firm). Null if not found.</summary>
    public static async Task<Model?> LoadAsync(NpgsqlConnection conn, Guid companyId, Guid revisionId, CancellationToken ct)
    {
        // The head row must match both the revision id and the company id and must not be
        // soft-deleted. A revision of another company, or a deleted one, therefore comes back as
        // null.
        var head = await conn.QuerySingleOrDefaultAsync<HeadRow>(new CommandDefinition(
            HeadSql,
            new { RevisionId = revisionId, CompanyId = companyId },
            flags: CommandFlags.Buffered, cancellationToken: ct));
        // When the revision is missing nothing else is queried, and the caller gets null meaning
        // "not found".
        if (head == null) return null;

        // Lines are read in rl.line_no order without soft-deleted rows. Item type, group code and
        // garage JSON come from a LEFT JOIN on the item code within the company, so a line whose
        // code matches no live item keeps those three as null.
        var lineRows = await conn.QueryAsync<LineRow>(new CommandDefinition(
            LinesSql,
            new { RevisionId = revisionId, CompanyId = companyId },
            flags: CommandFlags.Buffered, cancellationToken: ct));
        // LineNo is renumbered from the query order, not copied from the stored line_no. Stored
        // numbers 2, 5 and 7 print as 1, 2 and 3, so the printed numbering has no gaps after
        // deletions.
        var lines = lineRows.AsList().Select((l, i) => new Line(
            i + 1, l.LineKey, l.ItemCode, l.Description, l.Qty, l.Uom, l.Rate, l.DiscPct, l.DiscAmt,
            l.TaxCode, l.VatRate, l.Taxable, l.VatAmt, l.LineTotal,
            l.ItemType, l.ItemGroupCode, l.ItemGarageJson)).ToList();

        // proof of approval — the latest APPROVED decision of this revision; a picture only for a
        // signature/link proof.
        ProofInfo? proof = null;
        // Only the newest non-deleted APPROVED decision (latest recorded_at, LIMIT 1) counts. A
        // revision with only declined or pending decisions prints without any approval lines.
        var pr = await conn.QueryFirstOrDefaultAsync<ProofRow>(new CommandDefinition(
            """
            SELECT a.note AS Note, a.channel AS Channel, a.approver_name AS Approver, a.decided_at AS DecidedAt,
                   a.decision AS Decision, a.basis AS Basis, a.evidence_attachment_id AS EvidenceId
            FROM garage_line_approval a
            WHERE a.revision_id = @RevisionId AND a.decision = 'APPROVED' AND NOT a.is_deleted
            ORDER BY a.recorded_at DESC LIMIT 1
            """,
            new { RevisionId = revisionId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // With no approval row, proof stays null, and PrintNotes, approvalSignature and ToExtras
        // all leave the proof out.
        if (pr != null)
        {
            // GarageApprovalProof.Read interprets note, channel, decision and basis. Only the
            // proof kind is kept here, and it chooses the wording in ProofInfo.Line.
            var (_, kind) = GarageApprovalProof.Read(pr.Note, pr.Channel, pr.Decision, pr.Basis);
            string? picture = null;
            // A stored picture is looked up only for SIGNATURE or LINK proofs that carry an
            // evidence attachment id. Other kinds never embed an image, even when evidence exists.
            if ((kind == "SIGNATURE" || kind == "LINK") && pr.EvidenceId is { } evId)
            {
                // A deleted or missing attachment yields null bytes, and the proof then prints as
                // text only.
                var bytes = await conn.ExecuteScalarAsync<byte[]?>(new CommandDefinition(
                    "SELECT bytes FROM doc_attachment WHERE id = @Id AND NOT is_deleted",
                    new { Id = evId }, flags: CommandFlags.Buffered, cancellationToken: ct));
                // The bytes are embedded only when they are a PNG of at most 600,000 bytes;
                // anything else leaves picture null instead of failing the print. The data URI
                // built here is what templates receive as approvalSignature.
                if (bytes != null && GarageAttachmentStore.IsPng(bytes) && bytes.Length <= 600_000)
                    picture = "data:image/png;base64," + Convert.ToBase64String(bytes);
            }
            // A channel that matches none of the known values gives an empty "way" word in
            // ProofInfo, and a missing approver name becomes an empty string.
            proof = new ProofInfo(kind, pr.Channel!, pr.Approver ?? "", pr.DecidedAt, picture);
        }

        // The vehicle name joins make, model, year and colour, skipping blanks and trimming each
        // part. Make "Toyota", model "Camry", year 2019 and no colour give "Toyota Camry 2019".
        // The year uses the invariant culture, so the current culture cannot change it.
        var details = new[] { head.Make, head.VehicleModel, head.ModelYear?.ToString(CultureInfo.InvariantCulture), head.Colour }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim());
        // An all-blank vehicle gives an empty string here, which the Model call below turns into a
        // null VehicleName.
        var vehicleName = string.Join(" ", details);

        // The arguments are positional and must follow the Model record's order. DocNoDisplay
        // comes from GarageEstimatesApi.DocNoDisplay(job number, revision number), MakeModel is
        // make plus model only (e.g. "Toyota Camry"), and Decimals defaults to 2 when the currency
        // row is missing. EstNo is null, so TitleEn, TitleAr and RevisionLabel follow RevisionNo.
        return new Model(
            head.Id, head.RevisionNo, head.JobId, head.JobDocNo, head.JobStatus, head.JobAmendSeq,
            GarageEstimatesApi.DocNoDisplay(head.JobDocNo, head.RevisionNo), head.IssuedDate, head.ValidUntil, NullIfBlank(head.Reason),
            head.Currency, head.FxRate, head.TotalTaxable, head.TotalVat, head.TotalInclVat,
            head.PriorApprovedInclVat, head.RunningInclVat,
            head.AssetId, NullIfBlank(head.Plate), vehicleName.Length > 0 ? vehicleName : null, NullIfBlank(head.Vin),
            head.PartyId, head.PartyCode, head.PartyName, head.PartyNameAr, head.PartyTrn, head.PartyLegalName, head.PartyAddress,
            GaragePhone.Preferred(head.PartyMobile, head.PartyPhoneRaw, GaragePhone.DialCodeFor(head.CompanyCountry)),
            MoneyMath.NormalizeDecimals(head.Decimals ?? 2), lines.AsReadOnly(),
            head.SalesmanCode, head.SalesmanName, NullIfBlank(string.Join(" ", new[] { head.Make, head.VehicleModel }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()))),
            proof, head.LpoNo, head.LpoDate, head.ManualRef, EstNo: null, EstRef: head.EstRef,
            GarageEstimateText.FromJson(head.EstimateText));
    }

    // ---------- a DRAFT estimate (an `ESTIMATE` `doc` row — number-assignment B) ->
    // the same Model the revision pipeline renders, so the one shared layout prints it. ----------

    /// <summary>A DRAFT estimate's details for printing — the job-card spine (vehicle + link) + the
    /// <c>garage_job_estimate</c> row. Its totals are derived from the LIVE revision builder, so the print
    /// can't drift from the editor. A draft row SURVIVES its "convert" so ITS number can
    /// always be printed — null once the draft is deleted. <b>NO STOCK I/O</b>.</summary>
    public static async Task<Model?> LoadDraftAsync(NpgsqlConnection conn, Guid companyId, Guid jobId, CancellationToken ct)
    {
        // filter on «this job HAS a draft estimate», NOT on status=ESTIMATE.
        var head = await conn.QuerySingleOrDefaultAsync<DraftHeadRow>(new CommandDefinition(
            DraftHeadSql,
            new { JobId = jobId, CompanyId = companyId },
            flags: CommandFlags.Buffered, cancellationToken: ct));
        // Returns null when the job has no live estimate row or the job doc itself is deleted.
        // QuerySingleOrDefault expects at most one live estimate row per job.
        if (head == null) return null;

        // Line states come from the job's current approval data, so a draft print shows the job's
        // lines as they are now rather than a saved snapshot.
        var states = await ServiceApprovalReader.LoadAsync(conn, null, companyId, jobId, ct);
        // Only job-card lines go into the builder. Its totals are used instead of the job doc's
        // stored totals, so the printed draft adds up the same way the editor does.
        var rev = EstimateRevisionBuilder.Build(states.Where(st => st.IsJobCardLine).ToList(), null);
        // LineNo is again renumbered from 1. A null item code, uom or tax code becomes an empty
        // string, matching the revision path. VatRate is always null, so a draft line carries no
        // rate of its own.
        var lines = rev.Lines.Select((l, i) => new Line(
            i + 1, l.State.Line.LineKey, l.State.Line.ItemCode ?? "", l.State.Line.DisplayDescription,
            l.State.Line.Qty, l.State.Line.UomCode ?? "", l.State.Line.Rate, l.State.Line.DiscPct, l.State.Line.DiscAmt,
            l.State.Line.TaxCode ?? "", null, l.Taxable, l.State.Line.VatAmt, l.State.Line.LineTotal,
            l.State.Line.ItemType, l.State.Line.ItemGroupCode, l.State.Line.ItemGarageJson)).ToList();

        // Same vehicle-name rule as LoadAsync; keep the two in step so drafts and revisions
        // describe the car identically.
        var details = new[] { head.Make, head.VehicleModel, head.ModelYear?.ToString(CultureInfo.InvariantCulture), head.Colour }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim());
        var vehicleName = string.Join(" ", details);

        // A draft is shaped as revision 0 with amend sequence 0, so Prior and Running return null,
        // and ValidUntil, Reason, PartyAddress and Proof are null. Both DocNoDisplay and EstNo
        // hold the estimate's own number, so the titles read "Estimate <no>" and RevisionLabel is
        // that number instead of "S0".
        return new Model(
            head.EstimateId, 0, jobId, head.JobDocNo, head.JobStatus, 0,
            head.EstNo, head.DocDate, null, null,
            head.Currency, head.FxRate, rev.TotalTaxable, rev.TotalVat, rev.TotalInclVat,
            PriorApprovedInclVat: decimal.Zero, RunningInclVat: rev.TotalInclVat,
            head.AssetId, NullIfBlank(head.Plate), vehicleName.Length > 0 ? vehicleName : null, NullIfBlank(head.Vin),
            head.PartyId, head.PartyCode, head.PartyName, head.PartyNameAr, head.PartyTrn, head.PartyLegalName, null,
            GaragePhone.Preferred(head.PartyMobile, head.PartyPhoneRaw, GaragePhone.DialCodeFor(head.CompanyCountry)),
            MoneyMath.NormalizeDecimals(head.Decimals ?? 2), lines.AsReadOnly(),
            head.SalesmanCode, head.SalesmanName, NullIfBlank(string.Join(" ", new[] { head.Make, head.VehicleModel }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()))),
            null, head.LpoNo, head.LpoDate, head.ManualRef, EstNo: head.EstNo, EstRef: null,
            await GarageEstimateText.EffectiveAsync(conn, null, companyId, jobId, ct));
    }

    /// <summary>A DRAFT estimate's print data: <see cref="TemplatePayload"/> of the JOB (vehicle +
    /// <c>lines[]</c>) — with <c>doc.docNo</c> replaced by the ESTIMATE's own number
    /// and the <c>R&lt;n&gt;</c> revision block dropped (a draft estimate is not a revision).
    /// Null when there is no estimate. <b>NO STOCK I/O</b>.</summary>
    public static async Task<TemplateData?> BuildDraftPayloadAsync(NpgsqlConnection conn, Guid companyId, Guid jobId, string estNo,
        CancellationToken ct, bool includeImages = true, bool maskAmounts = false, string? lang = null)
    {
        // The job's full template payload is the base; if it cannot be built (null), there is no
        // draft payload either.
        var job = await TemplatePayload.BuildAsync(conn, companyId, jobId, ct, includeImages, maskAmounts, lang);
        if (job == null) return null;
        // Root and doc are copied into new dictionaries before they change, so the job payload's
        // own dictionaries stay untouched. The copies are shallow, so any nested object not
        // replaced here is still shared with the job payload.
        var root = new Dictionary<string, object?>(job.Root, StringComparer.Ordinal);
        // The cast requires root["doc"] to exist as a read-only dictionary. The initializer
        // overwrites the number, titles and status, and blanks every invoice-only field the job
        // payload had filled.
        var doc = new Dictionary<string, object?>((IReadOnlyDictionary<string, object?>)root["doc"]!, StringComparer.Ordinal)
        {
            ["docNo"] = estNo,
            ["revisionLabel"] = estNo,
            ["revisionTitle"] = DraftTitleEn(estNo),
            ["revisionTitleAr"] = DraftTitleAr(estNo),
            ["status"] = "ESTIMATE",
            // payment schedule is an invoice concept — an estimate is a quote, not a sales doc.
            ["paymentTermCode"] = "", ["paymentTermName"] = "", ["paymentTerm"] = "", ["paymentTermsDays"] = 0,
            ["dueDate"] = null, ["warehouse"] = "", ["location"] = "", ["supplyDate"] = null, ["paymentSummary"] = "", ["discountSummary"] = "", ["deliveryRefs"] = "", ["sourceRefs"] = ""
        };
        root["doc"] = doc;
        // The vehicle block is rewritten only when it is present as a read-only dictionary;
        // otherwise the job's value stays. BuildPayloadAsync differs here: it uses an empty
        // vehicle instead.
        if (root.TryGetValue("vehicle", out var v) && v is IReadOnlyDictionary<string, object?> ve)
        {
            var nv = new Dictionary<string, object?>(ve, StringComparer.Ordinal);
            // {{vehicle.jobNo}} is the number the firm HANDS the car by — while the draft is the job's
            // estimate, that's THIS estimate's number (rows outlive convert, so it stays right afterwards).
            nv["jobNo"] = estNo;
            root["vehicle"] = nv;
        }
        // approval status — the draft isn't approved.
        root["estimate"] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["priorApprovedInclVat"] = null, ["runningInclVat"] = null, ["approvalSignature"] = "" };
        // The table map is copied so the estimate text rows can be added without changing
        // job.Tables.
        var tables = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>(job.Tables, StringComparer.Ordinal);
        // The text is the job's effective estimate text. When that is null, AddText adds nothing
        // and estimateText.* stays absent from the payload.
        AddText(root, tables, await GarageEstimateText.EffectiveAsync(conn, null, companyId, jobId, ct));
        // job.Lines is reused unchanged, so a draft prints the job's own line rows.
        return new TemplateData(root, job.Lines, tables);
    }

    /// <summary>Publish the editable text fields the estimate/job-card builder left OUT at
    /// <c>estimateText.*</c> (+ the per-line <c>estIntro/estScope/estTerms[].text</c> tables), so an input
    /// template can put them into a field with the ALREADY-resolved text → rendered like any other text.</summary>
    public static void AddText(IDictionary<string, object?> root, IDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>> tables,
        GarageEstimateText.Values? text)
    {
        // With no text there is no estimateText block and no text tables, and existing keys are
        // left as they were.
        if (text == null) return;
        // The flags are published as the words "Yes" and "No" rather than as booleans.
        static string YesNo(bool on) => on ? "Yes" : "No";
        // Missing strings become "", so a template field bound to them renders blank rather than
        // null.
        root["estimateText"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["attention"] = text.AttentionLine ?? "",
            ["introduction"] = text.Introduction ?? "",
            ["scopeOfWork"] = text.ScopeOfWork ?? "",
            ["terms"] = text.Terms ?? "",
            ["showStamp"] = YesNo(text.ShowStamp),
            ["showSignature"] = YesNo(text.ShowSignature),
            ["showCustomerSignature"] = YesNo(text.ShowCustomerSignature)
        };
        // Each paragraph becomes repeater rows through TextRows. Assigning by key replaces any
        // rows the base payload already held under the same name.
        tables["estIntro[]"] = TextRows(text.Introduction);
        tables["estScope[]"] = TextRows(text.ScopeOfWork);
        tables["estTerms[]"] = TextRows(text.Terms);
    }

    /// <summary>Prior approved gross — only for a revision (a formal estimate row is 0 / none).</summary>
    public static decimal? Prior(Model m) => m.RevisionNo == 0 ? null : m.PriorApprovedInclVat;

    /// <summary>"If approved" total — only for a revision.</summary>
    public static decimal? Running(Model m) => m.RevisionNo == 0 ? null : m.RunningInclVat;

    /// <summary>The estimate <c>doc</c> block (<c>revisionLabel</c>/<c>revisionTitle</c> …) + signatures. Null if not found.</summary>
    public static async Task<TemplateData?> BuildPayloadAsync(NpgsqlConnection conn, Guid companyId, Guid revisionId,
        CancellationToken ct, bool includeImages = true, string? lang = null)
    {
        // Returns null when the revision is not found for this company.
        var m = await LoadAsync(conn, companyId, revisionId, ct);
        if (m == null) return null;
        // The job payload supplies everything the estimate does not override; this also returns
        // null when that payload cannot be built.
        var data = await TemplatePayload.BuildAsync(conn, companyId, m.JobId, ct, includeImages, lang: lang);
        if (data == null) return null;
        // Decimal places are taken from the job payload's doc.decimals and drive the "N" format of
        // vatDisplay below.
        var dp = TemplateData.MoneyDecimalsOf(data.Resolve("doc.decimals"));
        var root = new Dictionary<string, object?>(data.Root, StringComparer.Ordinal);
        // Same copy-and-override pattern as the draft path, but the values come from the revision
        // Model: its issue date, validity, notes (estimate reference, reason, approval lines) and
        // revision titles.
        var doc = new Dictionary<string, object?>((IReadOnlyDictionary<string, object?>)root["doc"]!, StringComparer.Ordinal)
        {
            ["docNo"] = m.DocNoDisplay,                  // "<etNo>-S<rev>"
            ["date"] = m.IssuedDate,
            ["validUntil"] = m.ValidUntil ?? "",
            ["notes"] = m.PrintNotes ?? "",
            ["revisionLabel"] = m.RevisionLabel,         // raw: "S<n>"
            ["revisionTitle"] = m.TitleEn,               // "Original estimate" / "Extra quote N"
            ["revisionTitleAr"] = m.TitleAr,
            // payment schedule is an invoice concept — a cost/payment estimate is a quote, not a sales doc.
            ["paymentTermCode"] = "", ["paymentTermName"] = "", ["paymentTerm"] = "", ["paymentTermsDays"] = 0,
            ["dueDate"] = null, ["warehouse"] = "", ["location"] = "", ["supplyDate"] = null, ["paymentSummary"] = "", ["discountSummary"] = "", ["deliveryRefs"] = "", ["sourceRefs"] = ""
        };
        root["doc"] = doc;
        // A missing or differently typed vehicle block is replaced by GarageVehiclePrint.Empty(),
        // so the four fields set below always exist.
        var nv = root.TryGetValue("vehicle", out var v) && v is IReadOnlyDictionary<string, object?> ve
            ? new Dictionary<string, object?>(ve, StringComparer.Ordinal)
            : GarageVehiclePrint.Empty();
        // Null model values become "" so template fields never receive null.
        nv["plate"] = m.Plate ?? "";
        nv["makeModel"] = m.MakeModel ?? "";
        nv["vin"] = m.Vin ?? "";
        nv["display"] = m.VehicleDisplay ?? "";
        root["vehicle"] = nv;
        // Prior and Running are null for revision 0. The signature image is blank when images are
        // excluded, even if a proof picture exists.
        root["estimate"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["priorApprovedInclVat"] = Prior(m),
            ["runningInclVat"] = Running(m),
            ["approvalSignature"] = includeImages ? m.Proof?.SignatureDataUri ?? "" : ""
        };
        // Currency names for the amount in words; CurrencyWordsAsync supplies defaults when the
        // currency row is missing.
        var moneyWords = await CurrencyWordsAsync(conn, m.Currency, ct);
        var wordsStyle = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
        // The totals block is replaced wholesale. Subtotal and taxable both equal the revision's
        // taxable total, discount and rounding are fixed at zero, and both word forms spell the
        // VAT-inclusive grand total.
        root["totals"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["subtotal"] = m.TotalTaxable,
            ["discount"] = decimal.Zero,
            ["taxable"] = m.TotalTaxable,
            ["vatTotal"] = m.TotalVat,
            ["rounding"] = decimal.Zero,
            ["grandTotal"] = m.TotalInclVat,
            ["amountInWordsEn"] = AmountInWords.English(m.TotalInclVat, moneyWords, wordsStyle),
            ["amountInWordsAr"] = AmountInWords.Arabic(m.TotalInclVat, moneyWords)
        };
        // doc_line sections — the same kinds and section rows as GarageSectionsPayload.
        var states = await Talroria.Edge.Domain.Garage.ServiceApprovalReader.LoadAsync(conn, null, companyId, m.JobId, ct);
        // Decisions are keyed by line key, so each key may appear only once among the states or
        // ToDictionary throws. A line with no matching state gets null and prints as withdrawn.
        var decisionByKey = states.ToDictionary(s => s.Line.LineKey, s => s.Decision);
        // Produces one kind per line, in the same order as m.Lines, with addedAtBilling passed as false.
        // The list is indexed in parallel below and again for sections[].
        var kinds = m.Lines.Select(l => GarageLineKinds.Classify(GarageLineKinds.FactsOf(
            l.ItemType, l.ItemCode, l.ItemGroupCode, l.Uom, l.ItemGarageJson,
            addedAtBilling: false))).ToList();
        // Shared counter into kinds: kind and section read kinds[lineIndex], and sectionNo reads
        // it and then advances it. This depends on the initializer running in written order and on
        // ToList enumerating the lines exactly once.
        int lineIndex = 0;
        var linesOut = m.Lines.Select(l =>
        {
            return (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                // vatPct prints a rate of 5 as "5%", 5.5 as "5.5%", and "" with no rate. codeDesc
                // gives "OF-1  —  Oil filter", or just the description when the code is blank.
                // vatDisplay with VAT 5.25 at 5% and 2 decimals gives "5.25 (5%)" in the current
                // culture's number format, and drops the rate when it is zero or missing.
                ["lineNo"] = l.LineNo,
                ["itemCode"] = l.ItemCode,
                ["description"] = l.Description,
                ["qty"] = l.Qty,
                ["uom"] = l.Uom,
                ["rate"] = l.Rate,
                ["discPct"] = l.DiscPct,
                ["discAmt"] = l.DiscAmt,
                ["kind"] = GarageLineKinds.Key(kinds[lineIndex]),
                ["section"] = GarageLineKinds.Label(kinds[lineIndex]),
                ["sectionNo"] = GarageLineKinds.Order(kinds[lineIndex++]),
                // qty × uom in the ONE field.
                ["qtyUom"] = GarageSectionsPayload.QtyUom(l.Qty, l.Uom),
                ["approval"] = ApprovalWords(decisionByKey.TryGetValue(l.LineKey, out var dsx) ? dsx : null),
                ["discountRuleId"] = null,
                ["discountRuleCode"] = null,
                ["discountRuleName"] = null,
                ["discountDetailId"] = null,
                ["discountReason"] = null,
                ["taxCode"] = l.TaxCode,
                ["vatRate"] = l.VatRate,
                ["vatPct"] = l.VatRate is { } vr ? vr.ToString("0.##", CultureInfo.InvariantCulture) + "%" : "",
                ["taxable"] = l.Taxable,
                ["vatAmt"] = l.VatAmt,
                ["lineTotal"] = l.LineTotal,
                ["codeDesc"] = string.IsNullOrWhiteSpace(l.ItemCode) ? l.Description : l.ItemCode + "  —  " + l.Description,
                ["vatDisplay"] = l.VatRate is { } vat && vat > 0 ? $"{l.VatAmt.ToString("N" + dp)} ({l.VatRate:0.##}%)" : l.VatAmt.ToString("N" + dp),
                // doc_line-only columns — blank for an estimate line.
                ["sourceDocNo"] = null, ["sourceDocType"] = null, ["sourceDocDate"] = null,
                ["sourceLineNo"] = null, ["sourceLpoNo"] = null, ["sourceLpoDate"] = null,
                ["sourceLocation"] = null,
                ["warehouseCode"] = "", ["rackCode"] = "", ["batchNo"] = "", ["expiryDate"] = null,
                ["serialNos"] = "", ["rcmCategoryCode"] = "", ["rcmTaxableValue"] = null,
                ["rcmStatement"] = "", ["rcmStatementAr"] = ""
            };
        }).ToList();
        // One VAT summary row per (tax code, rate) pair, ordered by tax code. Two lines under one
        // code at 5%, with taxable 100 and 200 and VAT 5 and 10, give taxable 300, VAT 15 and
        // total 315. vat and vatAmt carry the same sum under two names.
        var vatRows = m.Lines.GroupBy(l => new { l.TaxCode, l.VatRate }).OrderBy(g => g.Key.TaxCode);
        var vatOut = vatRows.Select(g =>
        {
            return (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["taxCode"] = g.Key.TaxCode,
                ["vatRate"] = g.Key.VatRate,
                ["taxable"] = g.Sum(x => x.Taxable),
                ["vat"] = g.Sum(x => x.VatAmt),
                ["vatAmt"] = g.Sum(x => x.VatAmt),
                ["total"] = g.Sum(x => x.Taxable + x.VatAmt)
            };
        }).ToList();
        // payments[] is empty because an estimate takes no payments. sections[] subtotals lines by
        // kind, pairing each line with kinds[i] at the same index.
        var sections = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>(StringComparer.Ordinal)
        {
            ["lines[]"] = linesOut,
            ["payments[]"] = new List<IReadOnlyDictionary<string, object?>>(),
            ["vatSummary[]"] = vatOut,
            ["sections[]"] = GarageSectionsPayload.Rows(m.Lines.Select((l, i) => (Kind: kinds[i], l.Taxable, l.VatAmt, l.LineTotal)))
        };
        // The estimate text goes in last, beside these tables. linesOut is passed both as the
        // payload lines and as lines[].
        AddText(root, sections, m.Text);
        return new TemplateData(root, linesOut, sections);
    }

    /// <summary>The customer-direction word per decision (shown under every line — customer decides FOR
    /// the lines).</summary>
    internal static string ApprovalWords(string? decision) => decision switch
    {
        "APPROVED" or "DIRECT" => "Approved · موافق",
        "DECLINED" => "Declined · مرفوض",
        "PENDING" => "Not approved · لم يُعتمد",
        _ => "Withdrawn · مسحوب"
    };

    /// <summary>Wedge 3 — display-facing DocDetailDto (customer/vehicle/estimate display block).</summary>
    public static async Task<DocDetailDto> ToPrintDocAsync(NpgsqlConnection conn, Guid companyId, Model m, CancellationToken ct)
    {
        // Amount words use the same currency lookup and company words style as BuildPayloadAsync,
        // so both outputs spell the total the same way.
        var moneyWords = await CurrencyWordsAsync(conn, m.Currency, ct);
        var wordsStyle = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
        // DocLineDto is positional. Only number, code, description, qty, uom, rate, discounts, tax
        // code, VAT, totals, taxable, rate and line key are filled; blank codes become null and
        // every other slot is null, zero or false.
        var lines = m.Lines.Select(l => new DocLineDto(
            l.LineNo, NullIfBlank(l.ItemCode), l.Description, l.Qty, NullIfBlank(l.Uom), l.Rate, l.DiscPct, l.DiscAmt,
            NullIfBlank(l.TaxCode), l.VatAmt, l.LineTotal, null, null, null, 0, null, null, null, null, null, null,
            null, null, null, null, null, false, null, null, null, null, l.Taxable, l.VatRate, null, null, null, null, null, null,
            0, 0, null, null, null, null, l.LineKey, null, null, null, null, null, null)).ToList();
        // The revision id is used as the document id, DocNoDisplay as the number and JCE as the
        // profile type. Subtotal and taxable are both the taxable total, discount and rounding are
        // zero, and there are no payments. Arguments must follow DocDetailDto's constructor order
        // exactly.
        return new DocDetailDto(
            m.RevisionId, m.DocNoDisplay, ProfileType, m.IssuedDate, m.JobStatus, m.JobAmendSeq, m.PartyId, m.PartyCode, m.PartyName,
            m.Currency, m.TotalTaxable, 0, m.TotalTaxable, m.TotalVat, 0, m.TotalInclVat,
            m.JobId, m.LpoNo, m.LpoDate, null, lines, new List<DocPaymentDto>(),
            null, false, null,
            // estimate display block
            null, m.PartyTrn, m.PartyNameAr, m.PartyAddress, m.PartyLegalName, m.PrintNotes, null, null,
            m.FxRate, AmountInWords.English(m.TotalInclVat, moneyWords, wordsStyle), AmountInWords.Arabic(m.TotalInclVat, moneyWords), null, 0,
            null, null, null, m.SalesmanCode, m.SalesmanName,
            null, null, null, null, null, null, null, null, null,
            m.AssetId, m.JobId, m.JobDocNo, null, false, null, null, null,
            null, null, 0, null, null, 0, 0,
            m.ManualRef, null, null);
    }

    /// <summary>
    /// Prior and running totals go through Prior and Running, so an original estimate (revision 0)
    /// sends nulls for both.
    /// </summary>
    public static EstimatePrintExtrasDto ToExtras(Model m) => new(
        RevisionLabel: m.RevisionLabel, RevisionTitle: m.TitleEn, RevisionTitleAr: m.TitleAr, ValidUntil: m.ValidUntil,
        VehiclePlate: m.Plate, VehicleMakeModel: m.MakeModel, VehicleVin: m.Vin, VehicleDisplay: m.VehicleDisplay,
        PriorApprovedInclVat: Prior(m), RunningInclVat: Running(m),
        ApprovalSignature: m.Proof?.SignatureDataUri);

    // ------------------------------------------------------------------
    // Sends (Wedge 3)
    // ------------------------------------------------------------------

    /// <summary>One single-line, length-capped fragment for a notification list. Plain
    /// text only: WhatsApp emphasis delimiters (*, _, ~, `) are remapped to harmless characters
    /// so an item name can't turn a message bold, italic or monospace.</summary>
    internal static string Plain(string? text, int max)
    {
        // Builds a single-line copy: every whitespace run collapses to one space, and leading and
        // trailing whitespace is dropped.
        var sb = new StringBuilder();
        bool space = false;
        foreach (char c in text ?? "")
        {
            // A pending space is remembered only once some text exists, and written only when a
            // later non-space character arrives, so "  Brake \t pads  " becomes "Brake pads".
            if (char.IsWhiteSpace(c)) { space = sb.Length > 0; continue; }
            if (space) { sb.Append(' '); space = false; }
            // '*' maps to '×', '_' and '~' map to '-', and '`' maps to an apostrophe.
            sb.Append(c switch { '*' => '×', '_' => '-', '~' => '-', '`' => '\'', _ => c });
        }
        var one = sb.ToString();
        // Longer text keeps max − 1 characters, trims trailing spaces and appends "…", so the
        // result never exceeds max: 85 characters with max 80 give 79 plus the ellipsis. When the
        // kept part would end on the first half of a surrogate pair, one more character is dropped
        // so the pair is never split.
        return one.Length <= max ? one : one[..(char.IsHighSurrogate(one[max - 2]) ? max - 2 : max - 1)].TrimEnd() + "…";
    }

    /// <summary>The shared WhatsApp/e-mail wording (subject + body) for an estimate revision. Items are listed from
    /// the revision's own saved lines — capped at <see cref="MaxMessageItems"/>,
    /// the remainder summarised with a pointer to the PDF — so one message always fits a provider.</summary>
    public static (string Subject, string Body) ShareMessage(Model m, bool arabic)
    {
        // The money mask comes from the model's decimals. Amounts use the invariant culture and
        // are prefixed with the currency code and a space.
        var mask = TemplateData.MoneyMask(m.Decimals);
        string Money(decimal v) => m.Currency + " " + v.ToString(mask, CultureInfo.InvariantCulture);
        // At most MaxMessageItems (20) lines are listed; with 23 lines, 20 are shown and hidden is
        // 3.
        var shown = m.Lines.Take(MaxMessageItems).ToList();
        var hidden = m.Lines.Count - shown.Count;                // 0 when the whole line-driven revision fits
        // Each item shows its print number, its description cut to 80 characters, and the line
        // total.
        var itemLines = shown.Select(l => $"{l.LineNo}. {Plain(l.Description, 80)} — {Money(l.LineTotal)}");
        // When a plate is known it is appended in brackets after the vehicle text, capped at
        // MaxMessageItems characters.
        var vehicle = m.Plate == null ? "" : " (" + Plain(m.Plate, MaxMessageItems) + ")";
        // The Arabic and English bodies carry the same parts in the same order: greeting, lead
        // line, items, overflow note, total, reply instruction and reference.
        if (arabic)
        {
            // The Arabic greeting prefers the Arabic party name, then the English one, and greets
            // without a name when both are blank.
            var party    = !string.IsNullOrWhiteSpace(m.PartyNameAr) ? Plain(m.PartyNameAr, 60)
                         : string.IsNullOrWhiteSpace(m.PartyName)   ? null : Plain(m.PartyName, 60);
            // Subject and lead wording depend only on RevisionNo. Revision 0, which includes every
            // draft, reads as an estimate; later revisions read as an extra quote.
            var subjAr   = m.RevisionNo == 0 ? "تقدير التكلفة " + m.DocNoDisplay : "عرض سعر إضافي " + m.DocNoDisplay;
            var kind     = m.RevisionNo == 0 ? "هذا تقدير التكلفة" : "هذا عرض سعر إضافي";
            var veh      = m.VehicleName == null ? "لسيارتك" + vehicle : "لسيارتك " + Plain(m.VehicleName, 60) + vehicle;
            var sig      = new List<string> { party == null ? "مرحباً،" : "مرحباً " + party + "،",
                                              kind + " " + veh + ":" };
            sig.AddRange(itemLines);
            // The overflow line appears only when lines were cut.
            if (hidden > 0) sig.Add($"… وبنود أخرى: {hidden} (التفاصيل في ملف PDF)");
            sig.Add("الإجمالي: " + Money(m.TotalInclVat) + " شامل الضريبة");
            sig.Add("للموافقة على الكل ردّ بكلمة «نعم»، أو أخبرنا بالبنود التي تريد تنفيذها.");
            sig.Add("المرجع: " + m.DocNoDisplay);
            return (subjAr, string.Join("\n", sig));
        }
        // With no party name the English greeting is just "Hello,".
        var who    = string.IsNullOrWhiteSpace(m.PartyName) ? null : Plain(m.PartyName, 60);
        var subj   = m.RevisionNo == 0 ? "Estimate " + m.DocNoDisplay : "Extra quote " + m.DocNoDisplay;
        var lead2  = m.RevisionNo == 0 ? "here is the estimate" : "here is an extra quote";
        var ctx    = m.VehicleName == null ? "your car" + vehicle : "your " + Plain(m.VehicleName, 60) + vehicle;
        var lines  = new List<string> { who == null ? "Hello," : "Hello " + who + ",", lead2 + " for " + ctx + ":" };
        lines.AddRange(itemLines);
        // One hidden line gives "… and 1 more item (see the PDF)"; three give "… and 3 more items
        // (see the PDF)".
        if (hidden > 0) lines.Add(hidden == 1 ? "… and 1 more item (see the PDF)" : $"… and {hidden} more items (see the PDF)");
        lines.Add("Total: " + Money(m.TotalInclVat) + " (incl. VAT)");
        lines.Add("Reply YES to approve all, or tell us which items to do.");
        lines.Add("Ref: " + m.DocNoDisplay);
        // Lines are joined with "\n", and the body always ends with DocNoDisplay as the reference.
        return (subj, string.Join("\n", lines));
    }

    /// <summary>Render the PDF (template via TemplatePdf, SimplePdf text page as fallback).</summary>
    public static async Task<byte[]> RenderPdfAsync(NpgsqlConnection conn, Guid companyId, Model m, CancellationToken ct)
        => await RenderPdfAsync(conn, companyId, m, new GarageDocPrint.Request(), ct);

    /// <summary>
    /// Overload taking explicit print options; the shorter overload passes a request with every
    /// option null.
    /// </summary>
    public static async Task<byte[]> RenderPdfAsync(NpgsqlConnection conn, Guid companyId, Model m,
        GarageDocPrint.Request print, CancellationToken ct)
    {
        // the template first (resolved through GarageDocPrint) → rendered through TemplatePdf.
        try
        {
            // The payload is rebuilt from m.RevisionId in the requested language. When no revision
            // matches that id, data is null and the text page is used.
            var data = await BuildPayloadAsync(conn, companyId, m.RevisionId, ct, lang: print.Lang);
            if (data != null)
            {
                // Template resolution receives the built payload and may return its own data;
                // pt.Data is used when present.
                GarageDocPrint.Resolved pt =
                    await GarageDocPrint.ResolveAsync(conn, companyId, ProfileType, print, null, ct, data);
                var layout = pt.Layout;
                // A blank layout also falls through to the text page.
                if (!string.IsNullOrWhiteSpace(layout))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(layout);
                    return await TemplatePdf.RenderAsync(doc.RootElement, pt.Data ?? data, ct);
                }
            }
        }
        catch
        {
            // template lookup/rendering failed → fallback to hand-laid text PDF
        }

        // This point is reached when the payload is missing, the layout is blank, or anything
        // above threw. The text page needs only the model and the company name, and a missing
        // company row gives "".
        var companyName =
            await conn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT name FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct))
            ?? "";
        // the same cleaned company header line as the HTML preview.
        companyName = (await GarageCompanyTaxApi.CleanIdentityAsync(conn, companyId, companyName, null, null, ct)).Item1 ?? "";

        // The fallback PDF is built from the text lines of TextPage.
        return SimplePdf.BuildTextPage(TextPage(m, companyName), 15d, 11d);
    }

    /// <summary>JCE blueprint companions come from the SHARED (company_id IS NULL) row first — the built-in seed
    /// is system-shared, and the company_id = @CompanyId-only lookup missed it, so prints fell back to the
    /// hand-rolled text page (s-061). A firm overriding per-company still wins via the ORDER BY.</summary>
    internal static Task<Guid?> TemplateIdAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM print_template
            WHERE kind = 'DOCUMENT' AND doc_type = 'JCE' AND NOT is_deleted
              AND (company_id = @CompanyId OR company_id IS NULL)
            ORDER BY is_default DESC, company_id NULLS LAST, name
            LIMIT 1
            """,
            new { CompanyId = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));

    /// <summary>Download/attachment file name: <c>Estimate-&lt;docNo&gt;.pdf</c> (sanitised).</summary>
    public static string PdfFileName(Model m)
    {
        // Every run of characters other than letters, digits, '_' and '-' becomes one dash, then
        // leading and trailing dashes are trimmed: "JC/0012 S1" gives "Estimate-JC-0012-S1.pdf".
        var safe = System.Text.RegularExpressions.Regex.Replace(m.DocNoDisplay, "[^A-Za-z0-9_-]+", "-");
        return "Estimate-" + safe.Trim('-') + ".pdf";
    }

    public static List<string> TextPage(Model m, string companyName)
    {
        // Same money mask as the message but without the currency prefix; the currency code sits
        // in each label instead.
        var mask = TemplateData.MoneyMask(m.Decimals);
        string Money(decimal v) => v.ToString(mask, CultureInfo.InvariantCulture);
        var page = new List<string>();
        // Header order matters: index 0 is the company, 1 the title, 2 the number, 3 the date and
        // 4 the customer. Text sections are inserted at index 5 below.
        page.Add(companyName);
        page.Add("ESTIMATE - " + m.TitleEn);
        page.Add("Estimate: " + m.DocNoDisplay);
        // "Valid until" is appended only when set.
        page.Add("Date: " + m.IssuedDate + (m.ValidUntil == null ? "" : "   Valid until: " + m.ValidUntil));
        page.Add("Customer: " + m.PartyName + (m.VehicleDisplay == null ? "" : "   Vehicle: " + m.VehicleDisplay));
        page.Add("");
        page.Add($"Total {m.Currency}: {Money(m.TotalInclVat)}");
        page.Add($"Taxable {m.Currency}: {Money(m.TotalTaxable)}   VAT {m.Currency}: {Money(m.TotalVat)}");
        // The approved-before and if-approved lines appear only for revisions after the first,
        // because Prior and Running are null for revision 0.
        if (Prior(m) is { } prior) page.Add($"Approved before {m.Currency}: {Money(prior)}");
        if (Running(m) is { } running) page.Add($"Job total if approved {m.Currency}: {Money(running)}");
        page.Add("");
        // One line per item, with qty shown to at most two decimals: 2.5 prints "2.5" and 3 prints
        // "3".
        page.AddRange(m.Lines.Select(l => $"{l.LineNo}. {l.ItemCode} {l.Description} {l.Qty.ToString("0.##", CultureInfo.InvariantCulture)} {l.Uom} x {Money(l.Rate)} = {Money(l.LineTotal)}"));
        page.Add("");
        // editable sections, printed in place: attention + introduction go right under the customer
        // line; scope + terms paragraphs (word-wrapped to the page width) follow the lines, before the
        // footer note.
        var sections = new List<string>();
        // Attention is added whenever it is non-null, even when empty. The introduction is added
        // only when non-empty, after a blank line.
        if (m.Text?.AttentionLine is { } att) sections.Add("Attention: " + att);
        if (m.Text?.Introduction is { Length: > 0 } intro) { sections.Add(""); sections.AddRange(GarageEstimateText.PrintRows(intro, 600)); }
        // Inserting at index 5 puts attention and introduction right after the customer line and
        // before the totals. Adding header lines above would require changing this index.
        page.InsertRange(5, sections);
        // Scope and terms follow the item lines, each with a heading and a trailing blank line.
        if (m.Text?.ScopeOfWork is { Length: > 0 } scope) { page.Add("Scope of work:"); page.AddRange(GarageEstimateText.PrintRows(scope, 600)); page.Add(""); }
        if (m.Text?.Terms is { Length: > 0 } terms) { page.Add("Terms & conditions:"); page.AddRange(GarageEstimateText.PrintRows(terms, 600)); page.Add(""); }
        // This closing line always comes last.
        page.Add("This is an estimate, not a tax invoice.");
        return page;
    }

    // ------------------------------------------------------------------
    // models
    // ------------------------------------------------------------------

    public sealed record Model(
        Guid RevisionId,
        int RevisionNo,
        Guid JobId,
        string? JobDocNo,
        string? JobStatus,
        int JobAmendSeq,
        string DocNoDisplay,
        string IssuedDate,
        string? ValidUntil,
        string? Reason,
        string Currency,
        decimal FxRate,
        decimal TotalTaxable,
        decimal TotalVat,
        decimal TotalInclVat,
        decimal PriorApprovedInclVat,
        decimal RunningInclVat,
        Guid? AssetId,
        string? Plate,
        string? MakeModel,
        string? Vin,
        Guid? PartyId,
        string? PartyCode,
        string? PartyName,
        string? PartyNameAr,
        string? PartyTrn,
        string? PartyLegalName,
        string? PartyAddress,
        string? PartyPhone,
        int Decimals,
        IReadOnlyList<Line> Lines,
        string? SalesmanCode = null,
        string? SalesmanName = null,
        string? VehicleName = null,
        ProofInfo? Proof = null,
        string? LpoNo = null,
        string? LpoDate = null,
        string? ManualRef = null,
        string? EstNo = null,
        string? EstRef = null,
        GarageEstimateText.Values? Text = null)
    {
        /// <summary>The document's own doc_notes — the estimate reference, the reason and the approval
        /// proof lines, joined with « · ». Null when there are none.</summary>
        public string? PrintNotes
        {
            get
            {
                // Joins the estimate reference, reason and both proof lines with " · ", skipping
                // null or blank parts. EstRef "E-7" with reason "Extra parts" gives "Ref. estimate
                // E-7 · Extra parts".
                var s = string.Join(" · ", new[] { EstRefLine(EstRef), Reason, Proof?.LineEn, Proof?.LineAr }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                // Returns null rather than "" when there are no notes.
                return s.Length == 0 ? null : s;
            }
        }

        /// <summary>Revision title in English: "Original estimate" / "Extra quote N".</summary>
        public string TitleEn => EstNo != null ? DraftTitleEn(EstNo) : GarageEstimatePrint.TitleEn(RevisionNo);  // a DRAFT ESTIMATE names its own number
        /// <summary>Revision title in Arabic: «تقدير التكلفة الأصلي» / «عرض سعر إضافي N».</summary>
        public string TitleAr => EstNo != null ? DraftTitleAr(EstNo) : GarageEstimatePrint.TitleAr(RevisionNo);
        /// <summary>Raw revision label: "S&lt;n&gt;".</summary>
        public string RevisionLabel => EstNo ?? $"S{RevisionNo}";
        /// <summary>
        /// Joins plate and make/model with " · ", e.g. "P1 · Toyota Camry"; when both are blank the
        /// result is null.
        /// </summary>
        public string? VehicleDisplay => string.Join(" · ", new[] { Plate, MakeModel }.Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } v ? v : null;
    }

    /// <summary>
    /// The printed line shape shared by both load paths. ItemType, ItemGroupCode and ItemGarageJson
    /// feed GarageLineKinds classification and may be null.
    /// </summary>
    public sealed record Line(
        int LineNo,
        Guid LineKey,
        string? ItemCode,
        string Description,
        decimal Qty,
        string? Uom,
        decimal Rate,
        decimal DiscPct,
        decimal DiscAmt,
        string? TaxCode,
        decimal? VatRate,
        decimal Taxable,
        decimal VatAmt,
        decimal LineTotal,
        string? ItemType = null,
        string? ItemGroupCode = null,
        string? ItemGarageJson = null);

    /// <summary>Who approved a revision and how: name + channel + time, and
    /// the proof PICTURE (signature / link approval) when one exists — embedded on the print as
    /// a data: URI.</summary>
    public sealed record ProofInfo(
        string Kind,                        // GarageApprovalProof.Kind*
        string Channel,                     // PHONE / IN_PERSON / WHATSAPP
        string Approver,
        DateTimeOffset DecidedAt,
        string? SignatureDataUri)           // null = no picture stored
    {
        /// <summary>
        /// Channel word used in the proof line; any other channel, including null, gives "".
        /// </summary>
        private string ChannelWord(bool ar) => Channel switch
        {
            "PHONE" => ar ? "عبر الهاتف" : "by phone",
            "WHATSAPP" => ar ? "عبر واتساب" : "on WhatsApp",
            "IN_PERSON" => ar ? "حضورياً" : "in person",
            _ => ""
        };

        private string Line(bool ar)
        {
            var way = ChannelWord(ar);
            // Signature and link texts ignore the channel, code and photo kinds name it, and any
            // other kind reads as recorded only.
            var what = Kind switch
            {
                "SIGNATURE" => ar ? "موافقة: وقّع العميل على الجهاز اللوحي" : "Approved: customer signed on the tablet",
                "LINK" => ar ? "موافقة: العميل وافق بنفسه عبر الرابط" : "Approved: customer approved himself via link",
                "CODE" => $"{(ar ? "موافقة" : "Approved")} {way} {(ar ? "برمز" : "with code")}",
                "CODE_PHOTO" => $"{(ar ? "موافقة" : "Approved")} {way} {(ar ? "برمز وصورة" : "with code and photo")}",
                "PHOTO" => $"{(ar ? "موافقة" : "Approved")} {way} {(ar ? "بصورة" : "with photo")}",
                _ => $"{(ar ? "موافقة" : "Approved")} {way} ({(ar ? "تسجيل فقط" : "recorded only")})"
            };
            // Replacing the double space closes the gap an empty channel word leaves, e.g.
            // "Approved  with code" becomes "Approved with code". The decision time is printed in
            // UTC as yyyy-MM-dd HH:mm.
            return $"{what.Replace("  ", " ")} · {Approver} · {DecidedAt.UtcDateTime:yyyy-MM-dd HH:mm} UTC";
        }

        /// <summary>
        /// Both the English and the Arabic line go into PrintNotes.
        /// </summary>
        public string LineEn => Line(false);
        public string LineAr => Line(true);
    }

    /// <summary>
    /// Dapper target for the proof query; its column aliases must match these property names.
    /// </summary>
    private sealed class ProofRow
    {
        /// <summary>
        /// Decision and Basis default to empty strings rather than null.
        /// </summary>
        public string Decision { get; set; } = "";
        public string Basis { get; set; } = "";
        public string? Note { get; set; }
        public string? Channel { get; set; }
        public string? Approver { get; set; }
        public DateTimeOffset DecidedAt { get; set; }
        /// <summary>
        /// Null when the approval has no evidence attachment, in which case no picture is loaded.
        /// </summary>
        public Guid? EvidenceId { get; set; }
    }

    /// <summary>
    /// Dapper target for HeadSql; each property matches a column alias there.
    /// </summary>
    private sealed class HeadRow
    {
        public Guid Id { get; set; }
        public int RevisionNo { get; set; }
        public Guid JobId { get; set; }
        public string JobDocNo { get; set; } = "";
        public string JobStatus { get; set; } = "";
        public int JobAmendSeq { get; set; }
        /// <summary>
        /// IssuedDate and ValidUntil arrive as text from ::text casts and print exactly as the
        /// database renders them.
        /// </summary>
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
        /// <summary>
        /// Built in SQL from line1, city, emirate and country, skipping blanks; null when all four
        /// are blank.
        /// </summary>
        public string? PartyAddress { get; set; }
        /// <summary>
        /// Mobile and raw phone are handed to GaragePhone.Preferred together with the dial code of
        /// CompanyCountry.
        /// </summary>
        public string? PartyMobile { get; set; }
        public string? PartyPhoneRaw { get; set; }
        public string? CompanyCountry { get; set; }
        /// <summary>
        /// Null when the currency has no live row; the loader then uses 2.
        /// </summary>
        public int? Decimals { get; set; }
        public string? SalesmanCode { get; set; }
        public string? SalesmanName { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? ManualRef { get; set; }
        /// <summary>
        /// The job's estimate number when the job has a live estimate row, printed as the "Ref.
        /// estimate" note.
        /// </summary>
        public string? EstRef { get; set; }
        public string? EstimateText { get; set; }             // raw estimate_text JSON — the firm's text overrides
    }

    /// <summary>
    /// Dapper target for LinesSql; ItemCode, Uom and TaxCode are never null because the SQL
    /// coalesces them to ''.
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
        /// <summary>
        /// Null when the line's tax code id matches no tax_code row.
        /// </summary>
        public decimal? VatRate { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatAmt { get; set; }
        public decimal LineTotal { get; set; }
        public string? ItemType { get; set; }
        public string? ItemGroupCode { get; set; }
        public string? ItemGarageJson { get; set; }
    }

    /// <summary>The DRAFT-estimate head row — <c>estimate</c> = the JOB's own draft <c>doc</c> row
    /// (<c>est_no</c> = its own number), which survives «convert to Job Card».</summary>
    private sealed class DraftHeadRow
    {
        /// <summary>
        /// The draft's own number; it becomes both DocNoDisplay and EstNo in the Model.
        /// </summary>
        public string EstNo { get; set; } = "";
        public Guid EstimateId { get; set; }
        public string JobDocNo { get; set; } = "";
        public string JobStatus { get; set; } = "";
        /// <summary>
        /// The job doc date as text, printed as the draft's issue date.
        /// </summary>
        public string DocDate { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal FxRate { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal GrandTotal { get; set; }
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
    /// Dapper target for the currency-words query; any name may be null.
    /// </summary>
    private sealed class CurrencyWordsRow
    {
        public string? UnitName { get; set; }
        public string? UnitNamePlural { get; set; }
        public string? UnitNameAr { get; set; }
        public string? SubunitName { get; set; }
        public string? SubunitNamePlural { get; set; }
        public string? SubunitNameAr { get; set; }
        /// <summary>
        /// Subunits per unit; CurrencyWordsAsync replaces a value that is not positive.
        /// </summary>
        public int SubunitRatio { get; set; }
    }

    // ------------------------------------------------------------------
    // SQL
    // ------------------------------------------------------------------

    private const string HeadSql = """
        SELECT r.id AS Id, r.revision_no AS RevisionNo, r.garage_job_id AS JobId, d.doc_no AS JobDocNo,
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
               NULLIF(btrim(d.lpo_no), '') AS LpoNo, d.lpo_date::text AS LpoDate, NULLIF(btrim(d.manual_ref), '') AS ManualRef,
               (SELECT est.est_no FROM garage_job_estimate est WHERE est.garage_job_id = d.id AND NOT est.is_deleted LIMIT 1) AS EstRef,
               r.estimate_text::text AS EstimateText
        FROM garage_estimate_revision r
        JOIN doc d ON d.id = r.garage_job_id AND d.company_id = r.company_id
        JOIN company co ON co.id = r.company_id
        LEFT JOIN employee e ON e.id = d.salesman_id AND e.company_id = d.company_id AND NOT e.is_deleted
        LEFT JOIN currency cur ON cur.code = r.currency AND NOT cur.is_deleted
        LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
        LEFT JOIN party p ON p.id = d.party_id
        WHERE r.id = @RevisionId AND r.company_id = @CompanyId AND NOT r.is_deleted
        """;

    /// <summary>
    /// Items are matched by company and code among live items. Ordering by line_no fixes the order
    /// that LoadAsync renumbers from 1.
    /// </summary>
    private const string LinesSql = """
        SELECT rl.garage_line_key AS LineKey, COALESCE(rl.item_code, '') AS ItemCode, rl.description AS Description,
               rl.qty AS Qty, COALESCE(rl.uom_code, '') AS Uom, rl.rate AS Rate, rl.disc_pct AS DiscPct,
               rl.disc_amt AS DiscAmt, COALESCE(rl.tax_code, '') AS TaxCode, t.rate AS VatRate,
               rl.taxable AS Taxable, rl.vat_amt AS VatAmt, rl.line_total AS LineTotal,
               i.item_type AS ItemType, ig.code AS ItemGroupCode, (i.extra->'garage')::text AS ItemGarageJson
        FROM garage_estimate_revision_line rl
        LEFT JOIN tax_code t ON t.id = rl.tax_code_id
        LEFT JOIN item i ON i.company_id = @CompanyId AND i.code = rl.item_code AND NOT i.is_deleted
        LEFT JOIN item_group ig ON ig.id = i.group_id
        WHERE rl.revision_id = @RevisionId AND NOT rl.is_deleted
        ORDER BY rl.line_no
        """;

    /// <summary>
    /// Both the estimate row and the job doc must be live and belong to the company. Vehicle,
    /// party, salesman and currency are LEFT JOINs, so missing ones give null fields rather than
    /// losing the estimate.
    /// </summary>
    private const string DraftHeadSql = """
        SELECT e.id AS EstimateId, e.est_no AS EstNo, d.doc_no AS JobDocNo, d.status AS JobStatus, d.doc_date::text AS DocDate,
               d.currency AS Currency, COALESCE(d.fx_rate, 1) AS FxRate, d.taxable AS Taxable, d.vat_total AS VatTotal,
               d.grand_total AS GrandTotal,
               d.garage_vehicle_id AS AssetId, v.plate_display AS Plate, v.make AS Make, v.model AS VehicleModel,
               v.model_year AS ModelYear, v.colour AS Colour, v.secondary_ref AS Vin,
               p.id AS PartyId, p.code AS PartyCode, p.name AS PartyName, p.name_ar AS PartyNameAr,
               p.trn AS PartyTrn, p.legal_name AS PartyLegalName, p.mobile AS PartyMobile, p.phone AS PartyPhoneRaw,
               co.country AS CompanyCountry, cur.decimals AS Decimals, se.code AS SalesmanCode, se.name AS SalesmanName,
               NULLIF(btrim(d.lpo_no), '') AS LpoNo, d.lpo_date::text AS LpoDate, NULLIF(btrim(d.manual_ref), '') AS ManualRef
        FROM garage_job_estimate e
        JOIN doc d ON d.id = e.garage_job_id AND d.company_id = e.company_id AND NOT d.is_deleted
        JOIN company co ON co.id = e.company_id
        LEFT JOIN employee se ON se.id = d.salesman_id AND se.company_id = d.company_id AND NOT se.is_deleted
        LEFT JOIN currency cur ON cur.code = d.currency AND NOT cur.is_deleted
        LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id
        LEFT JOIN party p ON p.id = d.party_id
        WHERE e.garage_job_id = @JobId AND e.company_id = @CompanyId AND NOT e.is_deleted
        """;

    /// <summary>The currency-words (amount-in-words) source row: currency names + default ratio.</summary>
    private static async Task<MoneyWordsCurrency> CurrencyWordsAsync(NpgsqlConnection conn, string currency, CancellationToken ct)
    {
        // An unknown or deleted currency code yields no row.
        var row = await conn.QuerySingleOrDefaultAsync<CurrencyWordsRow>(new CommandDefinition(
            """
            SELECT unit_name AS UnitName, unit_name_plural AS UnitNamePlural, unit_name_ar AS UnitNameAr,
                   subunit_name AS SubunitName, subunit_name_plural AS SubunitNamePlural,
                   subunit_name_ar AS SubunitNameAr, subunit_ratio AS SubunitRatio
            FROM currency WHERE code = @Code AND NOT is_deleted
            """, new { Code = currency }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Without a row every name is null. The subunit ratio falls back to 100 when missing or
        // not positive, so an unknown code still splits amounts into hundredths.
        return new MoneyWordsCurrency(currency, row?.UnitName, row?.UnitNamePlural, row?.UnitNameAr, row?.SubunitName, row?.SubunitNamePlural, row?.SubunitNameAr, row?.SubunitRatio > 0 ? row!.SubunitRatio : 100);
    }

    // ------------------------------------------------------------------
    // helpers
    // ------------------------------------------------------------------

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>A paragraph (wrapped at 600) → the template's repeater rows (text lines, one per <c>&lt;cb:row&gt;</c>).</summary>
    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> TextRows(string? s)
        => GarageEstimateText.PrintRows(s, 600).Select(r => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.Ordinal) { ["text"] = r }).ToList();

}
