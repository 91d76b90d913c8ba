/*
 * Defines a fixed starter catalogue for a garage, written in code: eleven item groups, labour
 * services priced per hour, and stock parts priced per unit, each with an English and an Arabic
 * name. Items refer to their group only through the Group code string, so those codes must match
 * the codes in Groups. Parts may carry a Fits list of vehicle strings, built from shared
 * make/model arrays declared above Items, and a few services carry NextKm or NextMonths follow-up
 * intervals. Nothing in this class validates or changes the data. It is exposed as static readonly
 * arrays for other code in the assembly to read.
 */
namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Starter parts / services catalogue for the garage module: item groups, labour services
/// and stock parts, with parts optionally constrained to vehicle makes / models.
/// </summary>
internal static class GarageStarterCatalogueData
{
    /// <summary>An item group (category). Code is the stable key.</summary>
    internal sealed record Group(string Code, string Name, string NameAr);

    /// <summary>
    /// A catalogue item. <see cref="Hours"/> is set for services (labour) and
    /// <see cref="Fits"/> constrains a part to vehicle make/model pairs — both null unless applicable.
    /// </summary>
    internal sealed record Item(
        string Code, string Name, string NameAr, string Group,
        string Type, string Uom, decimal Price,
        decimal? Hours = null,
        string[]? Fits = null,
        int? NextKm = null, int? NextMonths = null);

    /// <summary>Item groups (categories).</summary>
    internal static readonly Group[] Groups =
    [
        new("GRP-SVC", "Services",              "الخدمات"),
        new("GRP-LUB", "Lubricants",            "الزيوت ومواد التشحيم"),
        new("GRP-FLD", "Fluids",                "السوائل"),
        new("GRP-FLT", "Filters",               "الفلاتر"),
        new("GRP-BRK", "Brakes",                "الفرامل"),
        new("GRP-ELE", "Electrical",            "الكهرباء"),
        new("GRP-AC",  "AC",                    "التكييف"),
        new("GRP-TYR", "Tyres",                 "الإطارات"),
        new("GRP-ENG", "Engine parts",          "قطع المحرك"),
        new("GRP-SUS", "Suspension & steering", "التعليق والتوجيه"),
        new("GRP-ACC", "Accessories",           "الإكسسوارات")
    ];

    /// <summary>
    /// This Type value is written into each labour row of Items. Those rows also share Uom "HR" and
    /// group GRP-SVC, and they put the hourly rate in Price and the estimated time in Hours. For
    /// example, SVC-DIAG is 0.5 HR at 180 per HR, so its listed time comes to 90, while SVC-WASH is
    /// 1 HR at 60. Only six services set a follow-up interval. SVC-OIL has 5000 km and 6 months and
    /// SVC-TYRE-ROTATE has 10000 km. SVC-BRAKE-SERVICE, SVC-AC-CHECK, SVC-AC-REGAS and
    /// SVC-BATT-TEST each have 12 months.
    /// </summary>
    private const string Svc = "SERVICE";
    /// <summary>
    /// This Type value is used by each non-labour row, from lubricants down to accessories. These
    /// rows leave Hours, NextKm and NextMonths null. Price is per unit of their Uom, which varies:
    /// LTR for oils and most fluids, KG for AC gas, SET for pad sets, shoes and kits, and PCS for
    /// most of the rest. For example, OIL-5W30 is 42 per LTR, so five litres come to 210, and
    /// AC-GAS-R1234YF is 450 per KG. A row written without a Fits argument keeps the record's
    /// default of null.
    /// </summary>
    private const string Stk = "STOCK";
    /// <summary>
    /// This constant is internal, so it can be read elsewhere in the assembly, and it is the
    /// default for the rate parameter of S. It equals the 150 per hour that most service rows
    /// carry. However, those rows write 150m as a literal, so changing this constant changes
    /// neither them nor the other rates. Disc skimming, wheel, tyre, puncture, bulb and wiper work
    /// use 120. Diagnostics and electrical fault finding use 180, the wash uses 60, and detailing,
    /// engine bay cleaning and headlight restoration use 100.
    /// </summary>
    internal const decimal DefaultLabourRate = 150m;

