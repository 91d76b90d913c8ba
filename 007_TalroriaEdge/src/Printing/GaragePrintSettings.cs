/*
 * Keeps a company's print settings for job cards, estimates and invoices in one JSON row, and
 * turns them into the Choice a renderer draws with. Reading goes ReadAsync, then Parse, then
 * Repair and RepairDiscounts, so every family comes back complete and in range whatever the row
 * holds. A change is checked by Validate and ValidateDiscounts, laid over the current settings by
 * Apply and ApplyDiscounts, then written whole by SaveAsync. At print time Effective lays per-call
 * paper, variant and design overrides and the document type over one family's settings, and forces
 * the tax-form fields.
 */
using System.Linq;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// Stateless: every member is static and the only shared fields are read-only tables and the
/// serializer options, so calls need no order beyond reading before applying a patch.
/// </summary>
public static class GaragePrintSettings
{
    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive names on read; Parse and
    /// SaveAsync share this one instance, so what is saved is what is read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /*
     * What a family shows when the user has chosen nothing. A key not listed here starts off.
     */
    private static readonly Dictionary<string, string[]> DefaultOn = new(StringComparer.Ordinal)
    {
        ["jobCard"] =
        [
            GaragePrintKeys.CheckIn, GaragePrintKeys.Promised, GaragePrintKeys.CheckOut,
            GaragePrintKeys.OdometerIn, GaragePrintKeys.OdometerOut, GaragePrintKeys.Fuel,
            GaragePrintKeys.Advisor, GaragePrintKeys.Technicians, GaragePrintKeys.Bay,
            GaragePrintKeys.JobNo, GaragePrintKeys.Vin, GaragePrintKeys.Plate,
            GaragePrintKeys.Complaints, GaragePrintKeys.Notes,
            GaragePrintKeys.SignatureCustomer, GaragePrintKeys.SignatureAdvisor,
            GaragePrintKeys.ItemCodes, GaragePrintKeys.Uom,
            // Signed against the work, so it goes with the signatures.
            GaragePrintKeys.ReceivedBy,
            GaragePrintKeys.CustomerAddress,
            // Who brought the car.
            GaragePrintKeys.Driver,
            // The grand total in words, above the totals.
            GaragePrintKeys.AmountInWords,
            // The standing conditions of repair.
            GaragePrintKeys.Terms,
            // The purchase-order number and salesman, where this job carries them.
            GaragePrintKeys.OrderRefs
        ],
        ["estimate"] =
        [
            GaragePrintKeys.CheckIn, GaragePrintKeys.Promised, GaragePrintKeys.OdometerIn,
            GaragePrintKeys.Advisor, GaragePrintKeys.JobNo, GaragePrintKeys.Insurance,
            GaragePrintKeys.Vin, GaragePrintKeys.Plate, GaragePrintKeys.CustomerTrn,
            GaragePrintKeys.Complaints, GaragePrintKeys.Notes,
            // Signed against a quote, so it goes with the signature.
            GaragePrintKeys.SignatureCustomer,
            GaragePrintKeys.ItemCodes, GaragePrintKeys.Uom, GaragePrintKeys.VatPerLine,
            GaragePrintKeys.CustomerAddress,
            // Who brought it and how they pay it, on the quote as on the invoice; and what the cost
            // reads in, above the totals.
            GaragePrintKeys.Driver, GaragePrintKeys.Bank, GaragePrintKeys.AmountInWords,
            GaragePrintKeys.Terms, GaragePrintKeys.OrderRefs
        ],
        ["invoice"] =
        [
            GaragePrintKeys.CheckIn, GaragePrintKeys.CheckOut, GaragePrintKeys.OdometerIn,
            GaragePrintKeys.OdometerOut, GaragePrintKeys.Advisor, GaragePrintKeys.JobNo,
            GaragePrintKeys.Insurance, GaragePrintKeys.Vin, GaragePrintKeys.Plate,
            GaragePrintKeys.CustomerTrn, GaragePrintKeys.Notes, GaragePrintKeys.Warranty,
            GaragePrintKeys.SignatureCustomer, GaragePrintKeys.SignatureAdvisor,
            GaragePrintKeys.ItemCodes, GaragePrintKeys.Uom, GaragePrintKeys.VatPerLine,
            GaragePrintKeys.ReceivedBy,
            GaragePrintKeys.CustomerAddress,
            GaragePrintKeys.Driver, GaragePrintKeys.Bank, GaragePrintKeys.AmountInWords,
            GaragePrintKeys.Terms, GaragePrintKeys.NextService, GaragePrintKeys.OrderRefs
        ]
    };

