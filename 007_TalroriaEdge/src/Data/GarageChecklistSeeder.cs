/*
 * Seeds a fixed library of five bilingual garage checklist templates into PostgreSQL for one
 * company or for every non-deleted company, together with the two numbering series they use. The
 * templates are built once into a static list from small section and item records. SeedJson
 * flattens that list into a JSON array, including a content hash per template from HashOf, and
 * EnsureAsync passes the array as a single parameter. EnsureAsync runs two statements on the
 * caller's connection and transaction: first the numbering series, then one chained insert of
 * templates, first versions, sections and items. Rows are added only where a matching series or
 * template code is absent, and the returned Result reports how many of each were inserted.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Data;

/// <summary>
/// Idempotent seeder for the garage checklist library.
///
/// Seeds a small set of STARTER TEMPLATES — the craftsman can edit any of them, so every name,
/// section, item and answer type here is a ready template, not a fixed list. A template that
/// already exists for a company is never altered.
/// </summary>
public static class GarageChecklistSeeder
{
    /// <summary>
    /// Row counts from one run. Series is the affected-row count of the numbering-series insert,
    /// and the other four come from the Counts query, so all are zero when every series and
    /// template code already exists.
    /// </summary>
    public sealed record Result(int Series, int Templates, int Versions, int Sections, int Items);

    /// <summary>
    /// One checklist question. AnswerType defaults to the OK/attention/N-A code, and the shown
    /// templates set Unit only on NUMBER items, such as "km" on odometer readings.
    /// </summary>
    internal sealed record SeedItem(string Text, string TextAr, string AnswerType = Oan, string? Unit = null);

    internal sealed record SeedSection(string Name, string NameAr, IReadOnlyList<SeedItem> Items);

    /// <summary>
    /// Type is written to checklist_type, and VehicleTypes becomes a text array. Templates whose
    /// AppliesTo is VEHICLE_TYPES list their body codes, while ALL templates pass an empty list.
    /// </summary>
    internal sealed record SeedTemplate(string Code, string Name, string NameAr, string Type,
                                        string AppliesTo, IReadOnlyList<string> VehicleTypes, string OfferMode,
                                        int SortOrder, IReadOnlyList<SeedSection> Sections)
    {
        /// <summary>
        /// Total questions across all sections, stored as the version's item_count. For the
        /// passenger-car template this is 4 + 3 + 2 + 2 + 1 = 12.
        /// </summary>
        public int ItemCount => Sections.Sum(s => s.Items.Count);
    }

    /// <summary>
    /// Receives the single row returned by the chained insert; Dapper fills each property from the
    /// column alias with the same name.
    /// </summary>
    private sealed class Counts
    {
        public int Templates { get; set; }
        public int Versions { get; set; }
        public int Sections { get; set; }
        public int Items { get; set; }
    }

    /// <summary>
    /// Answer-type codes are written verbatim to answer_type and also fed into HashOf. Changing one
    /// affects only templates inserted afterwards, because existing codes are skipped.
    /// </summary>
    private const string Oan = "OK_ATTENTION_NA";
    private const string Yn = "YES_NO";
    private const string Txt = "TEXT";
    private const string Num = "NUMBER";

    /// <summary>
    /// Built once, when the class is first used; SeedJson and HashOf both read templates from this
    /// same list.
    /// </summary>
    internal static IReadOnlyList<SeedTemplate> Templates { get; } = BuildTemplates();

    /// <summary>
    /// params lets each template list its items inline, and the resulting array becomes the
    /// section's item list.
    /// </summary>
    internal static SeedSection Section(string name, string nameAr, params SeedItem[] items) =>
        new(name, nameAr, items);

    internal static SeedItem Item(string text, string textAr, string answerType = Oan, string? unit = null) =>
        new(text, textAr, answerType, unit);

    /// <summary>
    /// Defines five templates. List order only decides their order in the JSON; the stored
    /// sort_order comes from SortOrder, which places the SUV template (20) between passenger car
    /// (10) and body shop intake (30).
    /// </summary>
    private static List<SeedTemplate> BuildTemplates()
    {
        // Shared by the three intake templates so that their belongings sections carry identical
        // English and Arabic names.
        var belongings = "Belongings";
        var belongingsAr = "المقتنيات الشخصية";

        var passengerCar = new SeedTemplate("CHK-T01", "Pre-work inspection – Passenger car", "فحص ما قبل العمل – سيارة صالون",
            "PRE_WORK", "VEHICLE_TYPES", ["SALOON", "HATCHBACK", "COUPE"], "SUGGEST", 10,
            [
                Section("Exterior", "الهيكل الخارجي",
                    Item("Body panels – dents & scratches", "هيكل السيارة – انبعاجات وخدوش"),
                    Item("Windscreen & glass – chips, cracks", "الزجاج الأمامي والنوافذ – شروخ أو كسور"),
                    Item("Lamps – head, tail, indicators", "المصابيح – أمامية وخلفية وإشارات"),
                    Item("Mirrors & wipers", "المرايا والمساحات")),
                Section("Interior & dashboard", "المقصورة ولوحة العدادات",
                    Item("Dashboard warning lights", "لمبات التحذير في لوحة العدادات"),
                    Item("Odometer reading", "قراءة العداد", Num, "km"),
                    Item("Seats, trim & floor mats", "المقاعد والكسوة والدواسات")),
                Section("Under bonnet", "تحت غطاء المحرك",
                    Item("Engine oil, coolant & brake fluid levels", "مستوى زيت المحرك وسائل التبريد وسائل الفرامل"),
                    Item("Battery terminals & visible leaks", "أقطاب البطارية والتسريبات الظاهرة")),
                Section("Tyres & wheels", "الإطارات والعجلات",
                    Item("Tyre tread & sidewalls", "حالة مداس الإطارات وجوانبها"),
                    Item("Spare tyre & jack present", "الإطار الاحتياطي والرافعة موجودان", Yn)),
                Section(belongings, belongingsAr,
                    Item("Valuables removed / customer belongings", "إزالة الأغراض الثمينة / مقتنيات العميل", Yn))
            ]);

        // Applies to ALL with an empty vehicle list, and is the only template here whose offer
        // mode is LIST_ONLY rather than SUGGEST.
        var bodyShopIntake = new SeedTemplate("CHK-T02", "Body shop intake", "استلام قسم السمكرة والدهان",
            "PRE_WORK", "ALL", [], "LIST_ONLY", 30,
            [
                Section("Damage", "الأضرار",
                    Item("Damage area photographed – all sides", "تصوير منطقة الضرر من جميع الجهات"),
                    Item("Old damage outside claim", "أضرار سابقة خارج المطالبة"),
                    Item("Paint colour code", "رمز لون الطلاء", Txt),
                    Item("Glass & lamps near the damage", "الزجاج والمصابيح قرب منطقة الضرر")),
                Section("Mechanical", "الميكانيكا",
                    Item("Airbag / SRS warning light", "لمبة تحذير الوسائد الهوائية"),
                    Item("Radiator & AC condenser – no leak", "الرادياتير ومكثف المكيف – لا تسريب"),
                    Item("Wheel alignment visibly off", "انحراف ظاهر في ضبط الزوايا", Yn)),
                Section("Documents", "المستندات",
                    Item("Police report / insurer LPO received", "تم استلام تقرير الشرطة / أمر الإصلاح من شركة التأمين", Yn),
                    Item("Registration card copy taken", "تم أخذ نسخة من ملكية المركبة", Yn)),
                Section(belongings, belongingsAr,
                    Item("Valuables removed / customer belongings", "إزالة الأغراض الثمينة / مقتنيات العميل", Yn))
            ]);

        var suv = new SeedTemplate("CHK-T03", "Pre-work inspection – SUV / 4x4", "فحص ما قبل العمل – دفع رباعي",
            "PRE_WORK", "VEHICLE_TYPES", ["SUV", "4X4", "PICKUP"], "SUGGEST", 20,
            [
                Section("Exterior", "الهيكل الخارجي",
                    Item("Front bumper damage – as per claim", "أضرار الصدام الأمامي – حسب المطالبة"),
                    Item("Old scratches / dents outside claim", "خدوش أو انبعاجات سابقة خارج المطالبة"),
                    Item("Windscreen & glass – chips, cracks", "الزجاج الأمامي والنوافذ – شروخ أو كسور"),
                    Item("Lamps outside claim – head, tail, indicators", "المصابيح خارج المطالبة – أمامية وخلفية وإشارات")),
                Section("Interior & dashboard", "المقصورة ولوحة العدادات",
                    Item("Dashboard warning lights", "لمبات التحذير في لوحة العدادات"),
                    Item("Odometer & fuel level recorded", "قراءة العداد ومستوى الوقود"),
                    Item("Seats, trim & floor mats", "المقاعد والكسوة والدواسات")),
                Section("Under bonnet", "تحت غطاء المحرك",
                    Item("Radiator & AC condenser – no leak", "الرادياتير ومكثف المكيف – لا تسريب بعد الصدمة"),
                    Item("Engine oil, coolant & brake fluid levels", "مستوى زيت المحرك وسائل التبريد وسائل الفرامل")),
                Section("Tyres & wheels", "الإطارات والعجلات",
                    Item("Tyre tread & sidewalls", "حالة مداس الإطارات وجوانبها"),
                    Item("Spare tyre & jack present", "الإطار الاحتياطي والرافعة موجودان"),
                    Item("Locking wheel nut key", "مفتاح صواميل العجلات")),
                Section(belongings, belongingsAr,
                    Item("Valuables removed / customer belongings", "إزالة الأغراض الثمينة / مقتنيات العميل"),
                    Item("Dash cam, tracker or child seat fitted", "كاميرا القيادة أو جهاز التتبع أو مقعد الأطفال"))
            ]);

        var qcFinal = new SeedTemplate("CHK-T04", "QC final inspection", "فحص الجودة النهائي",
            "QC", "ALL", [], "SUGGEST", 40,
            [
                Section("Work done", "الأعمال المنجزة",
                    Item("All job lines completed as per job card", "إنجاز جميع بنود أمر العمل"),
                    Item("Replaced parts fitted & secure", "تركيب القطع المستبدلة وتثبيتها"),
                    Item("Paint finish & colour match", "جودة الطلاء وتطابق اللون"),
                    Item("Old parts kept for customer / surveyor", "حفظ القطع القديمة للعميل / المخمن", Yn)),
                Section("Road test", "اختبار القيادة",
                    Item("Road test – no noise, no pull", "اختبار القيادة – لا أصوات ولا انحراف"),
                    Item("No warning lights after road test", "لا لمبات تحذير بعد اختبار القيادة"),
                    Item("Road test distance", "مسافة اختبار القيادة", Num, "km")),
                Section("Handover readiness", "الجاهزية للتسليم",
                    Item("Fluid levels & no leaks after work", "مستوى السوائل وعدم وجود تسريب بعد العمل"),
                    Item("Vehicle washed & interior clean", "غسيل المركبة ونظافة المقصورة"))
            ]);

        var delivery = new SeedTemplate("CHK-T05", "Delivery handover", "تسليم المركبة",
            "DELIVERY", "ALL", [], "SUGGEST", 50,
            [
                Section("Explained to customer", "الشرح للعميل",
                    Item("Work done explained to customer", "شرح الأعمال المنجزة للعميل", Yn),
                    Item("Recommended work not done explained", "شرح الأعمال الموصى بها غير المنفذة", Yn)),
                Section("Returned", "المسلَّم للعميل",
                    Item("Keys & spare key returned", "تسليم المفاتيح والمفتاح الاحتياطي", Yn),
                    Item("Customer belongings returned", "تسليم مقتنيات العميل", Yn),
                    Item("Odometer at delivery", "قراءة العداد عند التسليم", Num, "km"),
                    Item("Old parts returned or disposed as agreed", "إعادة القطع القديمة أو التخلص منها حسب الاتفاق"))
            ]);

        return [passengerCar, bodyShopIntake, suv, qcFinal, delivery];
    }

    /// <summary>
    /// Hashes the template names and each section and item in list order. For every item it passes
    /// the same fixed values that SeedJson writes (photos allowed true and two null hints)
    /// alongside the unit, so the hash is built from the values actually inserted. Sort numbers are
    /// not passed, so order reaches the hash only through list position.
    /// </summary>
    internal static string HashOf(SeedTemplate t) => ChecklistContentHash.Compute(
        t.Name, t.NameAr, t.Sections.Select(s => new ChecklistHashSection(
            s.Name, s.NameAr, s.Items.Select(i => new ChecklistHashItem(
                i.Text, i.TextAr, i.AnswerType, true, null, null, i.Unit)).ToList())).ToList());

    /// <summary>
    /// The whole seed runs on the caller's transaction and is IDEMPOTENT: a template code that
    /// already exists for a company is skipped together with its version, sections and items, so a
    /// re-run inserts nothing. The template / version / section / item inserts form one
    /// data-modifying WITH statement.
    /// </summary>
    public static async Task<Result> EnsureAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
                                                 Guid? companyId, Guid? userId, CancellationToken ct)
    {
        // A null companyId targets every non-deleted company in both statements. userId is written
        // to updated_by on each template, version, section and item row.
        var args = new { CompanyId = companyId, UserId = userId };

        // Company-wide checklist (GCL) and QC (GQC) numbering series, created only where missing:
        // no fiscal reset, period NONE.
        var series = await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, pad, next_no, fiscal_reset, period_kind)
SELECT c.id, NULL, s.doc_type, s.prefix, 5, 1, false, 'NONE'
FROM company c
CROSS JOIN (VALUES ('GCL','CL-'), ('GQC','QC-')) AS s(doc_type, prefix)
WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
  AND NOT EXISTS (SELECT 1 FROM numbering_series n
                  WHERE n.company_id = c.id AND n.doc_type = s.doc_type AND n.branch_id IS NULL)",
            args, tx, cancellationToken: ct));

        // PostgreSQL gives data-modifying CTEs no view of each other's new rows except through
        // RETURNING. Each stage therefore joins the previous stage's RETURNING output and goes
        // back to seed by code to recover its JSON. A code already present for a company yields no
        // tmpl row, so its version, sections and items are skipped too. Items are paired with
        // sections by matching their section number to the section sort within the same version,
        // and each item gets a fresh uuid_generate_v7 item_key.
        var counts = await conn.QuerySingleAsync<Counts>(new CommandDefinition(@"
WITH seed AS (
  SELECT s.code, s.name, s.name_ar, s.checklist_type, s.applies_to, s.vehicle_types, s.offer_mode, s.sort_order,
         s.content_hash, s.section_count, s.item_count, s.sections, s.items
  FROM jsonb_to_recordset(@Seed::jsonb) AS s(code text, name text, name_ar text, checklist_type text,
       applies_to text, vehicle_types jsonb, offer_mode text, sort_order int, content_hash text,
       section_count int, item_count int, sections jsonb, items jsonb)
),
tmpl AS (
  INSERT INTO garage_checklist_template (company_id, code, name, name_ar, checklist_type, applies_to, vehicle_types,
                                         offer_mode, current_version_no, sort_order, is_active, updated_by)
  SELECT c.id, s.code, s.name, s.name_ar, s.checklist_type, s.applies_to,
         ARRAY(SELECT jsonb_array_elements_text(s.vehicle_types)), s.offer_mode, 1, s.sort_order, true, @UserId
  FROM company c CROSS JOIN seed s
  WHERE NOT c.is_deleted AND (@CompanyId::uuid IS NULL OR c.id = @CompanyId)
    AND NOT EXISTS (SELECT 1 FROM garage_checklist_template t WHERE t.company_id = c.id AND t.code = s.code)
  RETURNING id, company_id, code
),
ver AS (
  INSERT INTO garage_checklist_template_version (company_id, garage_checklist_template_id, version_no, name, name_ar,
                                                 checklist_type, section_count, item_count, content_hash, change_note,
                                                 saved_by, updated_by)
  SELECT t.company_id, t.id, 1, s.name, s.name_ar, s.checklist_type, s.section_count, s.item_count, s.content_hash,
         'Seeded', NULL, @UserId
  FROM tmpl t JOIN seed s ON s.code = t.code
  RETURNING id, company_id, garage_checklist_template_id
),
sec AS (
  INSERT INTO garage_checklist_template_section (company_id, garage_checklist_template_version_id, sort, name, name_ar,
                                                 updated_by)
  SELECT v.company_id, v.id, sc.sort, sc.name, sc.name_ar, @UserId
  FROM ver v
  JOIN tmpl t ON t.id = v.garage_checklist_template_id
  JOIN seed s ON s.code = t.code
  CROSS JOIN LATERAL jsonb_to_recordset(s.sections) AS sc(sort int, name text, name_ar text)
  RETURNING id, garage_checklist_template_version_id AS version_id, sort
),
itm AS (
  INSERT INTO garage_checklist_template_item (company_id, garage_checklist_template_version_id,
                                              garage_checklist_template_section_id, item_key, sort, text, text_ar,
                                              answer_type, photos_allowed, hint, hint_ar, number_unit, updated_by)
  SELECT v.company_id, v.id, sec.id, uuid_generate_v7(), it.sort, it.text, it.text_ar, it.answer_type,
         it.photos_allowed, it.hint, it.hint_ar, it.number_unit, @UserId
  FROM sec
  JOIN ver v ON v.id = sec.version_id
  JOIN tmpl t ON t.id = v.garage_checklist_template_id
  JOIN seed s ON s.code = t.code
  CROSS JOIN LATERAL jsonb_to_recordset(s.items) AS it(section int, sort int, text text, text_ar text,
       answer_type text, photos_allowed boolean, hint text, hint_ar text, number_unit text)
  WHERE it.section = sec.sort
  RETURNING id
)
SELECT (SELECT count(*) FROM tmpl)::int AS Templates,
       (SELECT count(*) FROM ver)::int  AS Versions,
       (SELECT count(*) FROM sec)::int  AS Sections,
       (SELECT count(*) FROM itm)::int  AS Items",
            new { args.CompanyId, args.UserId, Seed = SeedJson() }, tx, cancellationToken: ct));

        // Combines the series count from the first statement with the four counts from the chained
        // insert.
        return new Result(series, counts.Templates, counts.Versions, counts.Sections, counts.Items);
    }

    /// <summary>
    /// Builds one JSON object per template. Sections get 1-based sort numbers, and each item
    /// carries its section's number plus a sort that runs across the whole template.
    /// </summary>
    private static string SeedJson()
    {
        var rows = Templates.Select(t =>
        {
            var sections = new List<object>();
            var items = new List<object>();
            // ord is not reset per section. For the passenger car, Exterior items get sort 1–4
            // under section 1, Interior items 5–7 under section 2, and so on up to 12.
            var ord = 0;
            for (var s = 0; s < t.Sections.Count; s++)
            {
                sections.Add(new { sort = s + 1, name = t.Sections[s].Name, name_ar = t.Sections[s].NameAr });
                foreach (var it in t.Sections[s].Items)
                {
                    // photos_allowed and the hints are fixed here and need to stay in step with
                    // the values HashOf passes, or the stored content_hash would be built from
                    // different item values than those inserted.
                    items.Add(new { section = s + 1, sort = ++ord, text = it.Text, text_ar = it.TextAr,
                                    answer_type = it.AnswerType, photos_allowed = true, hint = (string?)null,
                                    hint_ar = (string?)null, number_unit = it.Unit });
                }
            }
            // Property names must match the column list given to jsonb_to_recordset in the seed
            // CTE, because a key the SQL does not find arrives there as NULL. vehicle_types
            // serializes as a JSON array, which the template insert expands into a text array.
            return new
            {
                code = t.Code, name = t.Name, name_ar = t.NameAr,
                checklist_type = t.Type, applies_to = t.AppliesTo, vehicle_types = t.VehicleTypes,
                offer_mode = t.OfferMode, sort_order = t.SortOrder,
                content_hash = HashOf(t), section_count = t.Sections.Count, item_count = t.ItemCount,
                sections, items
            };
        });
        // Default serializer options keep property names exactly as written, which the SQL column
        // names rely on.
        return JsonSerializer.Serialize(rows);
    }
}