    // ---- Vehicle groups (Make|Model pairs, or a bare make) ----
    private static readonly string[] ToyotaCommon = ["Toyota|Camry", "Toyota|Corolla", "Toyota|Yaris", "Toyota|RAV4", "Toyota|Corolla Cross", "Toyota|Rush"];
    /// <summary>
    /// The vehicle lists hold strings of the form Make|Model, so each entry names one model. A bare
    /// make with no bar, as in German and Chinese, names the whole make. ToyotaLC puts large Toyota
    /// models together with Lexus LX and GX, so a list can span makes whatever its name says. Land
    /// Cruiser and Land Cruiser Prado are separate entries and so count as different models. These
    /// fields must stay above Items, because static field initializers run in text order and Items
    /// would otherwise read them while they are still null.
    /// </summary>
    private static readonly string[] ToyotaLC     = ["Toyota|Land Cruiser", "Toyota|Land Cruiser Prado", "Toyota|Hilux", "Toyota|Fortuner", "Toyota|FJ Cruiser", "Lexus|LX", "Lexus|GX"];
    /// <summary>
    /// NissanCommon covers six Nissan passenger models. It backs the small-engine Nissan oil and
    /// air filters and the front pads for Sunny, Altima and X-Trail. Passing Fits: NissanCommon
    /// gives each of those Item records the same array instance, not a copy, because arrays are
    /// reference types. Readonly on the field only stops the field from being reassigned, so
    /// changing an element here at run time would change the fit of every part that shares it. The
    /// spread in BAT-55AH copies the elements into a new array instead.
    /// </summary>
    private static readonly string[] NissanCommon = ["Nissan|Sunny", "Nissan|Altima", "Nissan|Sentra", "Nissan|X-Trail", "Nissan|Kicks", "Nissan|Tiida"];
    /// <summary>
    /// NissanPatrol mixes Nissan Patrol, Patrol Pickup and Armada with Infiniti|QX80. It backs the
    /// Patrol oil and air filters, the Patrol front and rear pads and the Patrol front disc. It is
    /// also spread into BAT-80AH together with ToyotaLC and GmFord, which gives one flat array of 7
    /// + 4 + 6 = 17 entries with no repeats, because the three lists share no pair. The tyre rows
    /// name Patrol models inline, for example Nissan|Patrol in TYRE-265-70R18, so editing this list
    /// does not change which tyres fit.
    /// </summary>
    private static readonly string[] NissanPatrol = ["Nissan|Patrol", "Nissan|Patrol Pickup", "Nissan|Armada", "Infiniti|QX80"];
    /// <summary>
    /// HyundaiKia holds ten entries, five Hyundai and five Kia. It serves the oil filter, air
    /// filter, front and rear pad and front disc rows for both makes. The fluid row ATF-SP4 instead
    /// lists the bare makes Hyundai, Kia and Genesis, so it covers any model of those makes,
    /// including Hyundai|Santa Fe and Kia|Sorento, which only a tyre row names. BAT-55AH spreads
    /// this list together with ToyotaCommon, NissanCommon and HondaCommon into one array of 6 + 6 +
    /// 10 + 5 = 27 entries.
    /// </summary>
    private static readonly string[] HyundaiKia   = ["Hyundai|Elantra", "Hyundai|Accent", "Hyundai|Sonata", "Hyundai|Tucson", "Hyundai|Creta", "Kia|Cerato", "Kia|Sportage", "Kia|Pegas", "Kia|K5", "Kia|Seltos"];
    /// <summary>
    /// HondaCommon lists five Honda models and is used by the Honda oil filter, air filter and
    /// front pads. Honda|Civic and Honda|CR-V also appear as separate literals in tyre rows.
    /// Because the pair strings are plain text, a spelling change here, such as CR-V to CRV, would
    /// not reach those inline copies, and the two spellings would then differ. The front and rear
    /// disc rows BD-F-GEN and BD-R-GEN carry no Fits at all and so are not tied to any of these
    /// lists.
    /// </summary>
    private static readonly string[] HondaCommon  = ["Honda|Accord", "Honda|Civic", "Honda|City", "Honda|CR-V", "Honda|HR-V"];
    /// <summary>
    /// The Mitsubishi list covers seven models, from Attrage to L200, and backs the Mitsubishi oil
    /// filter and front pads. Three of its models also appear as separate inline literals.
    /// Mitsubishi|L200 is in the diesel fuel filter FF-DIESEL, Mitsubishi|Attrage is in BAT-45AH
    /// and TYRE-185-65R15, and Mitsubishi|Pajero is in TYRE-265-65R17. Renaming an entry here
    /// leaves those inline strings untouched, so keep them in step by hand.
    /// </summary>
    private static readonly string[] Mitsubishi   = ["Mitsubishi|Attrage", "Mitsubishi|Lancer", "Mitsubishi|ASX", "Mitsubishi|Outlander", "Mitsubishi|Pajero", "Mitsubishi|Montero Sport", "Mitsubishi|L200"];
    /// <summary>
    /// GmFord lists six Chevrolet, GMC and Cadillac entries, while the Ford models sit in
    /// FordCommon. It backs the V8 oil filter OF-GM, the AF-GM air filter and the BP-F-GM front
    /// pads. It is also spread into BAT-80AH, and together with FordCommon into BAT-100AH, which
    /// gives 6 + 5 = 11 entries there. Chevrolet|Tahoe and GMC|Yukon also appear inline in two
    /// 20-inch tyre rows, so one model can match several sizes of the same kind of part.
    /// </summary>
    private static readonly string[] GmFord       = ["Chevrolet|Tahoe", "Chevrolet|Silverado", "GMC|Yukon", "GMC|Sierra", "Cadillac|Escalade", "Chevrolet|Suburban"];
    /// <summary>
    /// FordCommon names five Ford models and backs OF-FORD and BP-F-FORD, and it is spread into
    /// BAT-100AH. Other Ford rows use different scopes. ATF-MERCON uses the bare makes Ford and
    /// Lincoln, which covers any model of either, while tyre rows list Ford|Edge and
    /// Ford|Expedition inline. As a result, a Ford model missing from this list still falls under
    /// the Mercon fluid but not under OF-FORD.
    /// </summary>
    private static readonly string[] FordCommon   = ["Ford|Explorer", "Ford|Expedition", "Ford|F-150", "Ford|Edge", "Ford|Ranger"];
    /// <summary>
    /// German holds bare makes only, so each entry covers every model of Mercedes-Benz, BMW, Audi,
    /// Volkswagen and Porsche. It backs the European oil and air filters, the European front pads,
    /// the brake pad wear sensor and both AGM start-stop batteries, BAT-AGM-70 and BAT-AGM-95.
    /// These rows carry the highest prices of their kind. For example, BP-F-EU is 450 against 160
    /// to 320 for the other front pad sets, and AF-EU is 110 against 45 to 85 for the other air
    /// filters.
    /// </summary>
    private static readonly string[] German        = ["Mercedes-Benz", "BMW", "Audi", "Volkswagen", "Porsche"];
    /// <summary>
    /// Chinese also holds bare makes, six of them, and backs OF-CN and BP-F-CN. As with German,
    /// there are no Make|Model pairs, so a new model of these makes needs no edit here. A new
    /// Toyota model, by contrast, would need adding to the relevant pair list. This is the last
    /// shared list, and Items, which reads all of them, must stay declared after it.
    /// </summary>
    private static readonly string[] Chinese       = ["MG", "Changan", "Geely", "Chery", "Haval", "Jetour"];

    /// <summary>Builds a labour service item in the services group.</summary>
    private static Item S(string code, string name, string ar, decimal hours, decimal rate = DefaultLabourRate, int? km = null, int? months = null)
        => new(code, name, ar, "GRP-SVC", Svc, "HR", rate, hours, null, km, months);

    /// <summary>Builds a stock part; no fits means it applies to every vehicle.</summary>
    private static Item P(string code, string name, string ar, string group, string uom, decimal price, params string[] fits)
        => new(code, name, ar, group, Stk, uom, price, null, fits.Length == 0 ? null : fits, null, null);