    /// <summary>
    /// Show gets one entry for every key in ShowKeys, true only where the family's DefaultOn list
    /// names it, so a later lookup never misses. The family must be a key of DefaultOn; any other
    /// makes the indexer throw KeyNotFoundException.
    /// </summary>
    public static GaragePrintFamilyDto DefaultFamily(string family) => new(
        Paper: GaragePrintKeys.A4,
        Variant: GaragePrintKeys.Summary,
        Show: GaragePrintKeys.ShowKeys.ToDictionary(k => k, k => DefaultOn[family].Contains(k, StringComparer.Ordinal), StringComparer.Ordinal),
        TermsEn: "",
        TermsAr: "",
        Design: GaragePrintKeys.Classic);

    /* The settings every family starts from when nothing is stored. */
    public static GaragePrintSettingsDto Defaults() => new(
        DefaultFamily(GaragePrintKeys.JobCard),
        DefaultFamily(GaragePrintKeys.Estimate),
        DefaultFamily(GaragePrintKeys.Invoice),
        DefaultDiscounts(),
        null,
        GaragePrintKeys.Classic);

    /*
     * The discounts a printed document shows, one on/off per family and per line; all on by default.
     */
    public static Dictionary<string, GaragePrintDiscountShowDto> DefaultDiscounts() =>
        GaragePrintDiscountKeys.Families.ToDictionary(
            f => f,
            _ => new GaragePrintDiscountShowDto(
                Before: true,
                After: true,
                Settlement: true),
            StringComparer.Ordinal);

    /*
     * A fresh map in the canonical key order, kept for every key of the canonical set that the stored one
     * speaks of, and taken from the default for one that nothing speaks of yet.
     */
    public static Dictionary<string, GaragePrintDiscountShowDto> RepairDiscounts(
        IReadOnlyDictionary<string, GaragePrintDiscountShowDto>? stored) =>
        GaragePrintDiscountKeys.Families.ToDictionary(
            f => f,
            k => stored != null && stored.TryGetValue(k, out var s) && s != null ? s : new GaragePrintDiscountShowDto(Before: true, After: true, Settlement: true),
            StringComparer.Ordinal);

    /* The one a document of this type prints with; on for everything when the type names none. */
    public static GaragePrintDiscountShowDto DiscountShowOf(GaragePrintSettingsDto settings, string? docType)
    {
        // This is the discount keys' own family mapping, not FamilyOfDocType below; a null result
        // means the type has no discount family.
        var family = GaragePrintDiscountKeys.FamilyOfDocType(docType);
        // Missing settings, a missing family entry or a null entry all end in all three columns
        // on, the same as the defaults.
        return family != null && settings.Discounts != null
            && settings.Discounts.TryGetValue(family, out var s) && s != null
            ? s
            : new GaragePrintDiscountShowDto(Before: true, After: true, Settlement: true);
    }

    /* A family the settings screen does not know. */
    public static (string Code, string Message)? ValidateDiscounts(IReadOnlyDictionary<string, GaragePrintDiscountShowPatch>? patch)
    {
        // A null patch means no discount change, so there is nothing to reject.
        if (patch == null) return null;
        // Keys are matched ordinally, so case counts; the first unknown key ends the check and its
        // error is returned alone.
        foreach (var key in patch.Keys)
            if (!GaragePrintDiscountKeys.Families.Contains(key, StringComparer.Ordinal))
                return ("PRINT_FIELD_INVALID", $"'{key}' is not a kind of document with discounts to print.");
        return null;
    }

