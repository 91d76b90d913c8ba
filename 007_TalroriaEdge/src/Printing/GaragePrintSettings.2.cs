using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// The shop's print profile — an OWNER setting, so whoever opens the Print
/// dialog for an order gets what the shop chose, not a default. One row in
/// <c>app_setting</c> as JSON (key "garage.print"); bad data falls back to
/// defaults field by field rather than failing.
/// </summary>
public static class GaragePrintSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The documents that print through the shop's print settings (see
    /// <see cref="Applies"/>).
    /// </summary>
    public static readonly string[] PrintDocTypes = ["SI", "PFI", "SQ", "SO", "JC", "AWV", "JCE"];

    /// <summary>
    /// Further documents that print through the ONE standard page too
    /// (see <see cref="UsesStandard"/>).
    /// </summary>
    public static readonly string[] StandardExtraTypes = ["SR", "DN", "RV", "PV", "ADR", "ADP", "EXP", "CONTRA", "JV", "ADJ"];

    /// <summary>
    /// THE paint's contract: a one-shot resolution from DOCUMENT TYPE to
    /// (family, paper, fields on, terms) in effect RIGHT NOW — what one
    /// fetch needs.
    /// </summary>
    public sealed record Choice(
        string Family,
        string Paper,
        string Variant,
        IReadOnlyDictionary<string, bool> Show,
        string TermsEn,
        string TermsAr,
        /// <summary>
        /// Fields this particular job leaves out, INSIDE a shown group.
        /// Empty, the default, prints everything shown.
        /// </summary>
        IReadOnlySet<string> Blank = null,
        /// <summary>
        /// The values THIS document prints its fields from. Null keeps
        /// the page's own resolution.
        /// </summary>
        GarageStandardLayout.PrintFacts Facts = null,
        /// <summary>
        /// THIS document's paper profile. Null keeps the page's own
        /// resolution.
        /// </summary>
        GaragePrintProfileDto Profile = null)
    {
        // A field is on only when the choice names it and switches it on.
        public bool On(string key) => Show.TryGetValue(key, out var v) && v;
        /// <summary>
        /// Each discount is its own field — a missing key means on.
        /// </summary>
        public bool BeforeShown => !Show.TryGetValue("discountBeforeTax", out var v) || v;
        /// <summary>
        /// Like BeforeShown, a missing key counts as on.
        /// </summary>
        public bool AfterShown => !Show.TryGetValue("discountAfterTax", out var v) || v;
        /// <summary>
        /// The THIRD discount — the part agreed only when paid.
        /// </summary>
        public bool SettlementShown => !Show.TryGetValue("settlementDiscount", out var v) || v;
        /// <summary>Every named field is left out of this piece of work.</summary>
        public bool Gone(params string[] paths) =>
            Blank is { } b && paths.All(b.Contains);
    }

    /// <summary>The three families and the fields each starts with switched on.</summary>
    private static readonly Dictionary<string, string[]> DefaultOn = new(StringComparer.Ordinal)
    {
        ["jobCard"] = ["checkIn", "promised", "checkOut", "odometerIn", "odometerOut", "fuel",
            "advisor", "technicians", "bay", "jobNo", "vin", "plate", "complaints", "notes",
            "signatureCustomer", "signatureAdvisor", "itemCodes", "uom", "receivedBy",
            "customerAddress", "driver", "amountInWords", "terms", "orderRefs"],
        ["estimate"] = ["checkIn", "promised", "odometerIn", "advisor", "jobNo", "insurance",
            "vin", "plate", "customerTrn", "complaints", "notes", "signatureCustomer",
            "itemCodes", "uom", "vatPerLine", "customerAddress", "driver", "bank",
            "amountInWords", "terms", "orderRefs"],
        ["invoice"] = ["checkIn", "checkOut", "odometerIn", "odometerOut", "advisor", "jobNo", "insurance",
            "vin", "plate", "customerTrn",
            "notes", "warranty", "signatureCustomer", "signatureAdvisor", "itemCodes", "uom",
            "vatPerLine", "receivedBy", "customerAddress", "driver", "bank", "amountInWords", "terms", "nextService",
            "orderRefs"]
    };

    /// <summary>A family at its defaults (used as the repair baseline).</summary>
    public static GaragePrintFamilyDto DefaultFamily(string family)
    {
        // Throws for a name outside jobCard, estimate and invoice.
        var on = DefaultOn[family];
        // Every known show key gets an entry, on only when this family's list names it, so Repair
        // can always index defaults.Show[k].
        var show = GaragePrintKeys.ShowKeys.ToDictionary(k => k, k => on.Contains(k, StringComparer.Ordinal),
            StringComparer.Ordinal);
        return new GaragePrintFamilyDto("A4", "summary", show, "", "");
    }

    public static GaragePrintSettingsDto Defaults() => new(
        DefaultFamily("jobCard"), DefaultFamily("estimate"), DefaultFamily("invoice"),
        DefaultDiscounts());

    /// <summary>
    /// The default switch set keyed by FAMILY — each discount has its own
    /// switch, all on.
    /// </summary>
    public static Dictionary<string, GaragePrintDiscountShowDto> DefaultDiscounts() =>
        GaragePrintDiscountKeys.Families.ToDictionary(k => k, _ => new GaragePrintDiscountShowDto(true, true, true), StringComparer.Ordinal);

    /// <summary>
    /// What the shop's SAVED setting means TODAY. Missing families fall back
    /// to the defaults.
    /// </summary>
    public static Dictionary<string, GaragePrintDiscountShowDto> RepairDiscounts(
        IReadOnlyDictionary<string, GaragePrintDiscountShowDto> stored) =>
        GaragePrintDiscountKeys.Families.ToDictionary(k => k,
            k => stored is not null && stored.TryGetValue(k, out var v) && v is not null
                ? v
                : new GaragePrintDiscountShowDto(true, true, true),
            StringComparer.Ordinal);

    /// <summary>
    /// One discounts TRIAD for a document TYPE, from the settings group its
    /// family maps to. Unknown types, or a family with nothing saved, show
    /// every discount.
    /// </summary>
    public static GaragePrintDiscountShowDto DiscountShowOf(GaragePrintSettingsDto settings, string docType) =>
        GaragePrintDiscountKeys.FamilyOfDocType(docType) is { } f &&
        settings.Discounts is not null && settings.Discounts.TryGetValue(f, out var d) && d is not null
            ? d
            : new GaragePrintDiscountShowDto(true, true, true);

    /// <summary>
    /// A shop edit validated against the RAW patch for UNKNOWN keys, so a
    /// misspelt family takes the same error as every other unknown print
    /// field. Null means valid.
    /// </summary>
    public static (string Code, string Message)? ValidateDiscounts(
        IReadOnlyDictionary<string, GaragePrintDiscountShowPatch> patch)
    {
        if (patch is null) return null;
        foreach (var key in patch.Keys)
        {
            // A family name is matched exactly and case-sensitively, so "Invoice" is rejected.
            if (!GaragePrintDiscountKeys.Families.Contains(key, StringComparer.Ordinal))
                return ("PRINT_FIELD_INVALID", $"'{key}' is not a kind of document with discounts to print.");
        }
        return null;
    }

    /// <summary>
    /// The ONE write rule for a discount-switch patch: repair the stored
    /// dictionary first, then apply each present field independently;
    /// absent fields keep the repaired value.
    /// </summary>
    public static Dictionary<string, GaragePrintDiscountShowDto> ApplyDiscounts(
        IReadOnlyDictionary<string, GaragePrintDiscountShowDto> current,
        IReadOnlyDictionary<string, GaragePrintDiscountShowPatch> patch)
    {
        // Repairing first means a patch over a missing or partly saved dictionary still starts
        // from all-on defaults for every family.
        var repaired = RepairDiscounts(current);
        if (patch is null) return repaired;
        foreach (var (key, p) in patch)
        {
            // A family outside the known set, or a null patch entry, is skipped rather than added,
            // so the result always holds exactly the known families.
            if (!repaired.TryGetValue(key, out var c) || p is null) continue;
            // Each of the three switches is patched on its own: a null switch keeps the repaired
            // value, so sending only After leaves Before and Settlement as they were.
            repaired[key] = new(
                p.Before ?? c.Before,
                p.After ?? c.After,
                p.Settlement ?? c.Settlement);
        }
        return repaired;
    }

    /// <summary>The saved settings of one family; anything unknown is the invoice family.</summary>
    public static GaragePrintFamilyDto Family(GaragePrintSettingsDto s, string family) => family switch
    {
        "jobCard" => s.JobCard,
        "estimate" => s.Estimate,
        _ => s.Invoice
    };

    /// <summary>
    /// The family a document type prints under, so every consumer resolves
    /// one document type to the same printout.
    /// </summary>
    public static string FamilyOfDocType(string docType) => (docType ?? "").ToUpperInvariant() switch
    {
        "JC" or "AWV" => "jobCard",
        "JCE" or "SQ" => "estimate",
        _ => "invoice"
    };

    /// <summary>
    /// Matched ignoring case, as FamilyOfDocType also folds case, so "jc" applies and maps to
    /// jobCard.
    /// </summary>
    public static bool Applies(string docType) =>
        docType is not null && PrintDocTypes.Contains(docType, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The choice a document TYPE resolves to from the default settings, the
    /// SAME resolution Effective does. Null for types outside
    /// <see cref="PrintDocTypes"/>.
    /// </summary>
    public static Choice StockChoice(string docType, bool isTaxInvoice) =>
        !Applies(docType) ? null
            : Effective(Defaults(), FamilyOfDocType(docType), null, null, isTaxInvoice, docType);

    /// <summary>
    /// Does THIS document print through the ONE standard page? The paper is
    /// checked by whoever asks.
    /// </summary>
    public static bool UsesStandard(string docType) =>
        Applies(docType) || (docType is not null && StandardExtraTypes.Contains(docType, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The choice a standard-page document resolves to. Defaults come from
    /// the FAMILY the document maps to (job card / estimate / invoice).
    /// Null for documents that do not use the standard page.
    /// </summary>
    public static Choice StandardChoice(string docType, bool isTaxInvoice) =>
        !UsesStandard(docType) ? null
            : Effective(Defaults(), FamilyOfDocType(docType), null, null, isTaxInvoice, docType);

    /// <summary>A bad request returns (code, message); null means valid.</summary>
    public static (string Code, string Message)? Validate(string family, GaragePrintFamilyPatch p)
    {
        if (p is null) return null;
        // Papers are checked per family, since each family may allow a different set.
        if (p.Paper is not null && !GaragePrintKeys.PapersOf(family).Contains(p.Paper, StringComparer.Ordinal))
            return ("PRINT_PAPER_INVALID",
                "The paper must be one of " + string.Join(", ", GaragePrintKeys.PapersOf(family)) + ".");
        if (p.Variant is not null && !GaragePrintKeys.Variants.Contains(p.Variant, StringComparer.Ordinal))
            return ("PRINT_VARIANT_INVALID", "The variant must be summary or detailed.");
        if (p.Show is not null)
            foreach (var key in p.Show.Keys)
                if (!GaragePrintKeys.ShowKeys.Contains(key, StringComparer.Ordinal))
                    return ("PRINT_FIELD_INVALID", $"'{key}' is not a print field.");
        // The length is measured after trimming, so outer spaces do not count against the
        // 300-character limit.
        if ((p.TermsEn?.Trim().Length ?? 0) > 300 || (p.TermsAr?.Trim().Length ?? 0) > 300)
            return ("PRINT_TERMS_TOO_LONG", "A terms line keeps to 300 characters.");
        return null;
    }

    private static string Clean(string text)
    {
        // Control characters are stripped except newline, so a terms line can still break over
        // lines; carriage returns go next, so CRLF ends up as a plain newline.
        var kept = new string((text ?? "").Where(c => !char.IsControl(c) || c == '\n').ToArray());
        return kept.Replace("\r", "").Trim();
    }

    /// <summary>
    /// What one saved family is TODAY — the effective value of EVERY key. A
    /// key a saved row does not carry falls back to this family's own
    /// default, so a field new to GaragePrintKeys reaches settings saved
    /// before it existed. A saved value always wins.
    /// </summary>
    public static GaragePrintFamilyDto Repair(string family, GaragePrintFamilyDto stored)
    {
        var defaults = DefaultFamily(family);
        if (stored is null) return defaults;

        // A paper saved for one family but not allowed for it, such as one removed later, returns
        // to the default A4.
        var paper = stored.Paper is not null && GaragePrintKeys.PapersOf(family).Contains(stored.Paper, StringComparer.Ordinal)
            ? stored.Paper
            : defaults.Paper;
        var variant = stored.Variant is not null && GaragePrintKeys.Variants.Contains(stored.Variant, StringComparer.Ordinal)
            ? stored.Variant
            : defaults.Variant;
        // Only keys in GaragePrintKeys.ShowKeys survive; a stored key no longer known is dropped,
        // and a missing one takes this family's default.
        var show = GaragePrintKeys.ShowKeys.ToDictionary(k => k,
            k => stored.Show is not null && stored.Show.TryGetValue(k, out var v) ? v : defaults.Show[k],
            StringComparer.Ordinal);
        // Terms are cleaned before the cap, so stripped control characters do not count toward the
        // 300.
        return new GaragePrintFamilyDto(paper, variant, show, Cap(Clean(stored.TermsEn)), Cap(Clean(stored.TermsAr)));
    }

    /// <summary>A stored terms line stops at the same 300 characters Validate
    /// enforces on a write.</summary>
    private static string Cap(string s) =>
        s.Length > 300 ? s[..300] : s;

    /// <summary>Apply a partial update over the current saved state.</summary>
    public static GaragePrintFamilyDto Apply(string family, GaragePrintFamilyDto current, GaragePrintFamilyPatch p)
    {
        if (p is null) return current;
        // Copied so the caller's current dictionary is not changed; patch keys overwrite, and keys
        // absent from the patch keep their current value.
        var show = new Dictionary<string, bool>(current.Show, StringComparer.Ordinal);
        if (p.Show is not null)
            foreach (var (k, v) in p.Show)
                show[k] = v;
        // The merged result goes back through Repair, so a patched paper or variant that is not
        // allowed, or an over-long terms line, falls back or is cut the same way stored data is.
        return Repair(family, new(
            p.Paper ?? current.Paper,
            p.Variant ?? current.Variant,
            show,
            p.TermsEn is null ? current.TermsEn : Clean(p.TermsEn),
            p.TermsAr is null ? current.TermsAr : Clean(p.TermsAr)));
    }

    // -------------------------------------------------------------------
    // Storage — app_setting, key "garage.print", JSON
    // -------------------------------------------------------------------

    public static async Task<GaragePrintSettingsDto> ReadAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // A soft-deleted row reads as no row and so yields the defaults.
        var raw = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = "garage.print" }, tx, cancellationToken: ct));
        return Parse(raw);
    }

    /// <summary>One saved document's JSON, repaired field by field — usable
    /// without a database connection.</summary>
    public static GaragePrintSettingsDto Parse(string json)
    {
        // Empty, blank or malformed JSON all give null here, and each family then repairs to its
        // full defaults, so reading never fails on bad stored data.
        GaragePrintSettingsDto stored = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                stored = JsonSerializer.Deserialize<GaragePrintSettingsDto>(json, Json);
            }
            catch (JsonException)
            {
                stored = null;
            }
        }

        // Each family repairs on its own, so one bad family does not reset the others.
        return new(
            Repair("jobCard", stored?.JobCard),
            Repair("estimate", stored?.Estimate),
            Repair("invoice", stored?.Invoice),
            RepairDiscounts(stored?.Discounts));
    }

    public static async Task SaveAsync(NpgsqlConnection conn, Guid companyId, Guid userId, GaragePrintSettingsDto settings, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(settings, Json);
        // An upsert on (company_id, key): saving also undeletes a soft-deleted row. It runs
        // outside any transaction passed to ReadAsync.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Key = "garage.print", UserId = userId, Value = json },
            cancellationToken: ct));
    }

    // -------------------------------------------------------------------
    // Applying a choice at print time
    // -------------------------------------------------------------------

    /// <summary>Normalises the paper the balloon asked for — word or code, any
    /// case. Unknown text is not a paper at all: the caller falls back to the
    /// saved choice.</summary>
    public static string NormalisePaper(string paper)
    {
        // Spaces are removed and case is folded, so "80 mm" and "thermal" both become "80".
        var key = (paper ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        string found = key switch
        {
            "A4" => "A4",
            "A5" => "A5",
            "80" or "80MM" or "THERMAL" => "80",
            _ => null
        };
        return found;
    }

    public static string NormaliseVariant(string variant)
    {
        var key = (variant ?? "").Trim().ToLowerInvariant();
        return key is "summary" or "detailed" ? key : null;
    }

    /// <summary>
    /// What a print will actually use: the family's saved paper and variant,
    /// switched by the balloon's choice when there was one — and forced to
    /// Summary on 80mm. The mandatory tax lines are switched on for a tax
    /// invoice regardless of the saved switches: they cannot be printed off.
    /// </summary>
    public static Choice Effective(GaragePrintSettingsDto settings, string family, string paperOverride,
        string variantOverride, bool isTaxInvoice, string docType = null)
    {
        var saved = Family(settings, family);
        var normalised = NormalisePaper(paperOverride);
        // An override counts only if it normalises to a known paper AND that paper is allowed for
        // this family; otherwise the saved paper stands, so a bad override never fails the print.
        var paper = normalised is not null && GaragePrintKeys.PapersOf(family).Contains(normalised)
            ? normalised
            : saved.Paper;
        var variant = NormaliseVariant(variantOverride) ?? saved.Variant;
        // On 80mm paper the variant is always summary, whatever the saved value or the override
        // asked for; the paper is settled first so this rule sees the final paper.
        if (paper == "80") variant = "summary";

        // A copy, so forcing fields on for a tax invoice never changes the saved settings the
        // caller holds.
        var show = new Dictionary<string, bool>(saved.Show, StringComparer.Ordinal);
        // These four fields print on a tax invoice even when the shop switched them off; for any
        // other document the saved switches stand.
        if (isTaxInvoice)
        {
            show["vatPerLine"] = true;
            show["customerTrn"] = true;
            show["customerAddress"] = true;
            show["amountInWords"] = true;
        }

        // The discount switches come from the document type, not the family argument; a null or
        // unknown type shows all three discounts.
        var discounts = DiscountShowOf(settings, docType);
        show["discountBeforeTax"] = discounts.Before;
        show["discountAfterTax"] = discounts.After;
        show["settlementDiscount"] = discounts.Settlement;
        // With the before-tax discount off, the discount field goes off too.
        if (!discounts.Before) show["discount"] = false;

        // The SHOP's choice for the document's own paper and terms.
        return new(family, paper, variant, show, saved.TermsEn, saved.TermsAr);
    }
}
