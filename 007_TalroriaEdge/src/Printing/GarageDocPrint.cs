using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Printing;

/// <summary>The Garage document print resolver: print profile, saved print settings, template resolution and payload
/// composed over one connection, so every print path lands on the same PDF.</summary>
public static partial class GarageDocPrint
{
    /// <summary>A print request the same way the web edge reads it: Arabic is <c>lang == "ar"</c>.</summary>
    public sealed record Request(string? Paper = null, string? Variant = null, string? Lang = null,
        Guid? TemplateId = null)
    {
        public bool Arabic => string.Equals(Lang?.Trim(), "ar", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>What the browser gets back to render: the layout to use, which template the badge names, the choice
    /// the toolbar reflects, and — when the data had to be assembled server-side — the data itself.</summary>
    public sealed record Resolved(string Layout, Guid? TemplateId, string TemplateName, string Paper, string Variant,
        bool Generated, GaragePrintSettings.Choice Choice, TemplateData? Data = null);

    /// <summary>
    /// "80 mm", "thermal", or "receipt" in a name with no " · " separator counts as a receipt
    /// template, so "Invoice · Receipt" style variant names are not taken for thermal ones.
    /// </summary>
    private static readonly Regex ThermalName = new(@"80\s*mm|thermal|^(?!.*\s·\s).*receipt",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex A5Name = new(@"\bA5\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public const string SectionsSuffix = " · Sections";

    public static PaperFormat FormatFor(string docType, string paper)
    {
        // Paper "A5" always maps to the compact format; any other value, including "80", gets A4,
        // detailed for SI and classic otherwise. Single throws if the id is missing from
        // PaperFormats.All.
        var id = paper == "A5" ? "a5-compact"
            : string.Equals(docType, "SI", StringComparison.OrdinalIgnoreCase) ? "a4-detailed" : "a4-classic";
        return PaperFormats.All.Single(f => f.Id == id);
    }

    /// <summary>Settings paths that count as blank when the document's data leaves them empty, so the layout can hide
    /// them instead of printing placeholder values.</summary>
    private static readonly string[] BlankCandidates =
    [
        "doc.supplyDate", "doc.fxNote", "doc.lpoNo", "doc.lpoDate", "doc.manualRef", "doc.paymentTermName",
        "doc.dueDate", "doc.warehouse", "doc.location", "doc.sourceRefs", "doc.deliveryRefs", "doc.validUntil",
        "doc.notes", "company.bankDetails", "vehicle.display", "vehicle.vin", "vehicle.km", "vehicle.jobNo",
        "garage.checkIn", "garage.promised", "garage.checkOut", "garage.odometerOut", "garage.fuelIn",
        "garage.fuelOut", "garage.advisor", "garage.technicians", "garage.bay", "garage.complaints",
        "garage.insuranceLine", "garage.warrantyLine", "garage.itemWarrantyLine", "garage.receivedBy",
        "company.logo", "company.nameAr", "company.address", "company.phone", "company.email", "company.website",
        "company.trn", "party.nameAr", "party.address", "party.phone", "party.email", "party.trn", "party.code",
        "party.ctTrn", "party.tradeLicence", "vehicle.plate", "vehicle.makeModel", "vehicle.driver",
        "doc.salesmanName", "doc.currency", "totals.discount", "totals.afterTaxLine", "totals.payableLine",
        "totals.settlementDiscount", "totals.settled", "totals.paid", "totals.balance", "estimate.priorApprovedInclVat",
        "estimate.runningInclVat", "insurance.excessInvoiceNo", "doc.rcmStatement", "bank.l1", "bank.l2", "bank.l3",
        "print.footerLine", "print.footerLineAr", "print.remarksEn", "print.remarksAr", "company.addressAr",
        "nextService.line", "company.headerImage", "company.footerImage", "doc.revisionTitle",
        "doc.revisionTitleAr", "doc.fxNote",
    ];

    /// <summary>
    /// Each candidate is blank when it resolves to null or whitespace text; only totals.discount
    /// also counts a decimal zero as blank. Duplicate candidate paths collapse in the set.
    /// </summary>
    public static IReadOnlySet<string> BlankPaths(TemplateData data)
        => BlankCandidates.Where(path =>
            data.Resolve(path) is null or "" || (data.Resolve(path) is string s && string.IsNullOrWhiteSpace(s))
            || (path == "totals.discount" && data.Resolve(path) is decimal d && d == 0m))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Facts are measured against the same format the layout will use, so the paper must match
    /// choice.Paper after the thermal fallback.
    /// </summary>
    private static GarageStandardLayout.PrintFacts? FactsFor(TemplateData? data, string docType,
        GaragePrintSettings.Choice choice)
        => data is null ? null : GarageStandardLayout.Measure(data, FormatFor(docType, choice.Paper), choice);

    /// <summary>Reads the company's print profile, applies it to the data, resolves the layout and, for generated
    /// layouts, applies the company's brand theme.</summary>
    public static async Task<Resolved> ResolveAsync(NpgsqlConnection conn, Guid companyId, string docType,
        Request req, Guid? preferredTemplateId, CancellationToken ct, TemplateData? data = null)
    {
        var printProfile = await GaragePrintProfile.ReadAsync(conn, null, companyId, ct);
        // The profile is applied before resolution so blank paths and measured facts reflect the
        // profile's values, not the raw payload.
        if (data != null)
            data = GaragePrintProfile.Apply(data, printProfile, docType);
        var resolved = await ResolveInnerAsync(conn, companyId, docType, req, preferredTemplateId, ct, data, printProfile);
        // Only generated layouts get the brand theme; saved templates are returned as stored.
        if (resolved.Generated)
        {
            resolved = resolved with { Layout = await BrandTheme.ApplyAsync(conn, companyId, resolved.Layout, true, ct) };
        }
        // Data is always set from this method, overriding anything the inner resolver put there;
        // with no data passed it stays null.
        return resolved with { Data = data };
    }

    private static async Task<Resolved> ResolveInnerAsync(NpgsqlConnection conn, Guid companyId, string docType,
        Request req, Guid? preferredTemplateId, CancellationToken ct, TemplateData? data,
        Talroria.Contracts.GaragePrintProfileDto printProfile)
    {
        // An unknown document type prints with the SI profile.
        var profile = DocProfiles.For(docType) ?? DocProfiles.For("SI")!;
        var saved = await GaragePrintSettings.ReadAsync(conn, null, companyId, ct);
        var choice = GaragePrintSettings.Effective(saved, GaragePrintSettings.FamilyOfDocType(docType),
            req.Paper, req.Variant, profile.IsTaxInvoice, docType);

        // The profile's terms for this family, when any are set, replace the choice's terms.
        var term = printProfile.Texts.TryGetValue(GaragePrintProfile.FamilyOfDocType(docType), out var texts) ? texts : null;
        // Terms from the profile replace both languages together when either is set, so an
        // English-only profile text clears the Arabic terms instead of keeping the saved ones.
        choice = choice with
        {
            Profile = printProfile,
            TermsEn = term is { TermsEn.Length: > 0 } || term is { TermsAr.Length: > 0 } ? term.TermsEn : choice.TermsEn,
            TermsAr = term is { TermsEn.Length: > 0 } || term is { TermsAr.Length: > 0 } ? term.TermsAr : choice.TermsAr,
        };

        // The blank set is measured once per request.
        var blank = data is null ? null : BlankPaths(data);

        // A saved template the user picked always wins
        if (req.TemplateId is { } id)
        {
            // A picked id that is missing, deleted, of another type or another company's yields
            // null and falls through to the normal rules.
            var row = await RowAsync(conn, companyId, docType, id, ct);
            if (row != null)
                return new(row.Layout, row.Id, row.Name, choice.Paper, choice.Variant, false, choice);
        }

        // Thermal paper: the receipt template answers regardless of the saved choice
        if (choice.Paper == "80")
        {
            var rows = await RowsAsync(conn, companyId, docType, ct);
            // Sorting on HasValue descending puts the company's own rows (true) before built-in rows (false),
            // so a company receipt template wins over a built-in one.
            var receipt = rows.Where(r => ThermalName.IsMatch(r.Name)).OrderByDescending(r => r.CompanyId.HasValue).FirstOrDefault();
            if (receipt != null)
                return new(receipt.Layout, receipt.Id, receipt.Name, choice.Paper, choice.Variant, false, choice);
            // From here on the request is treated as A4, so the preferred, company and generated
            // steps below never see paper "80".
            choice = choice with { Paper = "A4" };   // no receipt template → fall back to A4
        }

        // The preferred template: the built-in insurance invoice is generated from the choice; any other template
        // answers only for the A4 summary.
        if (preferredTemplateId is { } preferred)
        {
            var row = await RowAsync(conn, companyId, docType, preferred, ct);
            if (row != null)
            {
                // Only the built-in row with exactly this name is generated from the choice; a
                // company copy with the same name falls through to the summary rule below.
                if (row.CompanyId is null && row.Name == "Tax Invoice — Insurance (A4)")
                    return new(TemplateFactory.BuildInsuranceInvoice(choice with { Blank = blank, Facts = FactsFor(data, docType, choice) },
                        choice.Paper == "A5" ? "a5-compact" : "a4-classic"), row.Id, row.Name, choice.Paper, choice.Variant, Generated: true, choice);
                if (choice.Variant == "summary" && choice.Paper == "A4")
                    return new(row.Layout, row.Id, row.Name, choice.Paper, choice.Variant, false, choice);
            }
        }

        // The company's own A5 / default template, unless it is just the stock generator output
        if (choice.Variant == "summary")
        {
            var rows = await RowsAsync(conn, companyId, docType, ct);
            // The A5 branch picks by an "A5" word in the name; the A4 branch picks the company's
            // default row. Built-in rows are never taken here because CompanyId must equal the
            // company.
            var stock = choice.Paper == "A5"
                ? rows.FirstOrDefault(r => r.CompanyId == companyId && A5Name.IsMatch(r.Name) && !IsStock(profile, choice, r.Layout))
                : rows.FirstOrDefault(r => r.CompanyId == companyId && r.IsDefault && !IsStock(profile, choice, r.Layout));
            if (stock != null)
                return new(stock.Layout, stock.Id, stock.Name, choice.Paper, choice.Variant, false, choice);
        }

        var format = FormatFor(docType, choice.Paper);
        // The " · Sections" suffix marks the detailed variant in the badge name; the generated
        // result has no template id.
        var name = TemplateFactory.NameFor(profile, format) + (choice.Variant == "detailed" ? SectionsSuffix : "");
        // Blank paths and facts are passed only to generated layouts; saved templates get the
        // choice without them.
        var layout = TemplateFactory.Build(profile, format, choice with { Blank = blank, Facts = FactsFor(data, docType, choice) });
        return new(layout, null, name, choice.Paper, choice.Variant, true, choice);
    }

    /// <summary>Is this layout the stock generator output (A4 or A5) for the document type? (Then it's not treated as
    /// the company's customized template and the render falls through to the generator.)</summary>
    private static bool IsStock(DocProfile profile, GaragePrintSettings.Choice choice, string layoutJson)
    {
        try
        {
            // The comparison uses the stock choice, not the request's choice, so a template saved
            // from the stock generator still matches after the user changes settings.
            var reference = GaragePrintSettings.StockChoice(profile.DocType, profile.IsTaxInvoice);
            foreach (var paper in new[] { "A4", "A5" })
            {
                var format = FormatFor(profile.DocType, paper);
                var stock = TemplateFactory.Build(profile, format, reference);
                // Comparing parsed JSON trees, not raw text, makes key order and whitespace
                // irrelevant; a layout that fails to parse lands in the catch and counts as
                // customized.
                if (JsonNode.DeepEquals(JsonNode.Parse(stock), JsonNode.Parse(layoutJson)))
                    return true;
            }
            return false;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Reads one document template by id, either the company's own or a built-in one, for this document
    /// type.</summary>
    private static async Task<TemplateRow?> RowAsync(NpgsqlConnection conn, Guid companyId, string docType, Guid id,
        CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<TemplateRow>(new CommandDefinition(
            "SELECT id AS Id, company_id AS CompanyId, name AS Name, is_default AS IsDefault, layout::text AS Layout\r\n" +
            "FROM print_template\r\nWHERE id = @Id AND kind = 'DOCUMENT' AND doc_type = @DocType AND NOT is_deleted\r\n" +
            "  AND (company_id = @CompanyId OR company_id IS NULL)", new { Id = id, DocType = docType, CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Company rows come before built-in ones (NULLS LAST), then by name, so FirstOrDefault scans
    /// prefer company templates.
    /// </summary>
    private static async Task<List<TemplateRow>> RowsAsync(NpgsqlConnection conn, Guid companyId, string docType, CancellationToken ct)
        => [.. await conn.QueryAsync<TemplateRow>(new CommandDefinition(
            "SELECT id AS Id, company_id AS CompanyId, name AS Name, is_default AS IsDefault, layout::text AS Layout\r\n" +
            "FROM print_template\r\nWHERE kind = 'DOCUMENT' AND doc_type = @DocType AND NOT is_deleted AND (company_id = @CompanyId OR company_id IS NULL)\r\nORDER BY company_id NULLS LAST, name",
            new { DocType = docType, CompanyId = companyId }, cancellationToken: ct))];

    private sealed class TemplateRow
    {
        public Guid Id { get; set; }
        public Guid? CompanyId { get; set; }
        public bool IsDefault { get; set; }
        public string Name { get; set; } = "";
        public string Layout { get; set; } = "{}";
    }
}