    /*
     * The patch laid over the current settings, one family and one line at a time. A family or line the
     * patch leaves out keeps what it had.
     */
    public static Dictionary<string, GaragePrintDiscountShowDto> ApplyDiscounts(
        IReadOnlyDictionary<string, GaragePrintDiscountShowDto>? current,
        IReadOnlyDictionary<string, GaragePrintDiscountShowPatch>? patch)
    {
        // Starting from the repaired map means every known family is present, so the lookup below
        // only fails for a key the settings do not know.
        var kept = RepairDiscounts(current);
        if (patch == null) return kept;
        foreach (var (family, change) in patch)
        {
            // An unknown family or a null change is skipped silently here; ValidateDiscounts is
            // where such a key is turned into an error.
            if (!kept.TryGetValue(family, out var had) || change == null) continue;
            // Each line takes the patch's value when given, else keeps its own. Example: had
            // Before=true, After=true, Settlement=true and the patch sets only After=false, giving
            // true, false, true.
            kept[family] = new GaragePrintDiscountShowDto(
                Before: change.Before ?? had.Before,
                After: change.After ?? had.After,
                Settlement: change.Settlement ?? had.Settlement);
        }
        return kept;
    }

    /// <summary>
    /// Any family other than the job card and estimate keys reads the invoice settings, so an
    /// unknown name never throws here.
    /// </summary>
    public static GaragePrintFamilyDto Family(GaragePrintSettingsDto s, string family) => family switch
    {
        GaragePrintKeys.JobCard => s.JobCard,
        GaragePrintKeys.Estimate => s.Estimate,
        _ => s.Invoice
    };

    /*
     * The family a document prints by: a job card and an arrival voucher are one family, a quote and a
     * job-card estimate are another, the rest print as invoices.
     */
    public static string FamilyOfDocType(string? docType) => (docType ?? "").ToUpperInvariant() switch
    {
        "JC" or "AWV" => GaragePrintKeys.JobCard,
        "JCE" or "SQ" => GaragePrintKeys.Estimate,
        _ => GaragePrintKeys.Invoice
    };

    /* The types the print buttons appear on. */
    public static readonly string[] PrintDocTypes = ["SI", "PFI", "SQ", "SO", "JC", "AWV", "JCE"];

    /*
     * The types outside the print-settings families that the standard layout renders as well; each of
     * them prints as an invoice.
     */
    public static readonly string[] StandardExtraTypes =
        ["SR", "STI", "DN", "RV", "PV", "ADR", "ADP", "EXP", "CONTRA", "JV", "ADJ"];

    /* The vouchers, which print in the voucher design. */
    public static readonly string[] VoucherTypes =
        ["RV", "PV", "ADR", "ADP", "EXP", "CONTRA", "JV", "ADJ"];

    /* Whether the print buttons appear on this type. */
    public static bool Applies(string? docType) =>
        docType != null && PrintDocTypes.Contains(docType, StringComparer.OrdinalIgnoreCase);

    /* Whether the standard layout renders this type: a print-settings family or one of the extras above. */
    public static bool UsesStandard(string? docType) => Applies(docType)
        || (docType != null && StandardExtraTypes.Contains(docType, StringComparer.OrdinalIgnoreCase));

    /* The default choice for a type the standard layout renders; null for any other. */
    public static Choice? StandardChoice(string? docType, bool isTaxInvoice) =>
        UsesStandard(docType) ? Effective(Defaults(), FamilyOfDocType(docType), null, null, isTaxInvoice, docType) : null;

    /* The print buttons' choice; null for a type the garage does not print. */
    public static Choice? StockChoice(string? docType, bool isTaxInvoice) =>
        Applies(docType) ? Effective(Defaults(), FamilyOfDocType(docType), null, null, isTaxInvoice, docType) : null;

    /// <summary>
    /// Matched ignoring case. Every voucher type is also in StandardExtraTypes, so a voucher
    /// renders in the standard layout, prints as an invoice and only takes its design from
    /// VoucherDesign.
    /// </summary>
    public static bool IsVoucherType(string? docType) => docType != null && VoucherTypes.Contains(docType, StringComparer.OrdinalIgnoreCase);

    /* A design that does not exist falls back to the classic one. */
    public static string RepairDesign(string? design) =>
        design != null && GaragePrintKeys.Designs.Contains(design, StringComparer.Ordinal) ? design : GaragePrintKeys.Classic;

