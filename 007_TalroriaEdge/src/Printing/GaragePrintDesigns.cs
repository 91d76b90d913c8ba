/*
 * Builds a fixed catalogue of print designs when the class is first used and answers lookups
 * against it. Most entries give one accent colour to Make, which derives pale tints from it
 * through Mix. The rest pass every colour to the PrintDesign constructor directly. Get and Known
 * search the catalogue by exact id, and Get falls back to the first entry when nothing matches.
 * Infos turns every entry into a transfer object, in catalogue order. All state is static and is
 * set by field initialisers, so the catalogue must be built before the default that is read from
 * it.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// Static catalogue of print designs with helpers that blend hex colours; it has no instance state.
/// </summary>
public static class GaragePrintDesigns
{
    /// <summary>
    /// The four Brand constants are fixed hex colours. Only the brand-style entries use them:
    /// selmetix-brand, brand-classic and brand-bold.
    /// </summary>
    private const string BrandPrimary = "#0f4c4a";
    private const string BrandAccent = "#b7791f";
    private const string BrandSoft = "#eef6f3";
    private const string BrandLine = "#c8d8d3";

    /// <summary>
    /// Blends a six-digit hex colour toward white by amount, one channel at a time. At 0 each
    /// channel keeps its value, and at 1 each channel becomes 255. For example, Mix("#1f3a5f",
    /// 0.62) gives 31→170, 58→180 and 95→194, which is "#aab4c2".
    /// </summary>
    internal static string Mix(string hex, double amount)
    {
        // TrimStart removes every leading '#', so the input may have one, several or none. What
        // remains must start with six hex digits. If it is shorter, Substring throws, and if the
        // characters are not hex, Convert.ToInt32 throws.
        var h = hex.TrimStart('#');
        // Reads the two hex digits at offset i (0, 2 or 4 for red, green, blue), then weights the
        // channel by 1-amount and white by amount. Math.Round uses banker's rounding by default,
        // so an exact .5 goes to the even neighbour.
        int Ch(int i) => (int)Math.Round(Convert.ToInt32(h.Substring(i, 2), 16) * (1 - amount) + 255 * amount);
        // The invariant culture and x2 give two lowercase hex digits per channel. The result is
        // therefore always lowercase, even when the input was uppercase.
        return FormattableString.Invariant($"#{Ch(0):x2}{Ch(2):x2}{Ch(4):x2}");
    }

    /// <summary>
    /// Blends colour a toward colour b by t, channel by channel. t=0 gives a, and t=1 gives b.
    /// Lerp(x, "#ffffff", t) gives the same result as Mix(x, t).
    /// </summary>
    internal static string Lerp(string a, string b, double t)
    {
        // Each input may have leading '#' characters removed. Both inputs must then supply six hex
        // digits, or the channel reads throw.
        var x = a.TrimStart('#');
        var y = b.TrimStart('#');
        // Each channel is a weighted sum of the matching channel in a and in b. For example,
        // Lerp("#000000", "#ffffff", 0.5) gives 127.5 for each channel. Banker's rounding turns
        // that into 128, so the result is "#808080".
        int Ch(int i) => (int)Math.Round(Convert.ToInt32(x.Substring(i, 2), 16) * (1 - t)
                                         + Convert.ToInt32(y.Substring(i, 2), 16) * t);
        // The output is formatted the same way as in Mix: invariant culture, lowercase, two digits
        // per channel.
        return FormattableString.Invariant($"#{Ch(0):x2}{Ch(2):x2}{Ch(4):x2}");
    }

    /// <summary>
    /// Builds a design from a single accent colour. The third, seventh and eighth colour arguments
    /// are the accent mixed 62%, 93% and 84% toward white. For "#1f3a5f" these are "#aab4c2",
    /// "#eff1f4" and "#dbdfe5". The accent fills the fourth and fifth colour slots. The sixth slot
    /// takes accent2, or the accent itself when accent2 is null. Ink and muted default to
    /// near-black and mid-grey. Because the defaults are boxed=true, ruleW=0.5 and the Standard
    /// layout, a call only needs to name what differs.
    /// </summary>
    private static PrintDesign Make(string id, string en, string ar, string note, string accent,
        PrintCaption caption, PrintFill head, PrintFill grand,
        bool boxed = true, double ruleW = 0.5, bool doubleRule = false, bool titleTab = false,
        bool titleAccent = true, string? accent2 = null, bool hairline = false,
        string ink = "#111111", string muted = "#555555", PrintLayout layout = PrintLayout.Standard)
        => new PrintDesign(id, en, ar, note, ink, muted, Mix(accent, 0.62), accent, accent,
            accent2 ?? accent, Mix(accent, 0.93), Mix(accent, 0.84), caption, head, grand,
            boxed, ruleW, doubleRule, titleTab, titleAccent, hairline, layout);

    /// <summary>
    /// The catalogue in display order. Entry 0 is the fallback, so it must stay first. Ids are
    /// compared ordinally and the first match wins, so each id needs to be unique and in its exact
    /// case. Entries built directly with the constructor fix every colour themselves. Entries built
    /// through Make derive their tints from the accent. The Selmetix entries pass extra positional
    /// values after the layout, which the other entries omit.
    /// </summary>
    public static readonly IReadOnlyList<PrintDesign> All = new[]
    {
        new PrintDesign("classic", "Classic Grey", "الرمادي الكلاسيكي",
            "Black on white with grey shading - the standard Talroria look.",
            "#111111", "#555555", "#b8b8b8", "#222222", "#222222", "#222222", "#f0f0f0", "#e2e2e2",
            PrintCaption.Strip, PrintFill.Tint, PrintFill.Tint, titleAccent: false),

        new PrintDesign("selmetix", "Selmetix", "إيميرون",
            "The Selmetix family: gradient top strip, big bilingual title, rounded cards, navy table header and total bar.",
            "#0a1230", "#5b6784", "#dde2ec", "#dde2ec", "#071a4a", "#2aa6e0", "#e4f3fa", "#eaf0fb",
            PrintCaption.Card, PrintFill.Solid, PrintFill.Solid, true, 0.3, false, false, false, true,
            PrintLayout.Selmetix, 2.4, "#1b4fb8", "#2aa6e0"),

        new PrintDesign("selmetix-brand", "Selmetix · Brand Colours", "إيميرون · ألوان الشركة",
            "The Selmetix family in your company colours (Settings, Company, Print stationery).",
            "#0a1230", "#5b6784", "#c8d8d3", "#c8d8d3", BrandPrimary, BrandAccent, BrandSoft, BrandLine,
            PrintCaption.Card, PrintFill.Solid, PrintFill.Solid, true, 0.3, false, false, true, true,
            PrintLayout.Selmetix, 2.4, BrandPrimary, BrandAccent),

        new PrintDesign("clean-lines", "Clean Lines", "خطوط نظيفة",
            "No shading: ruled headings and open blocks. Calm and formal.",
            "#111111", "#555555", "#b8b8b8", "#222222", "#222222", "#222222", "#ffffff", "#ffffff",
            PrintCaption.Underline, PrintFill.Open, PrintFill.Open, boxed: false, ruleW: 0.4, titleAccent: false),

        new PrintDesign("ink-saver", "Ink Saver", "توفير الحبر",
            "Hairlines only, no fills - for draft copies and busy printers.",
            "#111111", "#666666", "#c8c8c8", "#888888", "#444444", "#444444", "#ffffff", "#ffffff",
            PrintCaption.Plain, PrintFill.Open, PrintFill.Open, boxed: false, ruleW: 0.2, titleAccent: false),

        new PrintDesign("mono-grid", "Mono Grid", "شبكة أحادية",
            "Heavy black grid with grey bands - reads like a classic paper form.",
            "#000000", "#444444", "#6b6b6b", "#000000", "#000000", "#000000", "#ececec", "#d4d4d4",
            PrintCaption.Strip, PrintFill.Tint, PrintFill.Tint, true, 0.8, titleAccent: false),

        Make("navy-corporate", "Navy Corporate", "أزرق رسمي",
            "Navy table header and soft blue captions. Serious and corporate.",
            "#1f3a5f", PrintCaption.Strip, PrintFill.Solid, PrintFill.Tint),
        Make("royal-blue", "Royal Blue", "أزرق ملكي",
            "Blue caption bars and a blue title tab.",
            "#1d4ed8", PrintCaption.Filled, PrintFill.Solid, PrintFill.Solid, titleTab: true),
        Make("sky-fresh", "Sky Fresh", "أزرق سماوي",
            "Light and airy: soft blue header, ruled headings, open blocks.",
            "#0369a1", PrintCaption.Underline, PrintFill.Tint, PrintFill.Tint, boxed: false),
        Make("emerald", "Emerald", "زمردي",
            "Green table header with soft green caption strips.",
            "#047857", PrintCaption.Strip, PrintFill.Solid, PrintFill.Tint),
        Make("forest-ledger", "Forest Ledger", "دفتر أخضر",
            "A double rule under the header, ruled green headings, open blocks - an accountant's ledger.",
            "#166534", PrintCaption.Underline, PrintFill.Open, PrintFill.Tint, boxed: false, ruleW: 0.6, doubleRule: true),
        Make("crimson", "Crimson", "قرمزي",
            "Red caption bars and a solid red table header.",
            "#b91c1c", PrintCaption.Filled, PrintFill.Solid, PrintFill.Solid),
        Make("burgundy-classic", "Burgundy Classic", "عنابي كلاسيكي",
            "Deep burgundy with a double rule and soft caption strips. Elegant.",
            "#7f1d1d", PrintCaption.Strip, PrintFill.Tint, PrintFill.Tint, ruleW: 0.6, doubleRule: true),
        Make("amber-gold", "Amber Gold", "ذهبي عنبري",
            "Warm amber table header on a gold title tab.",
            "#b45309", PrintCaption.Strip, PrintFill.Solid, PrintFill.Tint, titleTab: true),
        Make("workshop-orange", "Workshop Orange", "برتقالي الورشة",
            "Bold orange bars and tab - the garage look.",
            "#ea580c", PrintCaption.Filled, PrintFill.Solid, PrintFill.Solid, titleTab: true),
        new PrintDesign("hazard", "Hazard", "تحذير",
            "Black bars with a yellow rule - high contrast, workshop-floor style.",
            "#111111", "#555555", "#9a9a9a", "#111111", "#111111", "#facc15", "#f3f3f3", "#e0e0e0",
            PrintCaption.Filled, PrintFill.Solid, PrintFill.Solid, true, 1.2,
            titleTab: true, titleAccent: false),
        Make("charcoal-pro", "Charcoal Pro", "فحمي احترافي",
            "Charcoal header and strips: sober, professional.",
            "#374151", PrintCaption.Strip, PrintFill.Solid, PrintFill.Tint),
        Make("slate-modern", "Slate Modern", "رمادي عصري",
            "Modern slate: thick rule, ruled headings, soft header. Open blocks.",
            "#475569", PrintCaption.Underline, PrintFill.Tint, PrintFill.Solid, boxed: false, ruleW: 0.9),
        Make("violet", "Violet", "بنفسجي",
            "Violet table header with soft lilac caption strips.",
            "#6d28d9", PrintCaption.Strip, PrintFill.Solid, PrintFill.Tint),
        Make("teal-modern", "Teal Modern", "تركوازي عصري",
            "Teal caption bars, soft teal totals.",
            "#0f766e", PrintCaption.Filled, PrintFill.Tint, PrintFill.Tint),
        Make("midnight-gold", "Midnight & Gold", "منتصف الليل الذهبي",
            "Midnight navy with a gold rule and a double header line. Executive.",
            "#14213d", PrintCaption.SideBar, PrintFill.Solid, PrintFill.Rules, boxed: false, ruleW: 0.6, doubleRule: true,
            accent2: "#b08d57", hairline: true),
        Make("ivory-gold", "Ivory & Gold", "العاج والذهب",
            "Warm bronze headings, gold rule, ruled headings - refined and light.",
            "#7c5a2a", PrintCaption.Underline, PrintFill.Open, PrintFill.Rules, boxed: false, ruleW: 0.4,
            accent2: "#b08d57", hairline: true),
        Make("graphite-elegant", "Graphite Elegant", "الجرافيت الأنيق",
            "Graphite side-bars and a soft grey table header. Sober and sleek.",
            "#2b2b2b", PrintCaption.SideBar, PrintFill.Tint, PrintFill.Rules, boxed: false, ruleW: 0.5,
            accent2: "#9a9a9a", hairline: true),
        Make("burgundy-gold", "Burgundy & Gold", "العنابي الذهبي",
            "Deep burgundy table header with gold detailing and a double rule.",
            "#6b1d2a", PrintCaption.SideBar, PrintFill.Solid, PrintFill.Rules, ruleW: 0.6, doubleRule: true,
            accent2: "#b08d57", hairline: true),
        Make("emerald-gold", "Emerald & Gold", "الزمردي الذهبي",
            "Emerald side-bars, soft green header, gold rule.",
            "#0b5d4b", PrintCaption.SideBar, PrintFill.Tint, PrintFill.Rules, boxed: false, ruleW: 0.6, doubleRule: true,
            accent2: "#b08d57", hairline: true),
        Make("sapphire-line", "Sapphire Line", "ياقوتي",
            "Fine sapphire lines only: open blocks, side-bars, a ruled total.",
            "#1e3a8a", PrintCaption.SideBar, PrintFill.Open, PrintFill.Rules, boxed: false, ruleW: 0.3,
            hairline: true),
        Make("platinum", "Platinum", "البلاتين",
            "Pale platinum rules and ruled headings - the lightest executive look.",
            "#64748b", PrintCaption.Underline, PrintFill.Open, PrintFill.Rules, boxed: false, ruleW: 0.3,
            accent2: "#cbd5e1", hairline: true),
        Make("copper-executive", "Copper Executive", "النحاسي التنفيذي",
            "Copper table header, side-bars and a double copper rule.",
            "#9a4a1f", PrintCaption.SideBar, PrintFill.Solid, PrintFill.Rules, boxed: false, ruleW: 0.6, doubleRule: true,
            accent2: "#d9a066", hairline: true),
        Make("ocean-gold", "Ocean & Gold", "المحيط الذهبي",
            "Deep ocean teal title tab with gold detailing, boxed blocks.",
            "#0e4f5c", PrintCaption.SideBar, PrintFill.Tint, PrintFill.Tint, ruleW: 0.6, titleTab: true,
            accent2: "#c9a24d", hairline: true),
        Make("noir-classic", "Noir Classic", "الأسود الكلاسيكي",
            "Pure black and white, double rule, side-bars, ruled total. Timeless.",
            "#111111", PrintCaption.SideBar, PrintFill.Open, PrintFill.Rules, boxed: false, ruleW: 0.6, doubleRule: true,
            titleAccent: false, hairline: true),

        // ── Letterhead layouts ─────────────────────────────────────────────
        Make("centered-navy", "Centered · Navy", "ترويسة وسطية · كحلي",
            "Centred letterhead, the title between rules, the numbers in a strip.",
            "#1f3a5f", PrintCaption.Strip, PrintFill.Solid, PrintFill.Tint, layout: PrintLayout.Centered),
        Make("centered-classic", "Centered · Mono", "ترويسة وسطية · أحادي",
            "Black and white, centred letterhead, double rule. Formal.",
            "#111111", PrintCaption.Underline, PrintFill.Open, PrintFill.Open, boxed: false, ruleW: 0.5, doubleRule: true,
            titleAccent: false, layout: PrintLayout.Centered),
        Make("centered-gold", "Centered · Gold", "ترويسة وسطية · ذهبي",
            "Centred letterhead with bronze and gold detailing. Executive.",
            "#7c5a2a", PrintCaption.SideBar, PrintFill.Tint, PrintFill.Rules, boxed: false, ruleW: 0.5,
            accent2: "#b08d57", hairline: true, layout: PrintLayout.Centered),
        Make("banner-blue", "Banner · Blue", "شريط العنوان · أزرق",
            "The title on a full-width blue bar across the top.",
            "#1d4ed8", PrintCaption.Filled, PrintFill.Solid, PrintFill.Solid, layout: PrintLayout.Banner),
        Make("banner-charcoal", "Banner · Charcoal", "شريط العنوان · فحمي",
            "A charcoal title bar, soft strips, sober tables.",
            "#374151", PrintCaption.Strip, PrintFill.Solid, PrintFill.Tint, layout: PrintLayout.Banner),
        Make("banner-emerald", "Banner · Emerald", "شريط العنوان · زمردي",
            "A green title bar with ruled headings and open blocks.",
            "#047857", PrintCaption.Underline, PrintFill.Tint, PrintFill.Tint, boxed: false, ruleW: 0.5,
            layout: PrintLayout.Banner),
        Make("strip-slate", "Strip · Slate", "شريط البيانات · رمادي",
            "Company left, title right, the number, date and due in a strip under the rule.",
            "#475569", PrintCaption.Strip, PrintFill.Tint, PrintFill.Solid, layout: PrintLayout.Strip),
        Make("strip-burgundy", "Strip · Burgundy", "شريط البيانات · عنابي",
            "Burgundy with a data strip and a double rule.",
            "#7f1d1d", PrintCaption.Filled, PrintFill.Solid, PrintFill.Tint, ruleW: 0.6, doubleRule: true,
            layout: PrintLayout.Strip),
        Make("strip-teal", "Strip · Teal", "شريط البيانات · تركوازي",
            "Teal side-bars and a data strip. Open blocks.",
            "#0f766e", PrintCaption.SideBar, PrintFill.Solid, PrintFill.Tint, boxed: false, ruleW: 0.5,
            layout: PrintLayout.Strip),
        Make("stacked-classic", "Stacked · Mono", "كتل متتالية · أحادي",
            "Customer and car blocks one under the other, full width.",
            "#111111", PrintCaption.Strip, PrintFill.Tint, PrintFill.Tint, layout: PrintLayout.Stacked),
        Make("stacked-navy", "Stacked · Navy", "كتل متتالية · كحلي",
            "Navy, with the customer and car blocks stacked full width.",
            "#1f3a5f", PrintCaption.Filled, PrintFill.Solid, PrintFill.Solid, layout: PrintLayout.Stacked),
        Make("stacked-orange", "Stacked · Orange", "كتل متتالية · برتقالي",
            "Workshop orange with stacked full-width blocks.",
            "#ea580c", PrintCaption.SideBar, PrintFill.Solid, PrintFill.Tint, boxed: false, ruleW: 0.5,
            layout: PrintLayout.Stacked),
        new PrintDesign("brand-classic", "Brand Colours", "ألوان الشركة",
            "Follows your company colours (Settings, Company, Print stationery).",
            "#111111", "#555555", BrandLine, BrandPrimary, BrandPrimary, BrandAccent, BrandSoft, BrandLine,
            PrintCaption.Strip, PrintFill.Solid, PrintFill.Tint, true, 0.5, titleAccent: true),

        new PrintDesign("brand-bold", "Brand Bold", "ألوان الشركة الجريئة",
            "Your company colours on caption bars, a title tab and the total.",
            "#111111", "#555555", BrandLine, BrandPrimary, BrandPrimary, BrandAccent, BrandSoft, BrandLine,
            PrintCaption.Filled, PrintFill.Solid, PrintFill.Solid, true, 0.9, titleAccent: true, titleTab: true),
    };

    /// <summary>
    /// Must stay below All. Static field initialisers run in textual order, so reading All[0]
    /// before the array exists would throw during type initialisation.
    /// </summary>
    public static readonly PrintDesign Classic = All[0];

    /// <summary>
    /// Does a linear, case-sensitive search. A null, empty, unknown or differently cased id returns
    /// Classic rather than null. For example, Get("Selmetix") returns Classic because only "selmetix"
    /// matches. Callers therefore always receive a usable design.
    /// </summary>
    public static PrintDesign Get(string? id)
        => All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal)) ?? Classic;

    /// <summary>
    /// Tells apart an id that really exists from one that Get would silently replace with Classic.
    /// It uses the same ordinal comparison as Get, and null is treated as unknown.
    /// </summary>
    public static bool Known(string? id)
        => id is not null && All.Any(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Builds a new list on each call, with one entry per design in catalogue order. Callers may
    /// change the list without affecting the catalogue.
    /// </summary>
    public static List<GaragePrintDesignDto> Infos() => All.Select(d => d.Info()).ToList();
}