    /// <summary>The full catalogue: 61 services + 160 stock parts.</summary>
    internal static readonly Item[] Items =
    [
        // ---------------- SERVICES ----------------
        new("SVC-OIL",             "Engine oil & filter change (labour)", "تغيير زيت المحرك والفلتر (أجور)", "GRP-SVC", Svc, "HR", 150m, 0.5m, NextKm: 5000, NextMonths: 6),
        new("SVC-SERVICE-10K",     "Periodic service 10,000 km",      "صيانة دورية 10,000 كم", "GRP-SVC", Svc, "HR", 150m, 1m),
        new("SVC-SERVICE-20K",     "Periodic service 20,000 km",      "صيانة دورية 20,000 كم", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-SERVICE-40K",     "Major service 40,000 km",         "صيانة رئيسية 40,000 كم", "GRP-SVC", Svc, "HR", 150m, 2.5m),
        new("SVC-SERVICE-80K",     "Major service 80,000 km",         "صيانة رئيسية 80,000 كم", "GRP-SVC", Svc, "HR", 150m, 3.5m),
        new("SVC-INSPECT",         "General inspection (multi-point check)", "فحص عام شامل", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-PREPURCHASE",     "Pre-purchase inspection",         "فحص قبل الشراء", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-DIAG",            "Computer diagnostics scan (OBD)", "فحص كمبيوتر (OBD)", "GRP-SVC", Svc, "HR", 180m, 0.5m),

        new("SVC-BRAKE-PAD-F",     "Brake pads replacement — front",  "تبديل فحمات الفرامل الأمامية", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-BRAKE-PAD-R",     "Brake pads replacement — rear",   "تبديل فحمات الفرامل الخلفية", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-BRAKE-DISC",      "Brake disc replacement (pair)",   "تبديل أقراص الفرامل (زوج)", "GRP-SVC", Svc, "HR", 150m, 1m),
        new("SVC-DISC-SKIM",       "Brake disc skimming (pair)",      "خراطة أقراص الفرامل (زوج)", "GRP-SVC", Svc, "HR", 120m, 1m),
        new("SVC-BRAKE-FLUID",     "Brake fluid flush",               "تغيير زيت الفرامل", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-BRAKE-SERVICE",   "Brake service (clean & adjust, 4 wheels)", "صيانة الفرامل (تنظيف وضبط)", "GRP-SVC", Svc, "HR", 150m, 1m, NextMonths: 12),

        new("SVC-AC-CHECK",        "AC check & performance test",     "فحص المكيف واختبار الأداء", "GRP-SVC", Svc, "HR", 150m, 0.5m, NextMonths: 12),
        new("SVC-AC-REGAS",        "AC regas + leak test",            "تعبئة غاز المكيف وفحص التسريب", "GRP-SVC", Svc, "HR", 150m, 1m, NextMonths: 12),
        new("SVC-AC-COMP",         "AC compressor replacement",       "تبديل كمبروسر المكيف", "GRP-SVC", Svc, "HR", 150m, 3m),
        new("SVC-AC-COND",         "AC condenser replacement",        "تبديل مكثف المكيف", "GRP-SVC", Svc, "HR", 150m, 2m),
        new("SVC-AC-EVAP",         "AC evaporator cleaning",          "تنظيف ثلاجة المكيف", "GRP-SVC", Svc, "HR", 150m, 2m),
        new("SVC-AC-CABIN",        "Cabin filter replacement",        "تبديل فلتر المكيف", "GRP-SVC", Svc, "HR", 150m, 0.25m),

        new("SVC-ALIGN",           "Wheel alignment (4 wheels)",      "ضبط زوايا العجلات", "GRP-SVC", Svc, "HR", 120m, 1m),
        new("SVC-BALANCE",         "Wheel balancing (4 wheels)",      "ترصيص العجلات", "GRP-SVC", Svc, "HR", 120m, 0.5m),
        new("SVC-TYRE-FIT",        "Tyre fitting (per tyre)",         "تركيب إطار (للإطار)", "GRP-SVC", Svc, "HR", 120m, 0.25m),
        new("SVC-TYRE-ROTATE",     "Tyre rotation",                   "تبديل أماكن الإطارات", "GRP-SVC", Svc, "HR", 120m, 0.5m, NextKm: 10000),
        new("SVC-PUNCTURE",        "Puncture repair",                 "إصلاح ثقب الإطار", "GRP-SVC", Svc, "HR", 120m, 0.25m),

        new("SVC-BATT-TEST",       "Battery & charging system test",  "فحص البطارية ونظام الشحن", "GRP-SVC", Svc, "HR", 150m, 0.25m, NextMonths: 12),
        new("SVC-BATT-REPLACE",    "Battery replacement",             "تبديل البطارية", "GRP-SVC", Svc, "HR", 150m, 0.25m),
        new("SVC-PLUGS",           "Spark plugs replacement (4 cyl)", "تبديل البواجي (4 سلندر)", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-PLUGS-6",         "Spark plugs replacement (6/8 cyl)", "تبديل البواجي (6/8 سلندر)", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-TIMING-BELT",     "Timing belt replacement",         "تبديل سير التايمن", "GRP-SVC", Svc, "HR", 150m, 4m),
        new("SVC-DRIVE-BELT",      "Drive belt replacement",          "تبديل سير المحرك", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-COOLANT",         "Coolant flush & refill",          "تغيير ماء الرديتر", "GRP-SVC", Svc, "HR", 150m, 1m),
        new("SVC-RADIATOR",        "Radiator replacement",            "تبديل الرديتر", "GRP-SVC", Svc, "HR", 150m, 2m),
        new("SVC-THERMOSTAT",      "Thermostat replacement",          "تبديل الثرموستات", "GRP-SVC", Svc, "HR", 150m, 1m),
        new("SVC-WATER-PUMP",      "Water pump replacement",          "تبديل طرمبة الماء", "GRP-SVC", Svc, "HR", 150m, 2.5m),

        new("SVC-ATF",             "Automatic transmission fluid change", "تغيير زيت الجير الأوتوماتيك", "GRP-SVC", Svc, "HR", 150m, 1m),
        new("SVC-ATF-FLUSH",       "Transmission flush (machine)",    "تنظيف الجير بالماكينة", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-DIFF-OIL",        "Differential oil change",         "تغيير زيت الدفرنس", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-TRANSFER-OIL",    "Transfer case oil change (4x4)",  "تغيير زيت علبة التحويل (دفع رباعي)", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-TUNEUP",          "Engine tune-up",                  "ضبط المحرك (تيون أب)", "GRP-SVC", Svc, "HR", 150m, 2m),
        new("SVC-THROTTLE",        "Throttle body cleaning",          "تنظيف بوابة الهواء", "GRP-SVC", Svc, "HR", 150m, 0.75m),
        new("SVC-INJECTOR",        "Injector cleaning",               "تنظيف البخاخات", "GRP-SVC", Svc, "HR", 150m, 1.5m),

        new("SVC-SHOCKS-F",        "Shock absorbers replacement — front (pair)", "تبديل المساعدات الأمامية (زوج)", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-SHOCKS-R",        "Shock absorbers replacement — rear (pair)",  "تبديل المساعدات الخلفية (زوج)", "GRP-SVC", Svc, "HR", 150m, 1.25m),
        new("SVC-SUSPENSION",      "Suspension check & repair",       "فحص وإصلاح نظام التعليق", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-ARMS",            "Control arm / bushing replacement", "تبديل المقصات والجلب", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-STEERING",        "Steering rack / tie rod repair",  "إصلاح علبة الدركسون والمقصات", "GRP-SVC", Svc, "HR", 150m, 2.5m),

        new("SVC-CLUTCH",          "Clutch replacement",              "تبديل الكلتش", "GRP-SVC", Svc, "HR", 150m, 5m),
        new("SVC-ENGINE-MOUNT",    "Engine mount replacement",        "تبديل كراسي المحرك", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-EXHAUST",         "Exhaust repair",                  "إصلاح الشكمان", "GRP-SVC", Svc, "HR", 150m, 1m),
        new("SVC-STARTER",         "Starter motor replacement",       "تبديل السلف", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-ALTERNATOR",      "Alternator replacement",          "تبديل الدينمو", "GRP-SVC", Svc, "HR", 150m, 1.5m),
        new("SVC-ELECTRICAL",      "Electrical fault finding",        "تشخيص الأعطال الكهربائية", "GRP-SVC", Svc, "HR", 180m, 1m),
        new("SVC-BULB",            "Bulb replacement",                "تبديل لمبة", "GRP-SVC", Svc, "HR", 120m, 0.25m),
        new("SVC-WIPERS",          "Wiper blades replacement",        "تبديل مساحات الزجاج", "GRP-SVC", Svc, "HR", 120m, 0.25m),

        new("SVC-WASH",            "Car wash (exterior & interior)",  "غسيل السيارة (خارجي وداخلي)", "GRP-SVC", Svc, "HR", 60m, 1m),
        new("SVC-DETAIL",          "Full detailing (polish & interior)", "تلميع وتنظيف داخلي كامل", "GRP-SVC", Svc, "HR", 100m, 4m),
        new("SVC-ENGINE-WASH",     "Engine bay cleaning",             "تنظيف المحرك", "GRP-SVC", Svc, "HR", 100m, 0.5m),
        new("SVC-HEADLIGHT",       "Headlight restoration (pair)",   "تلميع المصابيح الأمامية (زوج)", "GRP-SVC", Svc, "HR", 100m, 1m),
        new("SVC-RTA-PREP",        "RTA / registration test preparation", "تجهيز السيارة لفحص التسجيل", "GRP-SVC", Svc, "HR", 150m, 1m),
        new("SVC-LABOUR",          "General labour",                  "أجور عامة", "GRP-SVC", Svc, "HR", 150m, 1m),

        // ---------------- LUBRICANTS ----------------
        new("OIL-0W20",      "Engine oil 0W-20 fully synthetic", "زيت محرك 0W-20 صناعي بالكامل", "GRP-LUB", Stk, "LTR", 45m),
        new("OIL-5W20",      "Engine oil 5W-20 synthetic", "زيت محرك 5W-20 صناعي", "GRP-LUB", Stk, "LTR", 40m),
        new("OIL-5W30",      "Engine oil 5W-30 fully synthetic", "زيت محرك 5W-30 صناعي بالكامل", "GRP-LUB", Stk, "LTR", 42m),
        new("OIL-5W40",      "Engine oil 5W-40 fully synthetic", "زيت محرك 5W-40 صناعي بالكامل", "GRP-LUB", Stk, "LTR", 45m),
        new("OIL-10W30",     "Engine oil 10W-30 semi synthetic", "زيت محرك 10W-30 نصف صناعي", "GRP-LUB", Stk, "LTR", 30m),
        new("OIL-10W40",     "Engine oil 10W-40 semi synthetic", "زيت محرك 10W-40 نصف صناعي", "GRP-LUB", Stk, "LTR", 28m),
        new("OIL-15W40",     "Engine oil 15W-40 diesel", "زيت محرك ديزل 15W-40", "GRP-LUB", Stk, "LTR", 25m),
        new("OIL-20W50",     "Engine oil 20W-50 mineral", "زيت محرك 20W-50 معدني", "GRP-LUB", Stk, "LTR", 22m),
        new("OIL-0W16",      "Engine oil 0W-16 (hybrid)", "زيت محرك 0W-16 (هايبرد)", "GRP-LUB", Stk, "LTR", 50m, Fits: ["Toyota", "Lexus"]),
        new("OIL-GEAR-75W90","Gear oil 75W-90", "زيت جير 75W-90", "GRP-LUB", Stk, "LTR", 40m),
        new("OIL-GEAR-80W90","Gear oil 80W-90", "زيت جير 80W-90", "GRP-LUB", Stk, "LTR", 30m),
        new("OIL-DIFF-LSD",  "Differential oil LSD 75W-85", "زيت دفرنس LSD 75W-85", "GRP-LUB", Stk, "LTR", 55m),
        new("GREASE",        "Multipurpose grease (500 g)", "شحم متعدد الاستخدامات (500 غ)", "GRP-LUB", Stk, "PCS", 25m),

        // ---------------- FLUIDS ----------------
        new("ATF-WS",        "ATF Toyota WS", "زيت جير أوتوماتيك تويوتا WS", "GRP-FLD", Stk, "LTR", 55m, Fits: ["Toyota", "Lexus"]),
        new("ATF-MATIC-S",   "ATF Nissan Matic-S / NS-3 CVT", "زيت جير نيسان ماتيك / CVT", "GRP-FLD", Stk, "LTR", 55m, Fits: ["Nissan", "Infiniti"]),
        new("ATF-SP4",       "ATF SP-IV (Hyundai / Kia)", "زيت جير SP-IV (هيونداي / كيا)", "GRP-FLD", Stk, "LTR", 50m, Fits: ["Hyundai", "Kia", "Genesis"]),
        new("ATF-DEX6",      "ATF Dexron VI", "زيت جير ديكسرون 6", "GRP-FLD", Stk, "LTR", 40m),
        new("ATF-MERCON",    "ATF Mercon LV", "زيت جير ميركون LV", "GRP-FLD", Stk, "LTR", 45m, Fits: ["Ford", "Lincoln"]),
        new("CVT-FLUID",     "CVT fluid (universal)", "زيت جير CVT", "GRP-FLD", Stk, "LTR", 55m),
        new("COOLANT-G",     "Coolant ready-mix (green)", "سائل تبريد جاهز (أخضر)", "GRP-FLD", Stk, "LTR", 18m),
        new("COOLANT-P",     "Long-life coolant (pink / red)", "سائل تبريد طويل الأمد (وردي)", "GRP-FLD", Stk, "LTR", 25m),
        new("BRAKE-FLUID-DOT4", "Brake fluid DOT 4 (1 L)", "زيت فرامل DOT 4 (1 لتر)", "GRP-FLD", Stk, "PCS", 35m),
        new("PS-FLUID",      "Power steering fluid (1 L)", "زيت الدركسون (1 لتر)", "GRP-FLD", Stk, "PCS", 30m),
        new("WASHER-FLUID",  "Windscreen washer fluid", "سائل غسيل الزجاج", "GRP-FLD", Stk, "LTR", 10m),
        new("DISTILLED-WATER","Distilled water (battery)", "ماء مقطر (للبطارية)", "GRP-FLD", Stk, "LTR", 5m),
        new("INJ-CLEANER",   "Fuel injector cleaner", "منظف البخاخات", "GRP-FLD", Stk, "PCS", 45m),
        new("ENGINE-FLUSH",  "Engine flush additive", "منظف المحرك الداخلي", "GRP-FLD", Stk, "PCS", 40m),

        // ---------------- FILTERS ----------------
        new("OF-TOY-SM",    "Oil filter — Toyota small engines", "فلتر زيت — تويوتا محركات صغيرة", "GRP-FLT", Stk, "PCS", 25m, Fits: ToyotaCommon),
        new("OF-TOY-LC",    "Oil filter — Toyota Land Cruiser / Prado / Hilux", "فلتر زيت — تويوتا لاند كروزر / برادو / هايلكس", "GRP-FLT", Stk, "PCS", 35m, Fits: ToyotaLC),
        new("OF-NIS-SM",    "Oil filter — Nissan small engines", "فلتر زيت — نيسان محركات صغيرة", "GRP-FLT", Stk, "PCS", 22m, Fits: NissanCommon),
        new("OF-NIS-PAT",   "Oil filter — Nissan Patrol / Infiniti QX80", "فلتر زيت — نيسان باترول / إنفينيتي QX80", "GRP-FLT", Stk, "PCS", 35m, Fits: NissanPatrol),
        new("OF-HK",        "Oil filter — Hyundai / Kia", "فلتر زيت — هيونداي / كيا", "GRP-FLT", Stk, "PCS", 22m, Fits: HyundaiKia),
        new("OF-HON",       "Oil filter — Honda", "فلتر زيت — هوندا", "GRP-FLT", Stk, "PCS", 25m, Fits: HondaCommon),
        new("OF-MIT",       "Oil filter — Mitsubishi", "فلتر زيت — ميتسوبيشي", "GRP-FLT", Stk, "PCS", 25m, Fits: Mitsubishi),
        new("OF-GM",        "Oil filter — Chevrolet / GMC / Cadillac V8", "فلتر زيت — شيفروليه / جي إم سي V8", "GRP-FLT", Stk, "PCS", 35m, Fits: GmFord),
        new("OF-FORD",      "Oil filter — Ford", "فلتر زيت — فورد", "GRP-FLT", Stk, "PCS", 35m, Fits: FordCommon),
        new("OF-EU",        "Oil filter element — European cars", "فلتر زيت — سيارات أوروبية", "GRP-FLT", Stk, "PCS", 60m, Fits: German),
        new("OF-CN",        "Oil filter — Chinese brands", "فلتر زيت — سيارات صينية", "GRP-FLT", Stk, "PCS", 30m, Fits: Chinese),

        new("AF-TOY-SM",    "Air filter — Toyota small engines", "فلتر هواء — تويوتا محركات صغيرة", "GRP-FLT", Stk, "PCS", 45m, Fits: ToyotaCommon),
        new("AF-TOY-LC",    "Air filter — Toyota Land Cruiser / Prado", "فلتر هواء — تويوتا لاند كروزر / برادو", "GRP-FLT", Stk, "PCS", 75m, Fits: ToyotaLC),
        new("AF-NIS-SM",    "Air filter — Nissan small engines", "فلتر هواء — نيسان محركات صغيرة", "GRP-FLT", Stk, "PCS", 45m, Fits: NissanCommon),
        new("AF-NIS-PAT",   "Air filter — Nissan Patrol", "فلتر هواء — نيسان باترول", "GRP-FLT", Stk, "PCS", 75m, Fits: NissanPatrol),
        new("AF-HK",        "Air filter — Hyundai / Kia", "فلتر هواء — هيونداي / كيا", "GRP-FLT", Stk, "PCS", 45m, Fits: HyundaiKia),
        new("AF-HON",       "Air filter — Honda", "فلتر هواء — هوندا", "GRP-FLT", Stk, "PCS", 50m, Fits: HondaCommon),
        new("AF-GM",        "Air filter — Chevrolet / GMC", "فلتر هواء — شيفروليه / جي إم سي", "GRP-FLT", Stk, "PCS", 85m, Fits: GmFord),
        new("AF-EU",        "Air filter — European cars", "فلتر هواء — سيارات أوروبية", "GRP-FLT", Stk, "PCS", 110m, Fits: German),

        new("CF-STD",       "Cabin (AC) filter — standard", "فلتر مكيف — عادي", "GRP-FLT", Stk, "PCS", 40m),
        new("CF-CARBON",    "Cabin (AC) filter — activated carbon", "فلتر مكيف — كربون نشط", "GRP-FLT", Stk, "PCS", 65m),
        new("FF-PETROL",    "Fuel filter — petrol", "فلتر بنزين", "GRP-FLT", Stk, "PCS", 70m),
        new("FF-DIESEL",    "Fuel filter — diesel", "فلتر ديزل", "GRP-FLT", Stk, "PCS", 95m, Fits: ["Toyota|Hilux", "Toyota|Land Cruiser Pickup", "Nissan|Navara", "Isuzu|D-Max", "Mitsubishi|L200"]),
        new("TF-ATF",       "Transmission filter kit", "فلتر الجير مع الجوان", "GRP-FLT", Stk, "PCS", 120m),

        // ---------------- BRAKES ----------------
        new("BP-F-TOY-SM",  "Brake pads front — Toyota Camry / Corolla / Yaris", "فحمات أمامية — تويوتا كامري / كورولا / يارس", "GRP-BRK", Stk, "SET", 180m, Fits: ToyotaCommon),
        new("BP-R-TOY-SM",  "Brake pads rear — Toyota Camry / Corolla", "فحمات خلفية — تويوتا كامري / كورولا", "GRP-BRK", Stk, "SET", 150m, Fits: ToyotaCommon),
        new("BP-F-TOY-LC",  "Brake pads front — Land Cruiser / Prado", "فحمات أمامية — لاند كروزر / برادو", "GRP-BRK", Stk, "SET", 320m, Fits: ToyotaLC),
        new("BP-R-TOY-LC",  "Brake pads rear — Land Cruiser / Prado", "فحمات خلفية — لاند كروزر / برادو", "GRP-BRK", Stk, "SET", 260m, Fits: ToyotaLC),
        new("BP-F-NIS-SM",  "Brake pads front — Nissan Sunny / Altima / X-Trail", "فحمات أمامية — نيسان صني / ألتيما / إكس تريل", "GRP-BRK", Stk, "SET", 170m, Fits: NissanCommon),
        new("BP-F-NIS-PAT", "Brake pads front — Nissan Patrol", "فحمات أمامية — نيسان باترول", "GRP-BRK", Stk, "SET", 320m, Fits: NissanPatrol),
        new("BP-R-NIS-PAT", "Brake pads rear — Nissan Patrol", "فحمات خلفية — نيسان باترول", "GRP-BRK", Stk, "SET", 260m, Fits: NissanPatrol),
        new("BP-F-HK",      "Brake pads front — Hyundai / Kia", "فحمات أمامية — هيونداي / كيا", "GRP-BRK", Stk, "SET", 160m, Fits: HyundaiKia),
        new("BP-R-HK",      "Brake pads rear — Hyundai / Kia", "فحمات خلفية — هيونداي / كيا", "GRP-BRK", Stk, "SET", 140m, Fits: HyundaiKia),
        new("BP-F-HON",     "Brake pads front — Honda", "فحمات أمامية — هوندا", "GRP-BRK", Stk, "SET", 180m, Fits: HondaCommon),
        new("BP-F-MIT",     "Brake pads front — Mitsubishi", "فحمات أمامية — ميتسوبيشي", "GRP-BRK", Stk, "SET", 170m, Fits: Mitsubishi),
        new("BP-F-GM",      "Brake pads front — Chevrolet / GMC", "فحمات أمامية — شيفروليه / جي إم سي", "GRP-BRK", Stk, "SET", 300m, Fits: GmFord),
        new("BP-F-FORD",    "Brake pads front — Ford", "فحمات أمامية — فورد", "GRP-BRK", Stk, "SET", 280m, Fits: FordCommon),
        new("BP-F-EU",      "Brake pads front — European cars", "فحمات أمامية — سيارات أوروبية", "GRP-BRK", Stk, "SET", 450m, Fits: German),
        new("BP-F-CN",      "Brake pads front — Chinese brands", "فحمات أمامية — سيارات صينية", "GRP-BRK", Stk, "SET", 180m, Fits: Chinese),
        new("BD-F-TOY-SM",  "Brake disc front — Toyota Camry / Corolla", "قرص فرامل أمامي — تويوتا كامري / كورولا", "GRP-BRK", Stk, "PCS", 220m, Fits: ToyotaCommon),
        new("BD-F-TOY-LC",  "Brake disc front — Land Cruiser / Prado", "قرص فرامل أمامي — لاند كروزر / برادو", "GRP-BRK", Stk, "PCS", 420m, Fits: ToyotaLC),
        new("BD-F-NIS-PAT", "Brake disc front — Nissan Patrol", "قرص فرامل أمامي — نيسان باترول", "GRP-BRK", Stk, "PCS", 420m, Fits: NissanPatrol),
        new("BD-F-HK",      "Brake disc front — Hyundai / Kia", "قرص فرامل أمامي — هيونداي / كيا", "GRP-BRK", Stk, "PCS", 200m, Fits: HyundaiKia),
        new("BD-F-GEN",     "Brake disc front — other cars", "قرص فرامل أمامي — سيارات أخرى", "GRP-BRK", Stk, "PCS", 250m),
        new("BD-R-GEN",     "Brake disc rear — other cars", "قرص فرامل خلفي — سيارات أخرى", "GRP-BRK", Stk, "PCS", 220m),
        new("BRAKE-SHOE",   "Brake shoes rear (drum)", "أحذية فرامل خلفية (طنبور)", "GRP-BRK", Stk, "SET", 160m),
        new("BRAKE-CLEANER","Brake cleaner spray", "بخاخ تنظيف الفرامل", "GRP-BRK", Stk, "PCS", 25m),
        new("BRAKE-SENSOR", "Brake pad wear sensor", "حساس تآكل الفحمات", "GRP-BRK", Stk, "PCS", 80m, Fits: German),

        // ---------------- ELECTRICAL ----------------
        new("BAT-45AH",     "Car battery 45 Ah", "بطارية سيارة 45 أمبير", "GRP-ELE", Stk, "PCS", 280m, Fits: ["Toyota|Yaris", "Nissan|Sunny", "Hyundai|Accent", "Kia|Picanto", "Suzuki|Swift", "Mitsubishi|Attrage"]),
        new("BAT-55AH",     "Car battery 55 Ah", "بطارية سيارة 55 أمبير", "GRP-ELE", Stk, "PCS", 330m, Fits: [.. ToyotaCommon, .. NissanCommon, .. HyundaiKia, .. HondaCommon]),
        new("BAT-70AH",     "Car battery 70 Ah", "بطارية سيارة 70 أمبير", "GRP-ELE", Stk, "PCS", 420m),
        new("BAT-80AH",     "Car battery 80 Ah", "بطارية سيارة 80 أمبير", "GRP-ELE", Stk, "PCS", 480m, Fits: [.. ToyotaLC, .. NissanPatrol, .. GmFord]),
        new("BAT-90AH",     "Car battery 90 Ah", "بطارية سيارة 90 أمبير", "GRP-ELE", Stk, "PCS", 560m),
        new("BAT-100AH",    "Car battery 100 Ah", "بطارية سيارة 100 أمبير", "GRP-ELE", Stk, "PCS", 620m, Fits: [.. GmFord, .. FordCommon]),
        new("BAT-AGM-70",   "AGM battery 70 Ah (start-stop)", "بطارية AGM 70 أمبير (ستارت ستوب)", "GRP-ELE", Stk, "PCS", 750m, Fits: German),
        new("BAT-AGM-95",   "AGM battery 95 Ah (start-stop)", "بطارية AGM 95 أمبير (ستارت ستوب)", "GRP-ELE", Stk, "PCS", 950m, Fits: German),
        new("SP-NICKEL",    "Spark plug — nickel", "بوجي — نيكل", "GRP-ELE", Stk, "PCS", 20m),
        new("SP-IRIDIUM",   "Spark plug — iridium", "بوجي — إيريديوم", "GRP-ELE", Stk, "PCS", 55m),
        new("SP-PLATINUM",  "Spark plug — double platinum", "بوجي — بلاتين مزدوج", "GRP-ELE", Stk, "PCS", 45m),
        new("IGN-COIL",     "Ignition coil", "كويل الإشعال", "GRP-ELE", Stk, "PCS", 220m),
        new("BULB-H4",      "Headlight bulb H4", "لمبة أمامية H4", "GRP-ELE", Stk, "PCS", 25m),
        new("BULB-H7",      "Headlight bulb H7", "لمبة أمامية H7", "GRP-ELE", Stk, "PCS", 25m),
        new("BULB-H11",     "Fog / headlight bulb H11", "لمبة H11", "GRP-ELE", Stk, "PCS", 30m),
        new("BULB-9005",    "Headlight bulb 9005 / HB3", "لمبة أمامية 9005", "GRP-ELE", Stk, "PCS", 30m),
        new("BULB-LED-H4",  "LED headlight kit H4 (pair)", "طقم لمبات LED H4 (زوج)", "GRP-ELE", Stk, "SET", 180m),
        new("BULB-T10",     "Small bulb T10 (W5W)", "لمبة صغيرة T10", "GRP-ELE", Stk, "PCS", 5m),
        new("BULB-1156",    "Indicator / reverse bulb 1156", "لمبة إشارة / رجوع 1156", "GRP-ELE", Stk, "PCS", 6m),
        new("BULB-1157",    "Brake / tail bulb 1157", "لمبة فرامل 1157", "GRP-ELE", Stk, "PCS", 7m),
        new("FUSE-SET",     "Fuse assortment", "طقم فيوزات", "GRP-ELE", Stk, "SET", 25m),
        new("ALTERNATOR-RB","Alternator (rebuilt)", "دينمو (مجدد)", "GRP-ELE", Stk, "PCS", 650m),
        new("STARTER-RB",   "Starter motor (rebuilt)", "سلف (مجدد)", "GRP-ELE", Stk, "PCS", 600m),

        // ---------------- ACCESSORIES (WIPERS) ----------------
        new("WIPER-14",     "Wiper blade 14\"", "مساحة زجاج 14 بوصة", "GRP-ACC", Stk, "PCS", 30m),
        new("WIPER-16",     "Wiper blade 16\"", "مساحة زجاج 16 بوصة", "GRP-ACC", Stk, "PCS", 30m),
        new("WIPER-18",     "Wiper blade 18\"", "مساحة زجاج 18 بوصة", "GRP-ACC", Stk, "PCS", 35m),
        new("WIPER-20",     "Wiper blade 20\"", "مساحة زجاج 20 بوصة", "GRP-ACC", Stk, "PCS", 35m),
        new("WIPER-22",     "Wiper blade 22\"", "مساحة زجاج 22 بوصة", "GRP-ACC", Stk, "PCS", 40m),
        new("WIPER-24",     "Wiper blade 24\"", "مساحة زجاج 24 بوصة", "GRP-ACC", Stk, "PCS", 40m),
        new("WIPER-26",     "Wiper blade 26\"", "مساحة زجاج 26 بوصة", "GRP-ACC", Stk, "PCS", 45m),

        // ---------------- AC ----------------
        new("AC-GAS-R134A", "AC gas R134a (per kg)", "غاز مكيف R134a (للكيلو)", "GRP-AC", Stk, "KG", 90m),
        new("AC-GAS-R1234YF","AC gas R1234yf (per kg)", "غاز مكيف R1234yf (للكيلو)", "GRP-AC", Stk, "KG", 450m),
        new("AC-OIL-PAG",   "AC compressor oil PAG", "زيت كمبروسر المكيف PAG", "GRP-AC", Stk, "PCS", 45m),
        new("AC-DYE",       "AC leak detection dye", "صبغة كشف تسريب المكيف", "GRP-AC", Stk, "PCS", 35m),
        new("AC-COMP",      "AC compressor (aftermarket)", "كمبروسر مكيف (تجاري)", "GRP-AC", Stk, "PCS", 1200m),
        new("AC-COND",      "AC condenser", "مكثف المكيف", "GRP-AC", Stk, "PCS", 450m),
        new("AC-DRIER",     "AC receiver drier", "مجفف المكيف", "GRP-AC", Stk, "PCS", 120m),
        new("AC-EXP-VALVE", "AC expansion valve", "بلف تمدد المكيف", "GRP-AC", Stk, "PCS", 180m),
        new("AC-FAN",       "Condenser / radiator fan motor", "مروحة الرديتر / المكثف", "GRP-AC", Stk, "PCS", 350m),

        // ---------------- TYRES ----------------
        new("TYRE-185-65R15",   "Tyre 185/65 R15", "إطار 185/65 R15", "GRP-TYR", Stk, "PCS", 230m, Fits: ["Toyota|Yaris", "Nissan|Sunny", "Hyundai|Accent", "Kia|Pegas", "Mitsubishi|Attrage"]),
        new("TYRE-195-65R15",   "Tyre 195/65 R15", "إطار 195/65 R15", "GRP-TYR", Stk, "PCS", 250m, Fits: ["Toyota|Corolla", "Nissan|Sentra"]),
        new("TYRE-205-55R16",   "Tyre 205/55 R16", "إطار 205/55 R16", "GRP-TYR", Stk, "PCS", 280m, Fits: ["Toyota|Corolla", "Hyundai|Elantra", "Kia|Cerato", "Honda|Civic"]),
        new("TYRE-205-65R16",   "Tyre 205/65 R16", "إطار 205/65 R16", "GRP-TYR", Stk, "PCS", 300m, Fits: ["Toyota|Camry", "Nissan|Altima"]),
        new("TYRE-215-55R17",   "Tyre 215/55 R17", "إطار 215/55 R17", "GRP-TYR", Stk, "PCS", 340m, Fits: ["Toyota|Camry", "Nissan|Altima", "Hyundai|Sonata", "Kia|K5"]),
        new("TYRE-225-65R17",   "Tyre 225/65 R17", "إطار 225/65 R17", "GRP-TYR", Stk, "PCS", 380m, Fits: ["Toyota|RAV4", "Nissan|X-Trail", "Hyundai|Tucson", "Kia|Sportage", "Honda|CR-V"]),
        new("TYRE-235-60R18",   "Tyre 235/60 R18", "إطار 235/60 R18", "GRP-TYR", Stk, "PCS", 450m, Fits: ["Hyundai|Santa Fe", "Kia|Sorento", "Ford|Edge"]),
        new("TYRE-265-65R17",   "Tyre 265/65 R17", "إطار 265/65 R17", "GRP-TYR", Stk, "PCS", 480m, Fits: ["Toyota|Land Cruiser Prado", "Toyota|Hilux", "Toyota|Fortuner", "Mitsubishi|Pajero"]),
        new("TYRE-265-60R18",   "Tyre 265/60 R18", "إطار 265/60 R18", "GRP-TYR", Stk, "PCS", 520m, Fits: ["Toyota|Land Cruiser Prado", "Nissan|Navara"]),
        new("TYRE-285-60R18",   "Tyre 285/60 R18", "إطار 285/60 R18", "GRP-TYR", Stk, "PCS", 600m, Fits: ["Toyota|Land Cruiser"]),
        new("TYRE-275-70R16",   "Tyre 275/70 R16 (all-terrain)", "إطار 275/70 R16 (جميع التضاريس)", "GRP-TYR", Stk, "PCS", 560m, Fits: ["Toyota|Land Cruiser Pickup", "Nissan|Patrol Pickup"]),
        new("TYRE-265-70R18",   "Tyre 265/70 R18", "إطار 265/70 R18", "GRP-TYR", Stk, "PCS", 620m, Fits: ["Nissan|Patrol", "Toyota|Land Cruiser"]),
        new("TYRE-275-60R20",   "Tyre 275/60 R20", "إطار 275/60 R20", "GRP-TYR", Stk, "PCS", 750m, Fits: ["Nissan|Patrol", "Toyota|Land Cruiser", "Chevrolet|Tahoe", "GMC|Yukon"]),
        new("TYRE-275-55R20",   "Tyre 275/55 R20", "إطار 275/55 R20", "GRP-TYR", Stk, "PCS", 780m, Fits: ["Chevrolet|Tahoe", "GMC|Yukon", "Cadillac|Escalade", "Ford|Expedition"]),
        new("TYRE-VALVE",       "Tyre valve", "بلف إطار", "GRP-TYR", Stk, "PCS", 5m),
        new("TYRE-PATCH",       "Tyre repair patch / plug", "رقعة إصلاح الإطار", "GRP-TYR", Stk, "PCS", 15m),
        new("WHEEL-WEIGHT",     "Wheel balance weight (set)", "أثقال ترصيص (طقم)", "GRP-TYR", Stk, "SET", 10m),

        // ---------------- ENGINE PARTS ----------------
        new("BELT-DRIVE",       "Drive (serpentine) belt", "سير المحرك", "GRP-ENG", Stk, "PCS", 120m),
        new("BELT-TIMING-KIT",  "Timing belt kit (belt + tensioner)", "طقم سير التايمن (سير وشداد)", "GRP-ENG", Stk, "SET", 650m),
        new("WATER-PUMP",       "Water pump", "طرمبة ماء", "GRP-ENG", Stk, "PCS", 380m),
        new("THERMOSTAT",       "Thermostat with gasket", "ثرموستات مع جوان", "GRP-ENG", Stk, "PCS", 120m),
        new("RADIATOR",         "Radiator (aftermarket)", "رديتر (تجاري)", "GRP-ENG", Stk, "PCS", 650m),
        new("RAD-HOSE",         "Radiator hose", "لي الرديتر", "GRP-ENG", Stk, "PCS", 80m),
        new("RAD-CAP",          "Radiator cap", "غطاء الرديتر", "GRP-ENG", Stk, "PCS", 40m),
        new("ENGINE-MOUNT",     "Engine mount", "كرسي المحرك", "GRP-ENG", Stk, "PCS", 280m),
        new("VALVE-COVER-GSK",  "Valve cover gasket", "جوان غطاء البلوف", "GRP-ENG", Stk, "PCS", 120m),
        new("DRAIN-PLUG-WASHER","Oil drain plug washer", "جلدة برغي الزيت", "GRP-ENG", Stk, "PCS", 3m),
        new("PCV-VALVE",        "PCV valve", "صمام PCV", "GRP-ENG", Stk, "PCS", 45m),
        new("O2-SENSOR",        "Oxygen sensor", "حساس أكسجين", "GRP-ENG", Stk, "PCS", 380m),
        new("MAF-SENSOR",       "Mass air flow sensor", "حساس كمية الهواء", "GRP-ENG", Stk, "PCS", 450m),
        new("CLUTCH-KIT",       "Clutch kit (disc, cover, bearing)", "طقم كلتش (ديسك وغطاء وبيلية)", "GRP-ENG", Stk, "SET", 950m),

        // ---------------- SUSPENSION & STEERING ----------------
        new("SHOCK-F",          "Shock absorber front (gas)", "مساعد أمامي (غاز)", "GRP-SUS", Stk, "PCS", 350m),
        new("SHOCK-R",          "Shock absorber rear (gas)", "مساعد خلفي (غاز)", "GRP-SUS", Stk, "PCS", 300m),
        new("STRUT-MOUNT",      "Strut mount", "قاعدة المساعد", "GRP-SUS", Stk, "PCS", 150m),
        new("CONTROL-ARM",      "Lower control arm", "مقص سفلي", "GRP-SUS", Stk, "PCS", 380m),
        new("BALL-JOINT",       "Ball joint", "صليبة (بول جوينت)", "GRP-SUS", Stk, "PCS", 150m),
        new("TIE-ROD-END",      "Tie rod end", "رأس مقص الدركسون", "GRP-SUS", Stk, "PCS", 120m),
        new("STAB-LINK",        "Stabiliser link", "مسمار الميزان", "GRP-SUS", Stk, "PCS", 90m),
        new("BUSHING-KIT",      "Suspension bushing kit", "طقم جلب التعليق", "GRP-SUS", Stk, "SET", 250m),
        new("WHEEL-BEARING",    "Wheel bearing / hub", "بيلية العجلة", "GRP-SUS", Stk, "PCS", 320m),
        new("CV-JOINT",         "CV joint / boot kit", "طقم كوبلن وجلدة", "GRP-SUS", Stk, "SET", 280m),

        // ---------------- ACCESSORIES ----------------
        new("AIR-FRESHENER",    "Air freshener", "معطر جو", "GRP-ACC", Stk, "PCS", 15m),
        new("FLOOR-MATS",       "Floor mats (set)", "دعاسات أرضية (طقم)", "GRP-ACC", Stk, "SET", 120m),
        new("SUN-SHADE",        "Windscreen sun shade", "مظلة الزجاج الأمامي", "GRP-ACC", Stk, "PCS", 35m),
        new("POLISH-WAX",       "Car polish & wax", "ملمع وشمع السيارة", "GRP-ACC", Stk, "PCS", 60m),
        new("WINDOW-TINT",      "Window tint film (per car)", "تظليل النوافذ (للسيارة)", "GRP-ACC", Stk, "SET", 350m),
    ];
}