    /*
     * Returns the error (code, message) or null.
     */
    public static (string Code, string Message)? Validate(string family, GaragePrintFamilyPatch p)
    {
        // A null patch changes nothing, so it passes.
        if (p is null) return null;
        // Papers are checked per family, since PapersOf(family) can differ from one family to
        // another; the message lists that family's allowed set.
        if (p.Paper is not null && !GaragePrintKeys.PapersOf(family).Contains(p.Paper, StringComparer.Ordinal))
            return ("PRINT_PAPER_INVALID", $"The paper must be one of {string.Join(", ", GaragePrintKeys.PapersOf(family))}.");
        // Values are compared ordinally, so a differently cased variant is rejected here even
        // though NormaliseVariant would accept it at print time.
        if (p.Variant is not null && !GaragePrintKeys.Variants.Contains(p.Variant, StringComparer.Ordinal))
            return ("PRINT_VARIANT_INVALID", "The variant must be summary or detailed.");
        if (p.Design is not null && !GaragePrintKeys.Designs.Contains(p.Design, StringComparer.Ordinal))
            return ("PRINT_DESIGN_INVALID", "That print design does not exist.");
        // Only a key's name is checked; an on or off value for a known key is always accepted.
        if (p.Show is not null)
            foreach (var key in p.Show.Keys)
                if (!GaragePrintKeys.ShowKeys.Contains(key, StringComparer.Ordinal))
                    return ("PRINT_FIELD_INVALID", $"'{key}' is not a print field.");
        // Length is measured after trimming, so outer spaces do not count against the limit; a
        // null text counts as zero.
        if ((p.TermsEn?.Trim().Length ?? 0) > GaragePrintKeys.TermsMaxLength
            || (p.TermsAr?.Trim().Length ?? 0) > GaragePrintKeys.TermsMaxLength)
            return ("PRINT_TERMS_TOO_LONG", $"A terms line keeps to {GaragePrintKeys.TermsMaxLength} characters.");
        // No error found; the caller may go on to Apply.
        return null;
    }

    /* What the page keeps: no control characters, and trimmed at each end (not inside, the lines are multi-line). */
    private static string Clean(string? s)
    {
        // Every control character except the line feed is dropped, tabs included. Example: "  Pay
        // in 30 days\r\n\tNo refunds " loses the carriage return and tab, then trimming gives "Pay
        // in 30 days\nNo refunds".
        var kept = new string((s ?? "").Where(c => !char.IsControl(c) || c == '\n').ToArray());
        return kept.Replace("\r", "").Trim();
    }

    /*
     * Bad entries degrade to the default; the 300-char cap truncates rather than erroring. `stored` is
     * the persisted settings, so an out-of-range value can sit there.
     */
    public static GaragePrintFamilyDto Repair(string family, GaragePrintFamilyDto? stored)
    {
        // The defaults are built first because every bad or missing part of the stored family
        // falls back to them one by one, not as a whole.
        var d = DefaultFamily(family);
        if (stored is null) return d;
        // Cuts to the first TermsMaxLength characters; it runs after Clean, so removed control
        // characters and outer spaces do not count toward the cut.
        static string Cap(string s) => s.Length > GaragePrintKeys.TermsMaxLength ? s[..GaragePrintKeys.TermsMaxLength] : s;
        // Paper is checked against this family's allowed set, so a paper stored under another
        // family's rules falls back to the default.
        var paper = stored.Paper is not null && GaragePrintKeys.PapersOf(family).Contains(stored.Paper, StringComparer.Ordinal) ? stored.Paper : d.Paper;
        var variant = stored.Variant is not null && GaragePrintKeys.Variants.Contains(stored.Variant, StringComparer.Ordinal) ? stored.Variant : d.Variant;
        // The map is rebuilt over ShowKeys alone: stored keys not in that set are dropped, and
        // missing ones take the family default.
        var show = GaragePrintKeys.ShowKeys.ToDictionary(
            k => k, k => stored.Show is not null && stored.Show.TryGetValue(k, out var b) ? b : d.Show[k], StringComparer.Ordinal);
        // A null TermsEn or TermsAr becomes an empty string through Clean, so the returned terms
        // are never null.
        return new GaragePrintFamilyDto(
            paper, variant, show,
            Cap(Clean(stored.TermsEn)),
            Cap(Clean(stored.TermsAr)),
            stored.Design is not null && GaragePrintKeys.Designs.Contains(stored.Design, StringComparer.Ordinal) ? stored.Design : d.Design);
    }

