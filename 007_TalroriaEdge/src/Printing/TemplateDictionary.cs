/*
 * Builds the field catalogue a print-template designer offers, and the path sets a template is
 * checked against, from one set of private Def arrays. Sources asks SourcesCore for the fixed
 * sources of a document type or a label. Scalar, Table, ToDto and Applicable give each entry its
 * example and its applicable flag. Sources then adds the company's own item columns, document
 * fields, party fields and print texts. DocumentScalarPaths, LabelScalarPaths, RowFields,
 * IsImagePath and FormatOfPath read the same arrays once, when the class is first touched. Static
 * field initialisers run top to bottom, so a derived set or an Only list must stay below the
 * arrays it reads.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// Every field a print template may name, with plain-English labels.
///
/// Two answers must always agree, and this class is what keeps them so:
///   - <see cref="Sources"/>: the list the field picker shows, one entry per source.
///   - <see cref="DocumentScalarPaths"/>, <see cref="LabelScalarPaths"/> and
///     <see cref="RowFields"/>: the paths a template may name. They are
///     DERIVED from the same entries, so adding a field here makes it
///     printable; nothing can be printable without being offered here.
/// </summary>
public static class TemplateDictionary
{
    // Bump when a field is added, renamed or retired.
    public const int Version = 6;

    /// <summary>
    /// Prefix of the paths built for the company's own customer and supplier master fields: a field
    /// key colour becomes partyCustom.colour. Sources builds these paths on each call. They are not
    /// in DocumentScalarPaths, which holds only the fixed Def entries, so code elsewhere can only
    /// recognise them by this same prefix.
    /// </summary>
    public const string PartyCustomPrefix = "partyCustom.";
    /// <summary>
    /// Prefix of the company's print-text paths, vars.key. Sources builds one field per active text
    /// under it, on labels as well as documents. Like the other per-company paths, these never
    /// enter the fixed path sets derived at the bottom of the class.
    /// </summary>
    public const string VarsPrefix = "vars.";
    /// <summary>
    /// Prefix of the company's own item columns on the lines source. It joins the key with an
    /// underscore rather than a dot, so the column is one flat row field beside qty or rate. Its
    /// example is looked up under lines.itemCustom_X, the same source.path form ToDto uses for row
    /// examples.
    /// </summary>
    public const string ItemColumnPrefix = "itemCustom_";

    /// <summary>
    /// One catalogue entry. Path is absolute for a scalar source (doc.date) and relative to a row
    /// for a table source (qty). Only lists the document types the entry applies to, compared
    /// case-insensitively; null means every type. Needs names a profile capability that Applicable
    /// checks; null or an unlisted value means none. A non-null Format feeds PathFormats and Type
    /// image feeds ImagePaths. Element goes to the picker as the element kind: field by default,
    /// image or barcode in the entries here.
    /// </summary>
    private sealed record Def(string Path, string Label, string Description,
        string Type = "text", string? Format = null, string Element = "field",
        string? LabelAr = null, bool Deprecated = false,
        string[]? Only = null, string? Needs = null);

    /// <summary>The company's own party and item fields and its print texts.</summary>
    public sealed record DictionaryExtras(
        IReadOnlyList<CustomFieldDto>? Party,
        IReadOnlyList<CustomFieldDto>? Item,
        IReadOnlyList<TextVariableDto>? Vars);

    /// <summary>
    /// Text entry with Type text, no Format and Element field. After the description, the
    /// positional arguments run ar, only, needs. So T(path, label, description, null, list) sets
    /// Only with no Arabic label, as nextService.lineAr does, and needs must be named to skip only.
    /// </summary>
    private static Def T(string path, string label, string description, string? ar = null, string[]? only = null, string? needs = null) =>
        new(path, label, description, LabelAr: ar, Only: only, Needs: needs);

    /// <summary>
    /// Date entry whose Type and Format are both date. Its path reaches PathFormats with format
    /// date when its array is one that PathFormats reads. It takes no Needs, so only its Only list
    /// and its source's flag decide whether it applies.
    /// </summary>
    private static Def D(string path, string label, string description, string? ar = null, string[]? only = null) =>
        new(path, label, description, "date", "date", LabelAr: ar, Only: only);

    // A money amount.
    private static Def M(string path, string label, string description, string? ar = null, string? needs = "money") =>
        new(path, label, description, "money", "money", LabelAr: ar, Needs: needs);

    /// <summary>
    /// Number entry. The fourth positional argument is the format, not the Arabic label. The
    /// line-number entry passes null and then its Arabic label, so Format stays null. doc.fxRate
    /// passes number as its format. Calls that skip the format pass ar by name instead.
    /// </summary>
    private static Def N(string path, string label, string description, string? format = null, string? ar = null, string[]? only = null, string? needs = null) =>
        new(path, label, description, "number", format, LabelAr: ar, Only: only, Needs: needs);

    /// <summary>
    /// Image entry whose Type and Element are both image. Its path joins ImagePaths for the arrays
    /// that set reads, so IsImagePath answers true for it. It takes no Only or Needs, so it applies
    /// wherever its source applies.
    /// </summary>
    private static Def I(string path, string label, string description, string? ar = null) =>
        new(path, label, description, "image", null, Element: "image", LabelAr: ar);

    /// <summary>
    /// Yes/no entry. It sets neither an Arabic label nor a Needs, so it applies wherever its source
    /// and Only list allow, whatever the profile's money or VAT flags.
    /// </summary>
    private static Def Y(string path, string label, string description, string[]? only = null) =>
        new(path, label, description, "yesno", null, Only: only);

    // A money amount that only some documents carry. Same as M but limited
    // to the right document types.
    private static Def MA(string path, string label, string description, string ar, string[] only) =>
        new(path, label, description, "money", "money", LabelAr: ar, Only: only, Needs: "money");

    // Same, without an Arabic label.
    private static Def MO(string path, string label, string description, string[] only) =>
        new(path, label, description, "money", "money", Only: only, Needs: "money");

    /// <summary>
    /// The picker's source list. <paramref name="kind"/> "LABEL" stops at the
    /// label sources (item, label company) — a label never carries a document.
    /// <paramref name="examples"/> fills in value examples;
    /// <paramref name="custom"/> is the company's own fields and
    /// <paramref name="extras"/> its own party and item fields and print texts.
    /// Null for a document type that does not print.
    /// </summary>
    public static IReadOnlyList<DictionarySourceDto>? Sources(
        string kind, string? docType, IReadOnlyDictionary<string, string>? examples = null,
        IReadOnlyList<CustomFieldDto>? custom = null,
        DictionaryExtras? extras = null)
    {
        // Replacing a null examples map with an empty one lets every later lookup call TryGetValue
        // without a null check. A missing example then reaches the picker as null.
        examples ??= new Dictionary<string, string>();
        // The fixed sources come back with examples and applicability already set. Everything
        // after this line only extends the lines source or appends new sources.
        var sources = SourcesCore(kind, docType, examples);
        // A document type with no print profile gets null, and the company's extras are then never
        // read.
        if (sources is null) return null;

        // A label never carries a document or a party.
        bool labels = string.Equals(kind, "LABEL", System.StringComparison.OrdinalIgnoreCase);

        // The company's own item fields join the line source as
        // itemCustom_X, read from the item master when a document prints.
        // A label gets none.
        if (!labels && extras is not null && extras.Item is { Count: > 0 })
        {
            // Only active item fields become columns. A list field is offered as text and a date
            // field gets format date. Any other data type (number, yesno or an unrecognised one)
            // passes through as the field type with no format. Example: an active field with key
            // colour and type list gives path itemCustom_colour, type text, no format, and the
            // example stored under lines.itemCustom_colour.
            var cols = extras.Item.Where(c => c.IsActive).Select(c => new DictionaryFieldDto(
                ItemColumnPrefix + c.FieldKey, c.Label,
                $"Your own item field \"{c.Label}\", read from the item master. ({DescribeType(c.DataType)})",
                c.DataType == "list" ? "text" : c.DataType,
                c.DataType == "date" ? "date" : null,
                Example(examples, "lines." + ItemColumnPrefix + c.FieldKey), LabelAr: c.LabelAr)).ToList();
            // The columns go at the end of the lines source only, after its fixed fields, in a
            // copy of that source with a new Fields list. Every other source passes through
            // unchanged. When every item field is inactive, cols is empty and the list is left as
            // it was.
            sources = sources.Select(src => src.Id == "lines" && cols.Count > 0
                ? src with { Fields = [.. src.Fields, .. cols] } : src).ToList();
        }

        // Sources built from the company's own data collect here and are appended after the fixed
        // ones, in the order custom, partyCustom, vars. Each is added only when it ends up with at
        // least one active field.
        var extraSources = new List<DictionarySourceDto>();
        // The company's document fields are offered on labels too; only the source title changes
        // there, to the item-field wording.
        if (custom is not null && custom.Count > 0)
        {
            // Each active field becomes custom.key. Help text replaces the generated sentence when
            // it is not null, empty or whitespace. Otherwise the sentence ends with DescribeType's
            // words, so a number field without help text reads "(a number)". Data types map as for
            // item columns: list becomes text and date gets format date.
            var fields = custom.Where(c => c.IsActive).Select(c => new DictionaryFieldDto(
                $"custom.{c.FieldKey}", c.Label,
                string.IsNullOrWhiteSpace(c.HelpText)
                    ? $"Your own field, filled in on the document. ({DescribeType(c.DataType)})" : c.HelpText,
                c.DataType == "list" ? "text" : c.DataType,
                c.DataType == "date" ? "date" : null,
                Example(examples, "custom." + c.FieldKey), LabelAr: c.LabelAr)).ToList();
            // A list with only inactive fields gives no source at all rather than an empty one.
            // The source added is a scalar source with no table binding, always marked applicable.
            if (fields.Count > 0)
                extraSources.Add(new DictionarySourceDto(
                    "custom", labels ? "Your own item fields" : "Your own fields",
                    "Fields your company added (Settings > Form Designer). They print exactly like any other field.",
                    "scalar", null, true, fields));
        }

        // Your own fields on the customer / supplier master form their own
        // source under partyCustom.X. A label never carries a party, so it
        // gets none.
        if (!labels && extras is not null && extras.Party is { Count: > 0 })
        {
            // Same shape as the document fields, under partyCustom.key, with the example looked up
            // under that same full key. Help text is not read here; the description is always
            // generated from the label and data type.
            var fields = extras.Party.Where(c => c.IsActive).Select(c => new DictionaryFieldDto(
                PartyCustomPrefix + c.FieldKey, c.Label,
                $"Your own field \"{c.Label}\", read from the customer / supplier master. ({DescribeType(c.DataType)})",
                c.DataType == "list" ? "text" : c.DataType,
                c.DataType == "date" ? "date" : null,
                Example(examples, PartyCustomPrefix + c.FieldKey), LabelAr: c.LabelAr)).ToList();
            // Added only when at least one party field is active. A label never reaches this point
            // because the condition above tests labels first.
            if (fields.Count > 0)
                extraSources.Add(new DictionarySourceDto(
                    "partyCustom", "Your own customer / supplier fields",
                    "Fields your company added to customers and suppliers. They print on any document of that party.",
                    "scalar", null, true, fields));
        }

        // Your own texts ({{vars.name}}) form their own source, on labels too.
        if (extras is not null && extras.Vars is { Count: > 0 })
        {
            // Each active text becomes vars.key of type text with no format. The example prefers
            // an entry in the examples map under the same key. Otherwise it shows the text's own
            // value shortened by Clip, so the picker always has something to preview.
            var fields = extras.Vars.Where(v => v.IsActive).Select(v => new DictionaryFieldDto(
                VarsPrefix + v.Key, v.Label,
                "Your own text from Settings > Print texts. Edit it there once and every template shows the change.",
                "text", null,
                Example(examples, VarsPrefix + v.Key) ?? Clip(v.Value), LabelAr: v.Label)).ToList();
            // The vars source is the only extra source offered on labels as well as documents. It
            // is dropped when no text is active.
            if (fields.Count > 0)
                extraSources.Add(new DictionarySourceDto(
                    "vars", "Your own texts",
                    "Sentences you wrote once in Settings (slogan, footer note, bank terms). Drop one in as a field, or type {{vars.name}} inside any paragraph.",
                    "scalar", null, true, fields));
        }

        // When nothing extra was built, the fixed list is returned as it is. Otherwise a new list
        // holds the fixed sources followed by the extras, so the fixed sources keep their
        // positions.
        return extraSources.Count == 0 ? sources : [.. sources, .. extraSources];
    }

    /// <summary>
    /// Keeps a picker example to at most 80 characters. A 100-character text becomes its first 77
    /// characters plus three dots, exactly 80. A text of 80 characters or fewer is returned whole.
    /// </summary>
    private static string Clip(string s) => s.Length <= 80 ? s : s[..77] + "...";

    /// <summary>True for an image path — TemplateData resolves it to the
    /// company's logo / header / footer / stamp / signature binary.</summary>
    public static bool IsImagePath(string path) => ImagePaths.Contains(path);

    /// <summary>The display format of a path ("money", "qty", "date"…);
    /// null for a path without one. Computed from the entries — adding a
    /// money or number entry picks it up.</summary>
    public static string? FormatOfPath(string path) =>
        PathFormats.TryGetValue(path, out var f) ? f : null;

    /// <summary>
    /// Plain lookup that turns a missing key into null, so callers can pass the result straight to
    /// a DTO or fall back with the ?? operator.
    /// </summary>
    private static string? Example(IReadOnlyDictionary<string, string> examples, string key) =>
        examples.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Words for a data type, used only inside generated descriptions; the field's Type is set
    /// separately. A null or unrecognised type reads as text.
    /// </summary>
    private static string DescribeType(string? dataType) => dataType switch
    {
        "number" => "a number",
        "date" => "a date",
        "yesno" => "yes or no",
        "list" => "one of a list of choices",
        _ => "text",
    };

    /// <summary>
    /// Builds the fixed sources in a set order. A source that does not apply is still returned,
    /// marked not applicable together with all its fields. The picker therefore gets the same list
    /// for every document type of a kind, and entries are flagged rather than removed.
    /// </summary>
    private static IReadOnlyList<DictionarySourceDto>? SourcesCore(
        string kind, string? docType, IReadOnlyDictionary<string, string> examples)
    {
        // Kind is matched case-insensitively, so label and LABEL both take this branch. Both label
        // sources get a null profile, which makes Scalar skip Applicable and leaves every label
        // entry applicable.
        if (string.Equals(kind, "LABEL", System.StringComparison.OrdinalIgnoreCase))
            return
            [
                Scalar("item", "Item", "The item this label is for.", ItemFields, examples, true, null),
                Scalar("company", "Your company", "Your company details from Settings ▸ Company.", LabelCompanyFields, examples, true, null),
            ];

        // Returns null for a missing document type or one that DocProfiles.For returns no profile
        // for. The property pattern binds profile only when the result is non-null.
        if (docType is null || DocProfiles.For(docType) is not { } profile) return null;

        // The party source's title comes from the family alone: Sales gives Customer, Purchase
        // gives Supplier, and any other family gives Party.
        string partyLabel = profile.Family switch
        {
            DocFamily.Sales => "Customer",
            DocFamily.Purchase => "Supplier",
            _ => "Party",
        };
        // Whether a party exists comes from the profile's own PartyLabel, not from the family. A
        // sales profile with a null PartyLabel is still titled Customer, but its party source is
        // marked not applicable and carries the blank-party description.
        bool hasParty = profile.PartyLabel is not null;
        // A journal changes only the lines description here. Which line fields apply to it is
        // decided per entry, through Needs journal in Applicable.
        bool journal = profile.Family == DocFamily.Journal;
        // Drives the vatSummary source and its description. VAT-dependent entries in other sources
        // reach HasVat again through Applicable.
        bool hasVat = profile.HasVat;
        // Exact, case-sensitive comparison of the profile's own type code. It turns on only the
        // three estimate-text tables.
        bool estimate = profile.DocType == "JCE";

        // The source order here is the order the picker shows. Each source has its own gate. The
        // insurance source applies only when docType is SI or PFI, ignoring case. Lines applies
        // with HasLines or AdvanceTaxInvoice. Sections needs both HasLines and
        // GaragePrintSettings.Applies. Within a live source each entry is still checked on its
        // own, so a single field can be greyed out while its source stays on.
        return
        [
            Scalar("doc", "Document", "Header details of this document: number, dates, references, notes.",
                DocFields, examples, true, profile),
            Scalar("party", partyLabel,
                hasParty ? "The " + partyLabel.ToLowerInvariant() + " named on the document." : "This document type has no party — these fields print blank.",
                PartyFields, examples, hasParty, profile),
            Scalar("company", "Your company", "Your company details from Settings ▸ Company.",
                CompanyFields, examples, true, profile),
            Scalar("garage", "Garage visit", "The visit of the car this document belongs to: check-in and check-out time, odometer and fuel out, advisor, technicians, bay, complaints, warranty. Blank on a document with no job.",
                GarageFields, examples, GaragePrintSettings.Applies(docType), profile),
            Scalar("bank", "Bank details", "The bank accounts of the print profile that print on this kind of document.",
                BankFields, examples, GaragePrintSettings.UsesStandard(docType), profile),
            Scalar("print", "Print profile", "The footer line and default remarks of the print profile.",
                PrintFields, examples, GaragePrintSettings.UsesStandard(docType), profile),
            Scalar("nextService", "Next service", "The next service the invoice recommends (date and / or kilometres). Blank when none.",
                NextServiceFields, examples, NextServiceTypes.Contains(docType, System.StringComparer.OrdinalIgnoreCase), profile),
            Scalar("insurance", "Insurance claim", "The insurance claim of the job this invoice bills: the insurance company, policy, claim, LPO and the customer's excess. Blank when the job has no claim.",
                InsuranceFields, examples, SalesInvoiceTypes.Contains(docType, System.StringComparer.OrdinalIgnoreCase), profile),
            Scalar("totals", "Totals",
                profile.HasMoney ? "The amounts at the foot of the document, as Edge posted them." : "This document type carries no amounts — these fields print blank.",
                TotalsFields, examples, profile.HasMoney, profile),
            Table("lines", "Line items",
                journal ? "The account lines of the journal — one row per debit or credit." : "One row per item line on the document. Use these as table columns.",
                "lines[]", LineFields, examples, profile.HasLines || profile.AdvanceTaxInvoice, profile),
            Table("payments", "Payments", "How the document was paid — one row per payment mode.",
                "payments[]", PaymentFields, examples, true, profile),
            Table("sections", "Sections (Services, Labour, Parts)", "One row per section that has lines: Services, Labour, Parts, Other - the closing block of a Detailed print.",
                "sections[]", SectionFields, examples, profile.HasLines && GaragePrintSettings.Applies(profile.DocType), profile),
            Table("vatSummary", "Tax summary",
                hasVat ? "One row per VAT code: taxable amount, VAT and total (the tax summary block of a tax invoice)." : "This document type has no VAT — the tax summary prints empty.",
                "vatSummary[]", VatSummaryFields, examples, hasVat, profile),
            Table("estIntro", "Estimate introduction", "The estimate's introduction, one row per line.",
                "estIntro[]", EstimateTextRowFields, examples, estimate, profile),
            Table("estScope", "Estimate scope of work", "The estimate's scope of work, one row per line.",
                "estScope[]", EstimateTextRowFields, examples, estimate, profile),
            Table("estTerms", "Estimate terms & conditions", "The estimate's own terms and conditions, one row per line.",
                "estTerms[]", EstimateTextRowFields, examples, estimate, profile),
        ];
    }

    /// <summary>
    /// A field in a scalar source is applicable only when the source is and, for a document,
    /// Applicable accepts the entry. With a null profile, as for labels, the source flag alone
    /// decides. With the source off, every field is off whatever its Only or Needs says.
    /// </summary>
    private static DictionarySourceDto Scalar(string id, string label, string description, Def[] defs,
        IReadOnlyDictionary<string, string> examples, bool applicable, DocProfile? profile) =>
        new(id, label, description, "scalar", null, applicable,
            defs.Select(d => ToDto(d, examples, id, applicable && (profile is null || Applicable(d, profile)))).ToList());

    /// <summary>
    /// Works like Scalar but always has a profile. It stores the array binding (lines[], payments[]
    /// and so on) on the source, the name a Repeat rows table binds to and RowFields resolves.
    /// </summary>
    private static DictionarySourceDto Table(string id, string label, string description, string binding, Def[] defs,
        IReadOnlyDictionary<string, string> examples, bool applicable, DocProfile profile) =>
        new(id, label, description, "table", binding, applicable,
            defs.Select(d => ToDto(d, examples, id, applicable && Applicable(d, profile))).ToList());

    // Row sources look their examples up under "source.field"; a money
    // example is shown in the document currency's decimals.
    private static DictionaryFieldDto ToDto(Def d, IReadOnlyDictionary<string, string> examples, string sourceId, bool applicable)
    {
        // Row sources keep relative paths, so their examples are keyed source.path, for example
        // lines.qty or vatSummary.vat. The three estimate-text tables are not in this list, so
        // their single field is looked up under the bare key text, which all three share.
        bool rows = sourceId is "lines" or "payments" or "vatSummary" or "sections";
        // Scalar entries already carry their source prefix (doc., totals., item.), so their path
        // is the key as it stands.
        var key = rows ? sourceId + "." + d.Path : d.Path;
        // On a missing key, example is left null and the DTO carries no example.
        examples.TryGetValue(key, out var example);
        // Only money entries whose example parses are reformatted. Commas are removed first and
        // the text is read with the invariant culture, so 1,234.5 becomes 1234.5. Text that still
        // does not parse is shown as given. The number is then written with the mask
        // TemplateData.MoneyMask builds from TemplateData.MoneyDecimalsOf. That method receives
        // the doc.decimals example, or null when the map has none.
        if (example is not null && d.Type == "money"
            && decimal.TryParse(example.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
            example = amount.ToString(
                TemplateData.MoneyMask(TemplateData.MoneyDecimalsOf(Example(examples, "doc.decimals"))),
                CultureInfo.InvariantCulture);
        // Every DTO value comes straight from the entry except the example and the applicable flag
        // worked out above. Deprecated passes through, so a retired entry such as discountRuleId
        // is flagged to the picker while it stays a valid path.
        return new DictionaryFieldDto(d.Path, d.Label, d.Description, d.Type, d.Format, example,
            d.Element, applicable, d.Deprecated, d.LabelAr);
    }

    /// <summary>
    /// Per-entry check against a document profile. Only Scalar and Table call it, and only when a
    /// profile exists, so label entries never reach it.
    /// </summary>
    private static bool Applicable(Def d, DocProfile p)
    {
        // An Only list rules out every type not named in it, compared case-insensitively. An entry
        // limited to SI and PI is off for SR even when SR carries money and VAT.
        if (d.Only is not null && !d.Only.Contains(p.DocType, System.StringComparer.OrdinalIgnoreCase))
            return false;
        // The estimate test behind the centres, pictures, vatBase and moneyBase needs. It ignores
        // case, so jce counts as an estimate here.
        bool notEstimate = !string.Equals(p.DocType, "JCE", System.StringComparison.OrdinalIgnoreCase);
        // Worked example for a JCE profile with HasMoney and HasVat both true. Money and vat
        // entries apply. vatBase, moneyBase, centres and pictures all turn off because the type is
        // JCE. A journal entry applies only on the Journal family. A null Needs, or any value not
        // named here, falls to the last arm and applies.
        return d.Needs switch
        {
            "money" => p.HasMoney,
            "vat" => p.HasVat,
            "journal" => p.Family == DocFamily.Journal,
            "centres" => notEstimate,
            "vatBase" => p.HasVat && notEstimate,
            "moneyBase" => p.HasMoney && notEstimate,
            "pictures" => notEstimate,
            _ => true,
        };
    }

    /// <summary>True when the document type has a print profile.</summary>
    public static bool IsPrintable(string docType) => DocProfiles.For(docType) is not null;

    /// <summary>The document type's English title in title case; null when it does not print.</summary>
    public static string? TitleOf(string? docType)
    {
        // A null docType returns null before any profile lookup.
        var profile = docType is null ? null : DocProfiles.For(docType);
        // The title is lower-cased first because ToTitleCase leaves words that are entirely upper
        // case untouched. A TitleEn of SALES RETURN therefore comes out Sales Return rather than
        // staying all capitals.
        return profile is null
            ? null
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(profile.TitleEn.ToLowerInvariant());
    }

    // ------------------------------------------------------------------
    // The entries. A field lands in the picker only when it is here, and a
    // template may name a path only when this list shows it.
    // ------------------------------------------------------------------

    private static readonly Def[] DocFields =
    {
        T("doc.docNo", "Document number", "The document's own number, e.g. INV-FY2026-00042.", "رقم المستند"),
        D("doc.date", "Document date", "The date on the document.", "تاريخ المستند"),
        new("doc.itemImage", "Item picture (first line)", "The main picture of the first item on the document (from the item master, Pictures tab). Blank when that item has none, so a hidden-when-blank image prints nothing.",
            "image", null, "image", "صورة الصنف", Needs: "lines"),
        T("doc.paymentStatus", "Payment status", "PAID, PARTIAL or UNPAID on an invoice (from what is posted); blank on other documents. Use it for a PAID watermark: Page tab > Watermark > Take the text from the document.",
            "حالة الدفع", only: ["SI", "PI"]),
        T("doc.status", "Status", "SUBMITTED, AMENDED or CANCELLED — handy for a CANCELLED watermark.", "الحالة"),
        D("doc.supplyDate", "Date of supply", "Only filled when the supply date differs from the invoice date (UAE VAT Art. 59).", "تاريخ التوريد", only: ["SI", "SR", "PI", "PR"]),
        D("doc.dueDate", "Due date", "When payment falls due, from the payment terms.", "تاريخ الاستحقاق"),
        T("doc.contactPerson", "Contact person", "The supplier contact person to ask for, typed on the purchase document (defaults from the supplier).", "الشخص المسؤول"),
        T("doc.contactPhone", "Contact number", "The contact person's phone number, typed on the purchase document.", "رقم التواصل"),
        T("doc.lpoNo", "LPO / PO number", "The customer's purchase-order number (Local Purchase Order).", "رقم أمر الشراء"),
        D("doc.lpoDate", "LPO date", "The date of the customer's purchase order.", "تاريخ أمر الشراء"),
        T("doc.manualRef", "Manual reference no.", "The garage's or customer's own paper reference of the document, e.g. the manual job-card book number. Blank when none, so nothing prints.", "المرجع"),
        T("doc.location", "Location / site", "Delivery location or job site typed on the document.", "الموقع"),
        T("doc.branch", "Branch", "The branch that issued the document.", "الفرع"),
        T("doc.warehouse", "Warehouse", "The document's warehouse code.", "المستودع"),
        D("doc.expectedDate", "Expected / delivery date", "The expected delivery date on an order.", "التاريخ المتوقع", only: ["PO", "SO"]),
        T("doc.currency", "Currency", "The document currency code, e.g. AED or USD.", "العملة"),
        T("doc.baseCurrency", "Base currency", "Your company's base currency code (AED), the currency the VAT must also be stated in on a foreign-currency invoice.", "عملة الأساس"),
        N("doc.fxRate", "Exchange rate to AED", "AED value of one unit of the document currency (UAE VAT Art. 59).", "number", "سعر الصرف"),
        T("doc.fxNote", "Exchange-rate note", "A ready sentence like '1 USD = 3.6725 AED'. Blank for AED documents so nothing prints.", "ملاحظة سعر الصرف"),
        N("doc.decimals", "Decimal places", "How many decimals this document's currency divides into — 2 for AED, 3 for KWD, BHD and OMR. Every money field on this document already prints to this many digits; bind it only if you want to say so on the page.",
            null, "عدد الخانات العشرية"),
        T("doc.paymentTermCode", "Payment term code", "Short code of the payment term, e.g. NET30.", "رمز شروط الدفع"),
        T("doc.paymentTermName", "Payment term", "The payment term in words, e.g. Net 30 days.", "شروط الدفع"),
        T("doc.paymentTerm", "Payment term (form name)", "Same as Payment term — the name used on the entry form."),
        N("doc.paymentTermsDays", "Payment term days", "Number of days allowed for payment.", ar: "أيام السداد"),
        T("doc.salesmanCode", "Salesperson code", "Code of the salesperson (or the person who requested the purchase, on purchase documents).", "رمز مندوب المبيعات"),
        T("doc.salesmanName", "Salesperson / requested by", "Name of the salesperson (or the person who requested the purchase, on purchase documents).", "مندوب المبيعات"),
        T("doc.salesman", "Salesperson (form name)", "Same as Salesperson — the name used on the entry form."),
        T("doc.costCenter", "Cost centre", "The cost-centre code on the document.", "مركز التكلفة"),
        T("doc.jobCenter", "Job centre", "The job-centre code on the document.", "مركز العمل"),
        T("doc.projectCenter", "Project centre", "The project-centre code on the document.", "مركز المشروع"),
        T("doc.priceList", "Price list", "The price-list code used on the document.", "قائمة الأسعار"),
        T("doc.deliveryRefs", "Delivery note references", "The delivery notes this invoice covers, e.g. DN-00018 (2026-08-23).", "مراجع التسليم"),
        T("doc.sourceRefs", "Source document references", "The quotation / order / invoice this document was created from.", "المستندات المصدر"),
        T("doc.supplierInvoiceNo", "Supplier invoice no.", "The supplier's own invoice number, kept for the input-VAT audit.", "رقم فاتورة المورد", only: ["PI", "ATP"]),
        D("doc.supplierInvoiceDate", "Supplier invoice date", "The date on the supplier's own invoice.", "تاريخ فاتورة المورد", only: ["PI", "ATP"]),
        T("doc.paymentSummary", "Payment modes summary", "One line listing how it was paid, e.g. Cash: 500.00 / Card: 594.10.", "ملخص الدفع"),
        T("doc.discountSummary", "Discount summary", "One line listing the discounts applied on the lines.", "ملخص الخصم"),
        // An invoice that applies an advance notes it in three lines: the
        // advance and its VAT taken off the gross, and the balance left.
        // Blank on every invoice with no advance applied.
        T("doc.advanceSummary", "Advance applied summary", "One line for an invoice that applied an advance: Less: Advance / Less: VAT on advance / Balance Net Value. Blank when no advance was applied.", only: ["SI"]),
        T("doc.advanceRefs", "Advance tax invoice no.", "The number and date of the advance tax invoice(s) this invoice applies, e.g. ADR-00001 (2026-03-15). Blank when no advance was applied.", only: ["SI"]),
        MO("doc.advanceNet", "Less: Advance", "The advance already invoiced, before VAT, that is deducted on this invoice. Blank when no advance was applied.", only: ["SI"]),
        MO("doc.advanceVat", "Less: VAT on advance", "The VAT that was declared on the advance and is taken back on this invoice, so the supply is taxed once. Blank when no advance was applied.", only: ["SI"]),
        MO("doc.advanceBalance", "Balance Net Value", "What the customer still owes on this invoice after the advance and its VAT. Blank when no advance was applied.", only: ["SI"]),
        // An advance prints as TAX INVOICE (ADVANCE) when VAT was charged when
        // the money was received, ADVANCE RECEIPT when it was not.
        T("doc.title", "Document title", "The title this advance prints under: TAX INVOICE (ADVANCE) when VAT was charged when the money was received, ADVANCE RECEIPT when it was not.", "عنوان المستند", only: ["ADR", "ATI", "ATP", "ACN", "ADN", "STI"]),
        T("doc.titleAr", "Document title (Arabic)", "The Arabic form of the title above.", "عنوان المستند بالعربية", only: ["ADR", "ATI", "ATP", "ACN", "ADN", "STI"]),
        T("doc.numberLabel", "Number caption", "Tax Invoice No when VAT was charged, Receipt No when it was not.", only: ["ADR", "ATI", "ATP", "ACN", "ADN"]),
        D("doc.receiptDate", "Date of receipt of payment", "The day the advance was received - the tax point of an advance (UAE VAT).", "تاريخ استلام الدفعة", only: ["ADR", "ATI", "ATP", "ACN", "ADN"]),
        T("doc.advanceAgainst", "Advance against", "What the advance is for, e.g. Advance against Job Card JC-00012 (2026-03-15) - DXB A 12345.", "الدفعة مقابل", only: ["ADR", "ATI", "ATP", "ACN", "ADN"]),
        // A stage invoice prints the job's numbers frozen when it was made, and
        // the final job invoice says what it deducts, so the pair are checkable
        // against each other a year later.
        MO("doc.stageApproved", "Approved total of the job", "A stage invoice: the job's approved estimate before VAT that the stages bill a share of.", only: ["STI"]),
        MO("doc.stageShare", "This stage", "A stage invoice: the share of the approved estimate this stage bills, before VAT.", only: ["STI"]),
        MO("doc.stageBilledSoFar", "Billed so far", "A stage invoice: every stage of the job so far with this one, with VAT.", only: ["STI"]),
        T("doc.stageRefs", "Stage invoices deducted", "A final job invoice: the stage invoices it deducts, e.g. ST-0001 (2026-03-15) 4,200.00. Blank when none.", only: ["SI"]),
        MO("doc.stageNet", "Less: stage invoices", "A final job invoice: what the stage invoices it deducts take off, with VAT. Blank when none.", only: ["SI"]),
        T("doc.rcmStatement", "Reverse-charge statement", "The mandatory reverse-charge sentence, filled when RCM applies.", "بيان الاحتساب العكسي"),
        T("doc.rcmStatementAr", "Reverse-charge statement (AR)", "The Arabic reverse-charge sentence.", ar: null),
        Y("doc.rcmApplied", "Reverse charge applied", "True when the reverse-charge mechanism applies to the document."),
        T("doc.notes", "Notes / terms", "The notes or terms and conditions typed on the document.", "ملاحظات"),
        T("doc.driverName", "Driver name", "Driver who delivers the goods (delivery note).", "اسم السائق", only: ["DN"]),
        T("doc.driverMobile", "Driver mobile", "The mobile number of the driver who delivers the goods (delivery note).", "جوال السائق", only: ["DN"]),
        T("doc.vehicleNo", "Vehicle no.", "Delivery vehicle number (delivery note).", "رقم المركبة", only: ["DN"]),
        T("doc.gatePassNo", "Gate pass no.", "Gate-pass number (delivery note).", "رقم تصريح البوابة", only: ["DN"]),
        T("doc.receivedBy", "Received by", "Name of the person who received the goods (delivery note).", "المستلم", only: ["DN"]),
        D("doc.validUntil", "Valid until", "The date the quotation offer expires.", "صالح حتى", only: ["SQ", "JCE"]),
        T("doc.revisionLabel", "Estimate number", "S0 for the original estimate, S1, S2… for each extra quote.", "رقم التقدير", only: ["JCE"]),
        T("doc.revisionTitle", "Estimate title", "'Original estimate', or 'Extra quote 1', 'Extra quote 2'…", "عنوان التقدير", only: ["JCE"]),
        T("doc.revisionTitleAr", "Estimate title (Arabic)", "The estimate title in Arabic.", only: ["JCE"]),
        // Approval running totals: what the customer had already approved on
        // this job before this quote, and what the job would cost if the
        // customer approves it. Both INCLUDE VAT. Blank on the original
        // estimate (nothing approved yet).
        new("estimate.priorApprovedInclVat", "Approved before", "What the customer had already approved on this job before this quote (incl. VAT). Blank on the original estimate.",
            "money", "money", LabelAr: "الموافق عليه سابقاً", Only: ["JCE"], Needs: "money"),
        new("estimate.runningInclVat", "Job total if approved", "Approved before plus this quote (incl. VAT). Blank on the original estimate.",
            "money", "money", LabelAr: "إجمالي العمل عند الموافقة", Only: ["JCE"], Needs: "money"),
        // The customer's signature on an approved estimate. Blank until a
        // signed answer exists.
        new("estimate.approvalSignature", "Customer's signature", "The signature the customer drew on the tablet or on the approval link. Blank until a signed answer exists.",
            "image", null, "image", "توقيع العميل", Only: ["JCE"]),
        // Estimate text and signing: the Attention block and the
        // Introduction / Scope of work / Terms & conditions paragraphs of an
        // estimate, with the show-or-hide answers a layout's conditions read.
        T("estimateText.attention", "Attention", "Who the estimate is for: name, designation, phone. Blank when none was given.", "لعناية", only: ["JCE"]),
        T("estimateText.introduction", "Introduction", "The opening paragraph of the estimate.", "المقدمة", only: ["JCE"]),
        T("estimateText.scopeOfWork", "Scope of work", "What the work covers, as typed on the job's Estimate details.", "نطاق العمل", only: ["JCE"]),
        T("estimateText.terms", "Terms & conditions (estimate)", "The estimate's own terms and conditions. Blank when the job has none (the Printing terms are used).", "الشروط والأحكام", only: ["JCE"]),
        T("estimateText.showStamp", "Show company stamp", "Yes or No: the estimate prints the company stamp.", "إظهار ختم الشركة", only: ["JCE"]),
        T("estimateText.showSignature", "Show company signature", "Yes or No: the estimate prints the company signature under Prepared by.", "إظهار توقيع الشركة", only: ["JCE"]),
        T("estimateText.showCustomerSignature", "Show customer signature box", "Yes or No: the estimate prints the customer's signature box.", "إظهار خانة توقيع العميل", only: ["JCE"]),
        // The car on the visit. One field per name the forms have, so a label
        // reads like the form (Plate, Make/Model, VIN/Chassis).
        T("vehicle.plate", "Plate", "The vehicle's plate as registered, e.g. DXB A 12345.", "رقم اللوحة", only: GarageVehiclePrint.DocTypes),
        T("vehicle.makeModel", "Make & model", "Make, model, year and colour, e.g. Toyota Land Cruiser 2021 White.", "الصنع والطراز", only: GarageVehiclePrint.DocTypes),
        T("vehicle.vin", "VIN / chassis", "The vehicle's chassis number (VIN).", "رقم الشاصي", only: GarageVehiclePrint.DocTypes),
        T("vehicle.display", "Vehicle", "Plate and make/model in one line: DXB A 12345 · Toyota Land Cruiser 2021.", "المركبة", only: GarageVehiclePrint.DocTypes),
        T("vehicle.km", "Odometer (km)", "The odometer reading recorded with this document, else with its job card.", "قراءة العداد (كم)", only: GarageVehiclePrint.DocTypes),
        T("vehicle.jobNo", "Job card no.", "The job card this document belongs to (blank on the job card itself).", "رقم بطاقة العمل", only: GarageVehiclePrint.DocTypes),
        T("vehicle.jobNos", "Job card no(s).", "Every job card this document is for, e.g. JC-00023, JC-00027. A receipt or payment lists the jobs of the invoices it settles; blank when there is none.", "أرقام بطاقات العمل", only: GarageVehiclePrint.DocTypes),
        // A receipt or payment collects several cars; the plate and VIN fields
        // above stay true to the visit (blank there). These join the cars of
        // the invoices it settles, in the same listed order.
        T("vehicle.plates", "Plate(s)", "The plate of every car this document is for, joined with commas. A receipt or payment lists the cars of the invoices it settles.", "أرقام اللوحات", only: GarageVehiclePrint.DocTypes),
        T("vehicle.vins", "VIN(s) / chassis", "The chassis number of every car this document is for, joined with commas.", "أرقام الشاصي", only: GarageVehiclePrint.DocTypes),
        T("vehicle.driver", "Driver", "The driver who brought the car, with the mobile, when it is not the owner: the job card's driver, or the document's own.", "السائق", only: GarageVehiclePrint.DocTypes),
        T("vehicle.driverName", "Driver name", "The driver's name (blank when there is none).", "اسم السائق", only: GarageVehiclePrint.DocTypes),
        T("vehicle.driverMobile", "Driver mobile", "The driver's mobile number (blank when there is none).", "جوال السائق", only: GarageVehiclePrint.DocTypes),
        // Quotation follow-up (CRM).
        T("doc.quoteStatus", "Quote status", "Where the quotation stands: open, won, lost.", "حالة العرض", only: ["SQ"]),
        T("doc.lostReason", "Lost reason", "Why the quotation was lost.", "سبب الخسارة", only: ["SQ"]),
        D("doc.followUpDate", "Follow-up date", "When to follow up on the quotation.", "تاريخ المتابعة", only: ["SQ"]),
        N("doc.probability", "Win probability %", "Chance of winning the quotation, in percent.", ar: "احتمال النجاح", only: ["SQ"]),
        Y("doc.reserveStock", "Reserve stock", "True when stock is reserved for this sales order.", only: ["SO"]),
        Y("doc.advanceRequired", "Advance required", "True when an advance is required on this sales order.", only: ["SO"]),
        N("doc.advancePct", "Advance %", "Advance percentage requested on the proforma.", ar: "نسبة الدفعة المقدمة", only: ["PFI"]),
        Y("doc.showBankDetails", "Show bank details", "True when the proforma should show the bank details.", only: ["PFI"]),
        Y("doc.qcPassed", "QC passed", "True when the goods passed quality check on receipt.", only: ["GRN"]),
        // Purchase return: the debit note's supplier reference.
        T("doc.supplierCreditRef", "Supplier credit reference", "The supplier's credit-note reference.", "مرجع إشعار المورد", only: ["PR"]),
    };

    // ------------------------------------------------------------------
    // The garage document's own data: the visit the document belongs to and
    // the documents around it (its job card, the estimate the card was
    // opened from). Edge sends it pre-formatted.
    // ------------------------------------------------------------------
    private static readonly Def[] GarageFields =
    {
        T("garage.jobNo", "Job card no.", "The job card this document belongs to.", "رقم بطاقة العمل", only: GaragePrintSettings.PrintDocTypes),
        T("garage.checkIn", "Check-in", "When the car came in: the company date and time format, Arabic digits on an Arabic document.", "وقت الاستلام", only: GaragePrintSettings.PrintDocTypes),
        T("garage.promised", "Promised", "The date and time promised to the customer.", "موعد التسليم الموعود", only: GaragePrintSettings.PrintDocTypes),
        T("garage.checkOut", "Check-out", "When the car was handed over (the gate pass time). Blank until the car is delivered.", "وقت التسليم", only: GaragePrintSettings.PrintDocTypes),
        T("garage.odometerOut", "Odometer out", "The odometer reading when the car was handed over (blank until delivered).", "العداد عند التسليم", only: GaragePrintSettings.PrintDocTypes),
        T("garage.fuelIn", "Fuel in", "The fuel level when the car came in: Empty, 1/4, 1/2, 3/4, Full.", "الوقود عند الاستلام", only: GaragePrintSettings.PrintDocTypes),
        T("garage.fuelOut", "Fuel out", "The fuel level when the car was handed over (blank until delivered).", "الوقود عند التسليم", only: GaragePrintSettings.PrintDocTypes),
        T("garage.advisor", "Advisor", "The service advisor of the job card.", "مستشار الخدمة", only: GaragePrintSettings.PrintDocTypes),
        T("garage.technicians", "Technicians", "The technicians assigned to the job's lines, by name.", "الفنيون", only: GaragePrintSettings.PrintDocTypes),
        T("garage.bay", "Bay", "The bay or lift the car is in.", "المحطة", only: GaragePrintSettings.PrintDocTypes),
        T("garage.complaints", "Complaints", "The customer's complaints on one line, separated by dots.", "شكاوى العميل", only: GaragePrintSettings.PrintDocTypes),
        T("garage.insuranceLine", "Insurance", "Insurer, claim number and LPO of an insurer's or excess invoice, on one line.", "التأمين", only: GaragePrintSettings.PrintDocTypes),
        T("garage.warrantyLine", "Warranty / comeback", "Whether the job is a comeback and who pays, else the workshop's warranty days as a sentence.", "الضمان", only: GaragePrintSettings.PrintDocTypes),
        // The parts' own warranty: one line from the warranty period set on the
        // items sold. Blank when no item sold carries one.
        T("garage.itemWarrantyLine", "Warranty of the items", "One line from the warranty period set on the items sold, e.g. Warranty: Brake pads 6 months · Battery 12 months. Blank when none of them carries a warranty.", "ضمان الأصناف", only: ["SI"]),
        T("garage.estNo", "Estimate no.", "The estimate (EST-0001) the job card was opened from. Blank for a job card made without an estimate.", "رقم التقدير", only: GaragePrintSettings.PrintDocTypes),
        T("garage.jobRefLine", "Job card / estimate / LPO", "Job card JC-00031 · Estimate EST-0001 · LPO … on one line. Blank for a job card made without an estimate.", "بطاقة العمل / التقدير / أمر الشراء", only: GaragePrintSettings.PrintDocTypes),
        T("garage.receivedBy", "Received by", "Who took the car at the gate (the gate pass), once it is delivered.", "المستلم", only: GaragePrintSettings.PrintDocTypes),
    };

    /// <summary>
    /// Must stay above InsuranceFields. Static readonly fields are initialised in the order they
    /// appear, so if this array stood below, every insurance entry would be built with a null Only
    /// and would apply on every type. SourcesCore also uses the array to decide whether the
    /// insurance source applies at all.
    /// </summary>
    private static readonly string[] SalesInvoiceTypes = { "SI", "PFI" };

    // Insurance claim fields: the claim carried by the insurer's invoice
    // and the customer's excess invoice. Blank on every other document.
    private static readonly Def[] InsuranceFields =
    {
        T("insurance.role", "Insurance role", "INSURER on the insurance company's invoice, EXCESS on the customer's excess invoice, blank on any other document.", "نوع الفاتورة التأمينية", only: SalesInvoiceTypes),
        T("insurance.insurerName", "Insurance company", "The insurance company of the claim.", "شركة التأمين", only: SalesInvoiceTypes),
        T("insurance.insurerNameAr", "Insurance company (Arabic)", "The insurance company's Arabic name.", only: SalesInvoiceTypes),
        T("insurance.insurerTrn", "Insurance company TRN", "The insurance company's Tax Registration Number.", "الرقم الضريبي لشركة التأمين", only: SalesInvoiceTypes),
        T("insurance.policyNo", "Policy no.", "The insurance policy number.", "رقم الوثيقة", only: SalesInvoiceTypes),
        T("insurance.claimNo", "Claim no.", "The insurance claim number.", "رقم المطالبة", only: SalesInvoiceTypes),
        T("insurance.lpoNo", "Claim LPO no.", "The insurance company's purchase-order number for this claim.", "رقم أمر الشراء", only: SalesInvoiceTypes),
        D("insurance.lpoDate", "Claim LPO date", "The date of the insurance company's purchase order.", "تاريخ أمر الشراء", only: SalesInvoiceTypes),
        T("insurance.policeReportNo", "Police report no.", "The police report number of the accident.", "رقم تقرير الشرطة", only: SalesInvoiceTypes),
        D("insurance.accidentDate", "Accident date", "The date of the accident.", "تاريخ الحادث", only: SalesInvoiceTypes),
        new("insurance.excessAmount", "Excess", "The excess the customer pays, as agreed.",
            "money", "money", LabelAr: "مبلغ التحمل", Only: SalesInvoiceTypes, Needs: "money"),
        T("insurance.excessVatMode", "Excess VAT", "INCLUSIVE when the excess includes VAT, EXCLUSIVE when VAT is added to it.", "ضريبة مبلغ التحمل", only: SalesInvoiceTypes),
        new("insurance.excessNet", "Excess before VAT", "The excess without VAT: what the insurance company's invoice is reduced by.",
            "money", "money", LabelAr: "مبلغ التحمل قبل الضريبة", Only: SalesInvoiceTypes, Needs: "money"),
        new("insurance.excessVat", "VAT on the excess", "The VAT charged on the excess.",
            "money", "money", LabelAr: "ضريبة مبلغ التحمل", Only: SalesInvoiceTypes, Needs: "money"),
        new("insurance.excessGross", "Excess the customer pays", "What the customer pays for the excess, VAT included.",
            "money", "money", LabelAr: "المبلغ الذي يدفعه العميل", Only: SalesInvoiceTypes, Needs: "money"),
        T("insurance.excessInvoiceNo", "Excess invoice no.", "The number of the customer's excess invoice, once it is posted.", "رقم فاتورة مبلغ التحمل", only: SalesInvoiceTypes),
        T("insurance.insurerInvoiceNo", "Insurance invoice no.", "The number of the insurance company's invoice, once it is posted.", "رقم فاتورة شركة التأمين", only: SalesInvoiceTypes),
        T("insurance.jobNo", "Job card no.", "The job card the claim is on.", "رقم بطاقة العمل", only: SalesInvoiceTypes),
        T("insurance.plate", "Vehicle plate", "The plate of the insured vehicle.", "رقم اللوحة", only: SalesInvoiceTypes),
    };

    /// <summary>
    /// Party entries carry no Only or Needs, so each follows the party source: applicable exactly
    /// when the profile has a PartyLabel. Their paths are absolute, so their examples are looked up
    /// under party.code, party.name and so on.
    /// </summary>
    private static readonly Def[] PartyFields =
    {
        T("party.code", "Code", "The party's code in your master list.", "الرمز"),
        T("party.name", "Name", "The party's name. Shows 'Cash Customer' when the document has no party.", "الاسم"),
        T("party.nameAr", "Name (Arabic)", "The party's Arabic name.", "الاسم بالعربية"),
        T("party.legalName", "Legal name", "The registered legal name, when different from the trading name.", "الاسم القانوني"),
        T("party.trn", "TRN", "The party's Tax Registration Number.", "الرقم الضريبي"),
        // The corporate tax registration number and the trade licence, both
        // captured on the customer master's Identity page. Blank until on
        // file.
        T("party.ctTrn", "Corporate tax TRN", "The party's corporate tax registration number (customer page ▸ Identity). Blank when not on file.", "رقم التسجيل لضريبة الشركات"),
        T("party.tradeLicence", "Trade licence", "The party's trade licence number, authority and expiry, on one line. Blank when not on file.", "الرخصة التجارية"),
        T("party.address", "Address", "One line: address, city, emirate and country.", "العنوان"),
        T("party.phone", "Phone", "The party's phone number.", "الهاتف"),
        T("party.email", "Email", "The party's email address.", "البريد الإلكتروني"),
    };

    /// <summary>
    /// Company block for documents. Its five image entries feed ImagePaths, so IsImagePath answers
    /// true for company.logo and the other assets. company.name and the images also appear in
    /// LabelCompanyFields. The derived sets use hash sets and PathFormats groups by path, so the
    /// repeat causes no duplicate-key failure.
    /// </summary>
    private static readonly Def[] CompanyFields =
    {
        T("company.name", "Name", "Your company name (Settings ▸ Company).", "اسم الشركة"),
        T("company.nameAr", "Name (Arabic)", "Your company's Arabic name.", "اسم الشركة بالعربية"),
        T("company.legalName", "Legal name", "Your registered legal name.", "الاسم القانوني"),
        T("company.trn", "TRN", "Your Tax Registration Number.", "الرقم الضريبي"),
        T("company.address", "Address", "One line: address, city, emirate and country.", "العنوان"),
        T("company.addressAr", "Address (Arabic)", "The Arabic address typed in Settings ▸ Workshop ▸ Printing ▸ Print profile. Blank when none.", "العنوان بالعربية"),
        T("company.phone", "Phone", "Your company phone number.", "الهاتف"),
        T("company.email", "Email", "Your company email address.", "البريد الإلكتروني"),
        T("company.website", "Website", "Your company website.", "الموقع الإلكتروني"),
        T("company.bankDetails", "Bank details", "One line: bank, account and IBAN.", "التفاصيل المصرفية"),
        I("company.logo", "Logo", "Your logo image (Settings ▸ Company ▸ print assets).", "الشعار"),
        I("company.headerImage", "Header image", "A full-width letterhead image.", "صورة الترويسة"),
        I("company.footerImage", "Footer image", "A full-width footer image.", "صورة التذييل"),
        I("company.stamp", "Stamp", "Your company stamp image.", "الختم"),
        I("company.signature", "Signature", "Your authorised signature image.", "التوقيع"),
        T("company.dateFormat", "Date format pattern", "Your Settings ▸ Regional date pattern (e.g. dd/MM/yyyy). Every 'date' field already prints in this pattern by default; bind it only if you want to say so on the page."),
    };

    // The document types the bank and print-profile fields are offered on:
    // the garage print types and the standard profile's extra types.
    private static readonly string[] StandardTypes =
        GaragePrintSettings.PrintDocTypes.Concat(GaragePrintSettings.StandardExtraTypes).ToArray();

    /// <summary>
    /// Two checks must both pass for a bank line to apply.
    /// GaragePrintSettings.UsesStandard(docType) gates the source. StandardTypes, declared just
    /// above for the same initialisation-order reason, is each entry's Only list.
    /// </summary>
    private static readonly Def[] BankFields =
    {
        T("bank.l1", "Bank account 1", "The first bank account that prints on this kind of document, on one line (bank, account name, A/C, IBAN, SWIFT, branch, currency).", "الحساب المصرفي 1", only: StandardTypes),
        T("bank.l2", "Bank account 2", "The second bank account that prints on this kind of document. Blank when there is none.", "الحساب المصرفي 2", only: StandardTypes),
        T("bank.l3", "Bank account 3", "The third bank account that prints on this kind of document. Blank when there is none.", "الحساب المصرفي 3", only: StandardTypes),
    };

    /// <summary>
    /// Gated like the bank lines: UsesStandard decides the source and StandardTypes decides each
    /// entry. The Arabic footer and the Arabic remarks entries carry no Arabic label of their own.
    /// </summary>
    private static readonly Def[] PrintFields =
    {
        T("print.footerLine", "Footer line", "The footer line of the print profile, e.g. Thank you for your business.", "سطر التذييل", only: StandardTypes),
        T("print.footerLineAr", "Footer line (Arabic)", "The Arabic footer line.", only: StandardTypes),
        T("print.remarksEn", "Default remarks", "The default remarks of this kind of document; blank when the document has its own notes.", "الملاحظات الافتراضية", only: StandardTypes),
        T("print.remarksAr", "Default remarks (Arabic)", "The Arabic default remarks.", only: StandardTypes),
    };

    // The document's own "next service": date and kilometres, blank on
    // every document with none. Offered on invoices, proformas, quotations
    // and sales orders.
    private static readonly string[] NextServiceTypes = { "SI", "PFI", "SQ", "SO" };

    /// <summary>
    /// NextServiceTypes, just above, serves both as the source gate in SourcesCore and as each
    /// entry's Only list. The two checks therefore always agree on the same four types, and both
    /// compare ignoring case.
    /// </summary>
    private static readonly Def[] NextServiceFields =
    {
        T("nextService.date", "Next service date", "The date of the next service typed on the invoice, in the company date format. Blank when none.", "تاريخ الصيانة القادمة", only: NextServiceTypes),
        T("nextService.km", "Next service km", "The kilometres of the next service typed on the invoice. Blank when none.", "كيلومترات الصيانة القادمة", only: NextServiceTypes),
        T("nextService.line", "Next service line", "One line: 20/04/2027 or at 45,000 km. Blank when none.", "سطر الصيانة القادمة", only: NextServiceTypes),
        T("nextService.lineAr", "Next service line (Arabic)", "The same line in Arabic.", null, NextServiceTypes),
    };

    // Document types that carry a document-level discount (before or after
    // tax).
    private static readonly string[] DiscountTypes =
        { "SQ", "SO", "PFI", "SI", "SR", "PO", "PI", "PR" };

    // The voucher types: a settlement discount prints under its own
    // Settings switch.
    private static readonly string[] VoucherDiscountTypes = { "RV", "PV" };

    /// <summary>
    /// M sets Needs to money by default, so every plain amount here turns off on a profile without
    /// money. VAT amounts use vat, and the base-currency amounts use vatBase or moneyBase, which
    /// also turn off on JCE. DiscountTypes and VoucherDiscountTypes must stay above this array, or
    /// the Only lists would be null. The show-flags are yesno with no Needs, so on a listed type
    /// they apply whenever the totals source does.
    /// </summary>
    private static readonly Def[] TotalsFields =
    {
        M("totals.subtotal", "Sub-total", "Sum of the lines before document discount and VAT. When this document hides its discounts it equals the taxable amount.", "المجموع الفرعي"),
        M("totals.discount", "Discount (before tax)", "Document-level discount taken off before VAT. Blank when there is none, or when this document hides its discounts.", "الخصم"),
        M("totals.taxable", "Taxable amount", "Amount subject to VAT.", "المبلغ الخاضع للضريبة", needs: "vat"),
        M("totals.vatTotal", "VAT total", "Total VAT on the document.", "إجمالي الضريبة", needs: "vat"),
        // A foreign-currency invoice must also state the VAT in dirhams
        // (UAE VAT Art. 59): these carry the amounts in the base currency.
        M("totals.taxableBase", "Taxable amount in AED", "Foreign-currency document: the taxable amount in dirhams, exactly as posted to the VAT ledger (vat_entry) at the document's exchange rate. Blank on an AED document or an unposted draft.", "المبلغ الخاضع بالدرهم", needs: "vatBase"),
        M("totals.vatTotalBase", "VAT amount in AED", "Foreign-currency document: the VAT in dirhams (UAE VAT requires it beside the foreign amount), exactly as posted to the VAT ledger (vat_entry). Blank on an AED document or an unposted draft.", "مبلغ الضريبة بالدرهم", needs: "vatBase"),
        M("totals.grandTotalBase", "Total in AED", "Foreign-currency document: the grand total in dirhams at the document's exchange rate (the figure the reports show). Blank on an AED document or an unposted draft.", "الإجمالي بالدرهم", needs: "moneyBase"),
        M("totals.rounding", "Rounding", "Rounding adjustment applied to reach the grand total.", "التقريب"),
        M("totals.grandTotal", "Grand total", "The amount due, including VAT.", "الإجمالي"),
        // A posted invoice's running account: what has been settled and
        // what is still open. Blank on an unposted draft and every other
        // document.
        new("totals.paid", "Paid", "What has been settled on a posted invoice (blank on anything else): the total less the open balance.",
            "money", "money", LabelAr: "المدفوع", Only: ["SI"], Needs: "money"),
        new("totals.balance", "Balance due", "What is still open on a posted invoice, in the books (blank on anything else).",
            "money", "money", LabelAr: "المتبقي", Only: ["SI"], Needs: "money"),
        T("totals.amountInWordsEn", "Amount in words (English)", "The amount payable written out in English, e.g. Five hundred dirhams only.", "المبلغ بالكلمات (إنجليزي)", needs: "money"),
        T("totals.amountInWordsAr", "Amount in words (Arabic)", "The amount payable written out in Arabic.", "المبلغ بالكلمات (عربي)", needs: "money"),
        // The totals block's three parts: discount before tax, discount
        // after tax and the amount payable. Zero / blank when the document
        // has no after-tax discount.
        new("totals.discountBeforeTax", "Discount (before tax)", "The discount on the whole document given before VAT: it reduces the taxable amount and the VAT. The same figure as Discount.",
            "money", "money", LabelAr: "الخصم قبل الضريبة", Only: DiscountTypes, Needs: "money"),
        new("totals.discountAfterTax", "Discount (after tax)", "The discount taken off the total including VAT, with everything recomputed: the taxable amount, the VAT and the Grand total are already the reduced ones. 0 when there is none; shown whatever the print settings say (use Show discount after tax to follow them).",
            "money", "money", LabelAr: "الخصم بعد الضريبة", Only: DiscountTypes, Needs: "money"),
        new("totals.amountPayable", "Amount payable", "What the customer (or supplier) pays, VAT included: the Grand total (it already has the discount after tax taken off).",
            "money", "money", LabelAr: "المبلغ المستحق", Only: DiscountTypes, Needs: "money"),
        // Rows blank unless this kind of document prints the discount after
        // tax; bind a label to a row to leave it out whenever its value is
        // blank.
        new("totals.afterTaxLine", "Discount after tax (as printed)", "The discount after tax when the print settings show it and the document has one; blank otherwise (bind this to leave the row out). When it prints, Net (taxable), VAT and Grand total above it are the figures BEFORE the discount.",
            "money", "money", LabelAr: "الخصم بعد الضريبة (كما يطبع)", Only: DiscountTypes, Needs: "money"),
        new("totals.payableLine", "Amount payable (as printed)", "The amount payable when the print settings show the discount after tax and the document has one; blank otherwise.",
            "money", "money", LabelAr: "المبلغ المستحق (كما يطبع)", Only: DiscountTypes, Needs: "money"),
        new("totals.vatIncludedLine", "VAT in the amount payable (as printed)", "The VAT contained in the amount payable, when the print settings show the discount after tax and the document has one; blank otherwise.",
            "money", "money", LabelAr: "الضريبة ضمن المبلغ المستحق", Only: DiscountTypes, Needs: "money"),
        new("totals.roundingLine", "Rounding (as printed)", "The fil that rounding leaves when the print hides the discount after tax (so Net + VAT + this = the Grand total); blank otherwise.",
            "money", "money", LabelAr: "التقريب (كما يطبع)", Only: DiscountTypes, Needs: "money"),
        // The per-document print settings behind the rows above.
        new("totals.showDiscountBeforeTax", "Show discount (before tax)", "True when Settings > Workshop > Printing says this kind of document prints its discount before tax.", "yesno", null, Only: DiscountTypes),
        new("totals.showDiscountAfterTax", "Show discount (after tax)", "True when Settings > Workshop > Printing says this kind of document prints its discount after tax. When false and the document has one, the page prints only the reduced totals (Grand total = the amount payable).", "yesno", null, Only: DiscountTypes),
        // Settlement-discount totals on receipt / payment vouchers.
        new("totals.settlementDiscount", "Settlement discount", "A receipt or payment voucher's settlement discount (given after the invoice and its VAT); blank when there is none or the print settings hide it.", "money", "money", LabelAr: "خصم التسوية", Only: VoucherDiscountTypes, Needs: "money"),
        new("totals.settled", "Settled against invoices", "Cash plus the settlement discount: what the voucher settled on the invoices. Blank when there is no settlement discount or it is hidden.", "money", "money", LabelAr: "المسدد من الفواتير", Only: VoucherDiscountTypes, Needs: "money"),
        new("totals.showSettlementDiscount", "Show settlement discount", "True when Settings > Workshop > Printing says vouchers print their settlement discount.", "yesno", null, Only: VoucherDiscountTypes),
        new("totals.totalBeforeAfterTaxDiscount", "Total before discount (after tax)", "The VAT-inclusive total before the after-tax discount (grand total - rounding + discount). Blank when there is no after-tax discount.",
            "money", "money", LabelAr: "الإجمالي قبل الخصم", Only: DiscountTypes, Needs: "money"),
        // A receipt or payment voucher's own discount: the whole discount,
        // the same net of VAT, and the VAT part. Blank when the voucher has
        // no discount, and when the print settings hide it.
        MA("totals.voucherDiscount", "Voucher discount (total)", "The voucher's whole discount, VAT included (before tax: the entered net plus its VAT). Blank when there is none or when discounts are hidden for this document.", "الخصم (الإجمالي)", new[] { "RV", "PV" }),
        MA("totals.voucherDiscountNet", "Voucher discount (net of VAT)", "The discount without its VAT. For a discount after tax this is the whole discount.", "الخصم (صافي الضريبة)", new[] { "RV", "PV" }),
        MA("totals.voucherDiscountVat", "Voucher discount (VAT adjusted)", "The VAT part of a discount given before or after tax. Blank for a settlement discount.", "ضريبة الخصم المعدلة", new[] { "RV", "PV" }),
        // What kind of discount that was. Blank when the voucher has no
        // discount or that kind is hidden.
        T("totals.voucherDiscountMode", "Voucher discount type", "Discount (before tax), Discount (after tax, VAT-inclusive) or Settlement discount. Blank when there is no discount to show.", "نوع الخصم", new[] { "RV", "PV" }, needs: "money"),
        // What the voucher cleared on the invoices: the money received or
        // paid plus the discount. Blank when the voucher has no discount,
        // or it is hidden.
        MA("totals.voucherSettled", "Total settled against invoices", "The amount received or paid plus the discount: what the voucher clears on the invoices. Blank when there is no discount to show.", "إجمالي المسدد من الفواتير", new[] { "RV", "PV" }),
    };

    /// <summary>
    /// Row fields of lines[], with paths relative to a row. One array serves both item lines and
    /// journal lines. Needs journal turns the account columns off on every other family, and money
    /// or vat turn the amount columns off where the profile lacks them. Every entry stays in
    /// LineRowPaths, so a template that names any of them still passes RowFields.
    /// </summary>
    private static readonly Def[] LineFields =
    {
        N("lineNo", "Line no.", "The line's position on the document: 1, 2, 3…", null, "م"),
        T("itemCode", "Item code", "The item's code in your master list.", "رمز الصنف"),
        T("description", "Description", "The line description (the item name unless you typed another).", "الوصف"),
        new("itemImage", "Item picture", "The item's main picture (item master, Pictures tab), drawn small in this column. Blank when the item has none. Use it as an Image column.",
            "image", null, "image", "صورة الصنف", Needs: "pictures"),
        T("codeDesc", "Item code + description", "Code and description together in one cell: ITM-0001 — Basmati Rice.", "الصنف والوصف"),
        N("qty", "Quantity", "Quantity on the line.", "qty", "الكمية"),
        T("uom", "Unit", "Unit of measure, e.g. PCS or BAG.", "الوحدة"),
        M("rate", "Rate", "Unit price on the line.", "السعر"),
        N("discPct", "Discount %", "Discount percentage on the line.", "percent", "خصم %", needs: "money"),
        M("discAmt", "Discount amount", "Discount amount on the line.", "قيمة الخصم", needs: "money"),
        // The cost centres chosen on the line. Blank when the line did not
        // choose them.
        T("costCenter", "Line cost centre", "The cost-centre code chosen on this line (blank when the line follows the document).", "مركز تكلفة السطر", needs: "centres"),
        T("jobCenter", "Line job centre", "The job-centre code chosen on this line (blank when the line follows the document).", "مركز عمل السطر", needs: "centres"),
        T("projectCenter", "Line project centre", "The project-centre code chosen on this line (blank when the line follows the document).", "مركز مشروع السطر", needs: "centres"),
        // The per-line discount-rule columns. Blank when the line came from
        // no rule.
        new("discountRuleId", "Discount rule id", "Internal reference — not meant for printing.", "text", null, "field", null, Deprecated: true, Needs: "money"),
        T("discountRuleCode", "Discount rule code", "Code of the discount rule that applied.", only: null, needs: "money"),
        T("discountRuleName", "Discount rule", "Name of the discount rule that applied.", only: null, needs: "money"),
        T("discountDetailId", "Discount detail", "Reference of the discount detail.", only: null, needs: "money"),
        T("discountReason", "Discount reason", "Why a manual discount was given.", only: null, needs: "money"),
        T("taxCode", "VAT code", "The VAT code on the line, e.g. SR5.", "رمز الضريبة", needs: "vat"),
        N("vatRate", "VAT rate %", "VAT rate on the line, in percent.", "percent", "نسبة الضريبة", needs: "vat"),
        // The taxable amount and VAT on the line (UAE VAT Art. 59).
        M("taxable", "Taxable amount", "Line amount subject to VAT (UAE VAT Art. 59 wants it per line).", "المبلغ الخاضع", needs: "vat"),
        M("vatAmt", "VAT amount", "VAT charged on the line.", "مبلغ الضريبة", needs: "vat"),
        T("vatDisplay", "VAT amount + rate", "VAT amount with its rate in one cell: 2.50 (5%).", null, null, needs: "vat"),
        T("vatPct", "VAT rate (text)", "The VAT rate as text: 5%.", "نسبة الضريبة", only: GaragePrintSettings.PrintDocTypes, needs: "vat"),
        M("lineTotal", "Line total", "Line amount including VAT.", "إجمالي السطر", needs: "money"),
        T("kind", "Line kind", "SERVICES, LABOUR, PARTS or OTHER: the section the line belongs to on a Detailed print.", "نوع البند", only: GaragePrintSettings.PrintDocTypes),
        T("section", "Section", "The section's bilingual name: Services · الخدمات. Group a table on this field.", "القسم", only: GaragePrintSettings.PrintDocTypes),
        N("sectionNo", "Section order", "1 Services, 2 Labour, 3 Parts, 4 Other: the order the sections print in.", only: GaragePrintSettings.PrintDocTypes),
        // A sales line also carries "qty" and "uom" separately (above);
        // this cell joins them as "2 PCS".
        T("qtyUom", "Quantity + unit", "Quantity with its unit in one cell: 2 PCS, 1.5 HR.", "الكمية والوحدة", only: GaragePrintSettings.PrintDocTypes),
        // An estimate line's customer answer; blank while the customer has
        // not answered yet. Only estimates keep the column.
        T("approval", "Customer answer", "Where the customer's answer to the line stands: Approved, Not approved, Declined (estimates).", "موافقة العميل", only: ["JCE"]),
        T("warehouseCode", "Warehouse", "The warehouse this line moves stock in or out of.", "المستودع"),
        T("rackCode", "Rack", "The rack / bin location.", "الرف"),
        T("batchNo", "Batch no.", "The batch number, for batch-tracked items.", "رقم الدفعة"),
        D("expiryDate", "Expiry date", "The batch expiry date.", "تاريخ الانتهاء"),
        T("serialNos", "Serial / IMEI numbers", "Serial or IMEI numbers, comma-separated.", "الأرقام التسلسلية"),
        T("sourceDocNo", "Source document no.", "The quotation / order / delivery note this line came from."),
        T("sourceDocType", "Source document type", "Type code of the source document (SO, DN…)."),
        D("sourceDocDate", "Source document date", "Date of the source document."),
        N("sourceLineNo", "Source line no.", "The line number on the source document."),
        T("sourceLpoNo", "Source LPO no.", "The LPO number on the source document."),
        D("sourceLpoDate", "Source LPO date", "The LPO date on the source document."),
        T("sourceLocation", "Source location", "The location on the source document."),
        // The reverse-charge cells of a line.
        T("rcmCategoryCode", "RCM category", "The reverse-charge category of the line.", needs: "vat"),
        M("rcmTaxableValue", "RCM taxable value", "Taxable value under the reverse-charge mechanism.", needs: "vat"),
        // The per-line mandatory reverse-charge sentence; doc.rcmStatement
        // is the single document-level one.
        T("rcmStatement", "RCM statement", "The reverse-charge sentence for this line.", needs: "vat"),
        T("rcmStatementAr", "RCM statement (Arabic)", "The Arabic reverse-charge sentence for this line.", needs: "vat"),
        // A journal's lines are ledger accounts, not items.
        T("accountCode", "Account", "The ledger account code the line posts to.", "الحساب", needs: "journal"),
        T("accountName", "Account name", "The ledger account name.", "اسم الحساب", needs: "journal"),
        T("narration", "Narration", "The line narration.", "البيان", needs: "journal"),
        M("debit", "Debit", "Debit amount.", "مدين", needs: "journal"),
        M("credit", "Credit", "Credit amount.", "دائن", needs: "journal"),
    };

    /// <summary>
    /// The payments source always applies, but amount is built by M and so carries Needs money. On
    /// a profile without money it is marked not applicable while the mode and reference columns
    /// stay on.
    /// </summary>
    private static readonly Def[] PaymentFields =
    {
        N("lineNo", "Row no.", "The payment's position: 1, 2, 3…"),
        T("mode", "Payment mode", "The payment mode as recorded on the document.", "طريقة الدفع"),
        T("modeCode", "Payment mode code", "The payment mode's short code, e.g. CASH."),
        T("modeName", "Payment mode name", "The payment mode's display name, e.g. Cash or Card.", "طريقة الدفع"),
        T("refNo", "Reference", "Cheque / card authorisation / transfer reference.", "المرجع"),
        M("amount", "Amount", "The amount paid in this mode.", "المبلغ"),
    };

    // The estimate's own text (Introduction, Scope of work, Terms &
    // Conditions), one row per line.
    private static readonly Def[] EstimateTextRowFields =
    {
        T("text", "Line", "One line of the text as it was typed (a blank row is a paragraph gap).", "السطر"),
    };

    /// <summary>
    /// The sections source applies only with HasLines and GaragePrintSettings.Applies. Net and VAT
    /// need vat; total is built by M and needs money. On a profile with money but no VAT, label,
    /// kind, count and total stay applicable.
    /// </summary>
    private static readonly Def[] SectionFields =
    {
        T("label", "Section", "The section's bilingual name: Services · الخدمات.", "القسم"),
        T("kind", "Section code", "SERVICES, LABOUR, PARTS or OTHER."),
        N("count", "Lines", "How many lines the section has."),
        M("taxable", "Net", "The section's amount before VAT.", "الصافي", needs: "vat"),
        M("vat", "VAT", "The VAT on the section.", "الضريبة", needs: "vat"),
        M("total", "Total", "The section's total including VAT.", "الإجمالي"),
    };

    /// <summary>
    /// vat and vatAmt hold the same figure under two names, and both land in VatRowPaths, so a
    /// table written with either name validates. The source is gated on HasVat, and each amount
    /// built by M also needs money.
    /// </summary>
    private static readonly Def[] VatSummaryFields =
    {
        T("taxCode", "VAT code", "The VAT code, e.g. SR5.", "رمز الضريبة"),
        N("vatRate", "VAT rate %", "The VAT rate, in percent.", "percent", "نسبة الضريبة"),
        M("taxable", "Taxable amount", "Amount subject to this VAT code.", "المبلغ الخاضع"),
        M("vat", "VAT amount", "VAT charged under this code.", "مبلغ الضريبة"),
        M("total", "Total", "Taxable amount plus VAT for this code.", "الإجمالي"),
        M("vatAmt", "VAT amount (older name)", "Same as VAT amount — kept so older templates still print.", null, "money"),
    };

    /// <summary>
    /// Label-only entries. Label sources are built with a null profile, so Applicable is never
    /// called on them, and the Needs values given here (null) never take effect. Every item field
    /// is therefore applicable on a label. The barcode entry is the only one here whose Element is
    /// barcode.
    /// </summary>
    private static readonly Def[] ItemFields =
    {
        T("item.code", "Item code (SKU)", "The item's code in your master list.", "رمز الصنف"),
        T("item.name", "Item name", "The item's name.", "اسم الصنف"),
        I("item.image", "Item picture", "The item's main picture from the item master. Blank when it has none.", "صورة الصنف"),
        T("item.nameAr", "Item name (Arabic)", "The item's Arabic name.", "اسم الصنف بالعربية"),
        new("item.barcode", "Barcode", "The item's barcode number — drop it to draw a scannable barcode.",
            "text", null, "barcode", "الباركود"),
        M("item.price", "Selling price", "The item's selling price.", "السعر", needs: null),
        // The item cost written in the company's secret cost code.
        T("item.secretCost", "Secret cost code", "The item cost written in your private cost cipher (Settings ▸ Labels).", "رمز التكلفة السري"),
        T("item.batch", "Batch", "The batch number, for batch-tracked items.", "الدفعة"),
        D("item.expiry", "Expiry date", "The batch expiry date.", "تاريخ الانتهاء"),
        T("item.unit", "Unit", "The item's selling unit of measure, e.g. PCS or BAG.", "الوحدة"),
        T("item.brand", "Brand", "The item's brand.", "العلامة التجارية"),
        T("item.category", "Category", "The item's category.", "الفئة"),
        T("item.group", "Group", "The item's group.", "المجموعة"),
        // Catalogue prices. Blank when the item has no rate in that list.
        M("item.mrp", "MRP", "The printed maximum retail price: the item's rate in the price list coded or named MRP. Blank when there is none.", "السعر الأقصى", needs: null),
        M("item.price2", "Price (2nd list)", "The item's rate in the company's second active sales price list (by code).", "السعر (القائمة الثانية)", needs: null),
        T("item.price2Name", "2nd price list name", "The name of that second price list, e.g. Wholesale.", "اسم القائمة الثانية"),
        M("item.price3", "Price (3rd list)", "The item's rate in the company's third active sales price list (by code).", "السعر (القائمة الثالثة)", needs: null),
        T("item.price3Name", "3rd price list name", "The name of that third price list, e.g. Distributor.", "اسم القائمة الثالثة"),
        // Blank for items printed without a serial.
        T("item.serial", "Serial no.", "The serial number, for a serial-tracked item printed from a document.", "الرقم التسلسلي"),
        // Where the item physically sits.
        T("item.warehouse", "Warehouse", "The warehouse where the item mostly sits, by name.", "المستودع"),
        T("item.rack", "Rack / shelf", "The rack the item is on in that warehouse.", "الرف"),
        T("item.supplier", "Supplier", "The supplier the item was last bought from.", "المورد"),
        N("item.qty", "Quantity", "The quantity on the document line the label comes from (a received quantity, for example).", "qty", "الكمية"),
        // The number of labels of this item printed.
        N("item.copies", "Copies", "How many labels of this item are printed.", null, "عدد النسخ"),
    };

    // The company block of a label.
    private static readonly Def[] LabelCompanyFields =
    {
        T("company.name", "Name", "Your company name (Settings ▸ Company).", "اسم الشركة"),
        I("company.logo", "Logo", "Your logo image.", "الشعار"),
        I("company.headerImage", "Header image", "A full-width letterhead image.", "صورة الترويسة"),
        I("company.footerImage", "Footer image", "A full-width footer image.", "صورة التذييل"),
        I("company.stamp", "Stamp", "Your company stamp image.", "الختم"),
        I("company.signature", "Signature", "Your authorised signature image.", "التوقيع"),
    };

    /// <summary>
    /// Helper functions the designer lists beside the fields, each with a name, a signature, a
    /// description and an example. Nothing in this class evaluates them or checks a template
    /// against them; the array is handed out as it stands.
    /// </summary>
    public static readonly IReadOnlyList<DictionaryFunctionDto> Functions = new[]
    {
        new DictionaryFunctionDto("AmountInWords", "AmountInWords(amount, 'en' | 'ar')",
            "Writes an amount in words. English follows Settings ▸ Regional ▸ Amount in words (million or lakh/crore).",
            "AmountInWords(totals.grandTotal, 'en')"),
        new DictionaryFunctionDto("Format", "Format(value, 'money' | 'qty' | 'date')",
            "Formats a value the way a money, quantity or date field would.",
            "Format(totals.grandTotal, 'money')"),
        new DictionaryFunctionDto("IF", "IF(condition, then, else)",
            "Chooses between two values.",
            "IF(totals.discount > 0, 'Discounted', '')"),
        new DictionaryFunctionDto("SUM", "SUM(field)",
            "Adds a line field over all rows (display only).",
            "SUM(lineTotal)"),
        new DictionaryFunctionDto("COUNT", "COUNT()",
            "Number of lines on the document.",
            "COUNT()"),
        new DictionaryFunctionDto("MIN / MAX / AVG", "MAX(field)",
            "Smallest, largest or average of a line field.",
            "MAX(rate)"),
        new DictionaryFunctionDto("ROUND", "ROUND(value, decimals)",
            "Rounds a number.",
            "ROUND({qty} * {rate}, 2)"),
        new DictionaryFunctionDto("CONCAT", "CONCAT(a, b, …)",
            "Joins text together.",
            "CONCAT(party.name, ' - ', doc.docNo)"),
        new DictionaryFunctionDto("UPPER / LOWER / TRIM", "UPPER(text)",
            "Changes case or trims spaces.",
            "UPPER(party.name)"),
        new DictionaryFunctionDto("COALESCE", "COALESCE(a, b, …)",
            "The first value that is not blank.",
            "COALESCE(party.nameAr, party.name)"),
        new DictionaryFunctionDto("ROWNUM", "ROWNUM()",
            "The line's serial number inside a table column.",
            "ROWNUM()"),
        new DictionaryFunctionDto("PAGE / PAGES / PAGEOF", "PAGEOF()",
            "Page numbers: 'Page 2 of 3'.",
            "PAGEOF()"),
        new DictionaryFunctionDto("TODAY / NOW / TIME", "TODAY()",
            "The print date / date and time / time.",
            "TODAY()"),
    };

    // Image paths and path formats, taken from the entries above.
    private static readonly IReadOnlySet<string> ImagePaths =
        new[] { DocFields, PartyFields, CompanyFields, TotalsFields, ItemFields, LabelCompanyFields }
            .SelectMany(defs => defs).Where(d => d.Type == "image").Select(d => d.Path).ToHashSet(System.StringComparer.Ordinal);

    /// <summary>
    /// This map and ImagePaths above read only the doc, party, company, totals, item and
    /// label-company arrays. An entry in any other array, such as InsuranceFields or LineFields,
    /// gets null from FormatOfPath and false from IsImagePath. GroupBy keeps the first entry's
    /// format, so a path repeated across arrays cannot make ToDictionary throw while the class
    /// initialises.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PathFormats =
        new[] { DocFields, PartyFields, CompanyFields, TotalsFields, ItemFields, LabelCompanyFields }
            .SelectMany(defs => defs).Where(d => d.Format is not null)
            .GroupBy(d => d.Path).ToDictionary(g => g.Key, g => g.First().Format!, System.StringComparer.Ordinal);

    /// <summary>
    /// The paths a template may use, derived from the entries above so a new
    /// field reaches the picker and the validator together.
    /// </summary>
    public static IReadOnlySet<string> DocumentScalarPaths { get; } =
        DocFields.Select(d => d.Path)
            .Concat(PartyFields.Select(d => d.Path))
            .Concat(CompanyFields.Select(d => d.Path))
            .Concat(InsuranceFields.Select(d => d.Path))
            .Concat(GarageFields.Select(d => d.Path))
            .Concat(BankFields.Select(d => d.Path))
            .Concat(PrintFields.Select(d => d.Path))
            .Concat(NextServiceFields.Select(d => d.Path))
            .Concat(TotalsFields.Select(d => d.Path)).ToHashSet(System.StringComparer.Ordinal);

    /// <summary>A label template's paths: the item fields and the label
    /// company fields (a label never carries a document or a party).</summary>
    public static IReadOnlySet<string> LabelScalarPaths { get; } =
        ItemFields.Select(d => d.Path).Concat(LabelCompanyFields.Select(d => d.Path))
            .ToHashSet(System.StringComparer.Ordinal);

    /// <summary>
    /// The "Repeat rows" binding names a template may name. Each array the
    /// print document carries has its own row fields (<see cref="RowFields"/>).
    /// </summary>
    public static IReadOnlySet<string> TableBindings { get; } = new HashSet<string>(
        new[]
        {
            "lines[]", "payments[]", "vatSummary[]", "sections[]", "allocations[]",
            // The estimate's own text (Introduction / Scope of work /
            // Terms & Conditions, one row per line).
            "estIntro[]", "estScope[]", "estTerms[]",
        },
        System.StringComparer.Ordinal);

    /// <summary>The closed fields of a "Repeat rows" table, by binding;
    /// unknown binding means the line set, the default a new table gets.</summary>
    public static IReadOnlySet<string> RowFields(string? tableBinding) =>
        NormaliseTable(tableBinding) switch
        {
            "payments[]" => PaymentRowPaths,
            "vatSummary[]" => VatRowPaths,
            "sections[]" => SectionRowPaths,
            "allocations[]" => AllocationRowPaths,
            // The three estimate-text sets: same field names (text), so one
            // path set answers all three bindings.
            "estIntro[]" or "estScope[]" or "estTerms[]" => EstimateTextRowPaths,
            _ => LineRowPaths,
        };

    // A binding saved without the trailing "[]" is read as the array; no
    // binding means lines[].
    private static string NormaliseTable(string? b)
    {
        // A null binding means the default lines[]. Surrounding spaces are trimmed before the
        // suffix test, so " payments[] " is read as payments[].
        var t = (b ?? "lines[]").Trim();
        // Adds [] when it is missing: payments becomes payments[]. An unknown name such as parts
        // becomes parts[], which RowFields does not match, so it answers with the line paths.
        // Matching is ordinal, so Payments becomes Payments[] and also falls through to the line
        // paths.
        return t.EndsWith("[]", System.StringComparison.Ordinal) ? t : t + "[]";
    }

    /// <summary>
    /// Derived from LineFields, so it holds every line path whatever the document type, deprecated
    /// and journal columns included. The company's itemCustom_ columns are built per call in
    /// Sources and are not in it. The ordinal comparer makes row paths case-sensitive: Qty does not
    /// match qty.
    /// </summary>
    private static readonly IReadOnlySet<string> LineRowPaths = LineFields.Select(d => d.Path).ToHashSet(System.StringComparer.Ordinal);
    /// <summary>
    /// Payment row paths from PaymentFields. lineNo appears here and in the line set, but each set
    /// is checked only for its own binding.
    /// </summary>
    private static readonly IReadOnlySet<string> PaymentRowPaths = PaymentFields.Select(d => d.Path).ToHashSet(System.StringComparer.Ordinal);
    /// <summary>
    /// Section row paths. kind and taxable share their names with line paths, but a sections[]
    /// table is checked only against this set.
    /// </summary>
    private static readonly IReadOnlySet<string> SectionRowPaths = SectionFields.Select(d => d.Path).ToHashSet(System.StringComparer.Ordinal);
    /// <summary>
    /// The one path, text, answers estIntro[], estScope[] and estTerms[] alike, since all three
    /// tables are built from EstimateTextRowFields.
    /// </summary>
    private static readonly IReadOnlySet<string> EstimateTextRowPaths = EstimateTextRowFields.Select(d => d.Path).ToHashSet(System.StringComparer.Ordinal);
    /// <summary>
    /// Written out directly rather than derived from a Def array, and no source in SourcesCore
    /// offers allocations[]. A path added here becomes valid in an allocations[] table without any
    /// picker entry, label or example.
    /// </summary>
    private static readonly IReadOnlySet<string> AllocationRowPaths = new HashSet<string>(new[]
    {
        "lineNo", "docNo", "docDate", "docTotal",
        // The allocation rows also carry the job number and the car beside
        // each amount.
        "amount", "jobNo", "plate", "vin",
    }, System.StringComparer.Ordinal);
    /// <summary>
    /// Derived from VatSummaryFields, which stands above it, so it holds both vat and the older
    /// vatAmt alongside taxCode, vatRate, taxable and total.
    /// </summary>
    private static readonly IReadOnlySet<string> VatRowPaths = VatSummaryFields.Select(d => d.Path).ToHashSet(System.StringComparer.Ordinal);
}