    /* patch over current: absent field keeps it, a given field is cleaned. */
    public static GaragePrintFamilyDto Apply(string family, GaragePrintFamilyDto current, GaragePrintFamilyPatch p)
    {
        // A null patch returns the current family untouched and unrepaired.
        if (p is null) return current;
        // Copied so that writing patch entries leaves the caller's current Show map unchanged.
        var show = new Dictionary<string, bool>(current.Show, StringComparer.Ordinal);
        // Unknown keys can enter here, but Repair below keeps only ShowKeys, so they never reach
        // the result.
        if (p.Show is not null) foreach (var (k, v) in p.Show) show[k] = v;
        // Repair is the last step: a paper, variant or design the family does not allow becomes
        // the family default rather than the current value, and the terms are cleaned again and
        // capped.
        return Repair(family, new GaragePrintFamilyDto(
            p.Paper ?? current.Paper,
            p.Variant ?? current.Variant,
            show,
            p.TermsEn is null ? current.TermsEn : Clean(p.TermsEn),
            p.TermsAr is null ? current.TermsAr : Clean(p.TermsAr),
            p.Design ?? current.Design));
    }

    /*
     * ---- Persistence: one row in app_setting under the print settings key, holding the whole
     * document. ----
     */
    public static async Task<GaragePrintSettingsDto> ReadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // A missing or soft-deleted row gives a null string, which Parse turns into the full
        // defaults.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = GaragePrintKeys.SettingKey }, transaction: tx, cancellationToken: ct));
        // Parsing and repair stay outside the query so the same path serves any JSON from
        // elsewhere.
        return Parse(json);
    }

    /* Storage to settings: per family repaired from defaults, bad entries degrading silently. */
    public static GaragePrintSettingsDto Parse(string? json)
    {
        // Stays null on blank input or malformed JSON, and each Repair call then returns its
        // defaults.
        GaragePrintSettingsDto? stored = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Only JsonException is caught; a blob that parses but leaves families null still
            // works, since each family is repaired on its own.
            try { stored = JsonSerializer.Deserialize<GaragePrintSettingsDto>(json, Json); }
            catch (JsonException) { /* a bad blob degrades to all defaults */ }
        }
        // The fifth argument is always null on read, so nothing stored in that slot ever reaches
        // the caller.
        return new GaragePrintSettingsDto(
            Repair(GaragePrintKeys.JobCard, stored?.JobCard),
            Repair(GaragePrintKeys.Estimate, stored?.Estimate),
            Repair(GaragePrintKeys.Invoice, stored?.Invoice),
            RepairDiscounts(stored?.Discounts),
            null,
            RepairDesign(stored?.VoucherDesign));
    }

    /* The settings screen's PUT: UPSERT the whole document, stamped with whom and when. */
    public static async Task SaveAsync(NpgsqlConnection conn, Guid companyId, Guid userId, GaragePrintSettingsDto settings, CancellationToken ct)
    {
        // One statement inserts or overwrites the company's row and revives it if it was
        // soft-deleted. It takes no transaction, and Designs is cleared before serializing so it
        // is never written.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by
            """,
            new { CompanyId = companyId, Key = GaragePrintKeys.SettingKey, UserId = userId,
                  Value = JsonSerializer.Serialize(settings with { Designs = null }, Json) }, cancellationToken: ct));
    }

    /*
     * ---- Effective resolution: settings plus the per-call overrides plus the document type, all
     * resolved here. ----
     */
    public static string? NormalisePaper(string? paper)
    {
        // Trims, uppercases and drops spaces before matching. Example: " 80 mm " becomes "80MM"
        // and maps to "80"; "thermal" maps to "80" as well.
        var up = (paper ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        // Anything not matched gives null, which Effective reads as no override.
        return up switch
        {
            GaragePrintKeys.A4 => GaragePrintKeys.A4,
            GaragePrintKeys.A5 => GaragePrintKeys.A5,
            "80" or "80MM" or "THERMAL" => "80",
            _ => null
        };
    }

    /// <summary>
    /// Trims and lowercases, then accepts only the two variant constants; anything else, null
    /// included, gives null, so the stored variant is used.
    /// </summary>
    public static string? NormaliseVariant(string? variant)
    {
        var lower = (variant ?? "").Trim().ToLowerInvariant();
        return lower is GaragePrintKeys.Summary or GaragePrintKeys.Detailed ? lower : null;
    }

    /* docType picks the discount blocks the document wears and, for a voucher, the voucher design. */
    public static Choice Effective(GaragePrintSettingsDto settings, string family, string? paperOverride, string? variantOverride, bool isTaxInvoice, string? docType = null, string? designOverride = null)
    {
        // An unknown family name reads the invoice settings, as Family shows.
        var stored = Family(settings, family);
        // The override counts only when it normalises and the family allows it; the Contains here
        // uses the default string comparison. Otherwise the stored paper stands.
        var paper = NormalisePaper(paperOverride) is { } p && GaragePrintKeys.PapersOf(family).Contains(p) ? p : stored.Paper;
        // The variant override is not checked against the family, only against the two known
        // variants.
        var variant = NormaliseVariant(variantOverride) ?? stored.Variant;
        // This runs after the override, so a thermal receipt is always summary. Example: paper
        // override "thermal" with variant "detailed" gives paper "80" and variant summary.
        if (paper == "80") variant = GaragePrintKeys.Summary; // the receipt has no room for lines
        // A copy, so the forced and discount entries below never write into the stored settings.
        var show = new Dictionary<string, bool>(stored.Show, StringComparer.Ordinal);
        // Tax forcing only turns fields on; a non-tax document keeps the stored values for these
        // keys.
        if (isTaxInvoice)
        {
            // The tax form carries these fields regardless of the settings.
            show[GaragePrintKeys.VatPerLine] = true;
            show[GaragePrintKeys.CustomerTrn] = true;
            show[GaragePrintKeys.CustomerAddress] = true;
            show[GaragePrintKeys.AmountInWords] = true;
        }
        /* The three discount columns follow the document's blocks; the aggregate discount goes with the
         * before-tax block. */
        var disc = DiscountShowOf(settings, docType);
        // Discount entries are always written, whatever the stored Show holds, so the document
        // type alone decides these three columns.
        show[GaragePrintKeys.DiscountBeforeTax] = disc.Before;
        show[GaragePrintKeys.DiscountAfterTax] = disc.After;
        show[GaragePrintKeys.SettlementDiscount] = disc.Settlement;
        // The aggregate discount is only forced off, never on; when the before-tax block shows,
        // the stored value for Discount stands.
        if (!disc.Before) show[GaragePrintKeys.Discount] = false;
        /* The design: a valid override over what the family's settings hold. A voucher has no settings
         * row of its own; it wears the voucher design. */
        var design = designOverride is not null && GaragePrintKeys.Designs.Contains(designOverride.Trim().ToLowerInvariant(), StringComparer.Ordinal)
            ? designOverride.Trim().ToLowerInvariant()
            : IsVoucherType(docType) ? settings.VoucherDesign : stored.Design;
        // Terms come from the stored family untouched, since they were already cleaned and capped
        // on read; Blank, Facts and Profile are left at null.
        return new Choice(family, paper, variant, show, stored.TermsEn, stored.TermsAr, Design: design);
    }

    /*
     * The choice the renderer draws with. Paper picks the size, variant picks line detail, show holds the
     * named fields on or off, the terms belong to the portrait documents, and blank holds the paths left
     * empty on the printed page.
     */
    public sealed record Choice(
        string Family,
        string Paper,
        string Variant,
        IReadOnlyDictionary<string, bool> Show,
        string TermsEn,
        string TermsAr,
        IReadOnlySet<string>? Blank = null,
        GarageStandardLayout.PrintFacts? Facts = null,
        GaragePrintProfileDto? Profile = null,
        /* classic | boxed | minimal: which printed stock the document wears. Classic, so every caller
         * that predates the field keeps the layout a garage has always printed. */
        string Design = GaragePrintKeys.Classic)
    {
        /* A field missing from the map reads as off. */
        public bool On(string key) => Show.TryGetValue(key, out var b) && b;

        /* The three discount columns wear the blocks they sit under, an absent entry reading as on. */
        public bool BeforeShown => !Show.TryGetValue(GaragePrintKeys.DiscountBeforeTax, out var b) || b;

        /// <summary>
        /// Like BeforeShown, a missing entry reads as shown, unlike On, which reads a missing key
        /// as off.
        /// </summary>
        public bool AfterShown => !Show.TryGetValue(GaragePrintKeys.DiscountAfterTax, out var b) || b;

        /// <summary>
        /// Effective always writes this key, so the missing-entry default matters only for a Choice
        /// built elsewhere.
        /// </summary>
        public bool SettlementShown => !Show.TryGetValue(GaragePrintKeys.SettlementDiscount, out var b) || b;

        /* Whether every one of these paths is blanked; false when nothing is. */
        public bool Gone(params string[] paths) => Blank is { } b && paths.All(b.Contains);
    }
}
