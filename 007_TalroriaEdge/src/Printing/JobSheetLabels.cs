/*
 * Holds the fixed English and Arabic label text printed on the job sheet, plus small switch
 * mappers that turn stored codes into display words and a fuel level into a cell count. The
 * English mappers never return null: they fall back to a dash for empty or null input and to the
 * raw code when it is unknown. The Arabic mappers return null for anything unrecognised, so a
 * caller can tell that no Arabic text exists and print only the English.
 */
namespace Talroria.Edge.Printing;

/// Fixed bilingual furniture + code->word maps for the Job Sheet.
public static class JobSheetLabels
{
    public const string EnquiryTitleEn    = "VEHICLE INTAKE / ENQUIRY SHEET";
    public const string EnquiryTitleAr    = "نموذج استلام المركبة / الاستفسار";
    public const string FloorTitleEn      = "JOB CARD · WORKSHOP COPY";
    public const string FloorTitleAr      = "بطاقة العمل · نسخة الورشة";
    public const string NoPricesEn        = "NO PRICES";
    public const string NoPricesAr        = "بدون أسعار";
    public const string CancelledEn       = "CANCELLED";
    public const string CancelledAr       = "ملغى";
    public const string JobNoEn           = "Job No";
    public const string JobNoAr           = "أمر العمل";
    /// <summary>
    /// Its Arabic partner has the same text as DateAr.
    /// </summary>
    public const string JobDateEn         = "Job date";
    public const string JobDateAr         = "التاريخ";
    public const string ReceivedEn        = "Received";
    public const string ReceivedAr        = "وقت الاستلام";
    public const string PromisedEn        = "Promised";
    public const string PromisedAr        = "موعد التسليم";
    public const string AdvisorEn         = "Advisor";
    public const string AdvisorAr         = "المستشار";
    public const string CustomerEn        = "Customer";
    public const string CustomerAr        = "العميل";
    public const string NameEn            = "Name";
    public const string NameAr            = "الاسم";
    public const string NameArabicEn      = "Name (Arabic)";
    public const string NameArabicAr      = "الاسم بالعربية";
    public const string MobileEn          = "Mobile";
    public const string MobileAr          = "الجوال";
    public const string DriverEn          = "Driver";
    public const string DriverAr          = "السائق";
    public const string DriverMobileEn    = "Driver mobile";
    public const string DriverMobileAr    = "جوال السائق";
    public const string VehicleEn         = "Vehicle";
    public const string VehicleAr         = "المركبة";
    public const string PlateEn           = "Plate";
    public const string PlateAr           = "رقم اللوحة";
    public const string MakeModelEn       = "Make / Model";
    public const string MakeModelAr       = "الصنع / الطراز";
    public const string YearColourEn      = "Year / Colour";
    public const string YearColourAr      = "السنة / اللون";
    public const string VinEn             = "VIN";
    public const string VinAr             = "رقم الشاصي";
    public const string EngineNoEn        = "Engine No";
    public const string EngineNoAr        = "رقم المحرك";
    public const string OdometerInEn      = "Odometer in";
    public const string OdometerInAr      = "العداد عند الاستلام";
    public const string FuelInEn          = "Fuel in";
    public const string FuelInAr          = "الوقود عند الاستلام";
    public const string BranchEn          = "Branch";
    public const string BranchAr          = "الفرع";
    public const string ComplaintsEn      = "Customer complaints";
    public const string ComplaintsAr      = "شكاوى العميل";
    public const string InspectionEn      = "Inspection notes & findings";
    public const string InspectionAr      = "الفحص والملاحظات";
    public const string FindingEn         = "Finding";
    public const string FindingAr         = "الملاحظة";
    public const string ActionEn          = "Action";
    public const string ActionAr          = "الإجراء";
    public const string ResultEn          = "Result";
    public const string ResultAr          = "النتيجة";
    /// <summary>
    /// Despite the name, the English text is the heading "Lines".
    /// </summary>
    public const string QuotedAsEn        = "Lines";
    public const string QuotedAsAr        = "البنود";
    public const string PhotosEn          = "Check-in photos";
    public const string PhotosAr          = "صور الاستلام";
    /// <summary>
    /// The only English label here without an Ar partner.
    /// </summary>
    public const string LineEn            = "Line";
    public const string WorkEn            = "Work to do · no prices";
    public const string WorkAr            = "الأعمال المطلوبة";
    public const string QtyEn             = "Qty";
    public const string QtyAr             = "الكمية";
    public const string OriginEn          = "From";
    public const string OriginAr          = "المصدر";
    public const string TechniciansEn     = "Technicians";
    public const string TechniciansAr     = "الفنيون";
    public const string DoneEn            = "Done";
    public const string DoneAr            = "تم";
    /// <summary>
    /// Also used by ActionText for the CHECKED code, so the action word and this label always
    /// match.
    /// </summary>
    public const string CheckedEn         = "Checked";
    public const string CheckedAr         = "فُحص";
    public const string WaitingEn         = "Not approved yet: do not start";
    public const string WaitingAr         = "لم تتم الموافقة بعد: لا تبدأ";
    public const string StatementEn       = "I confirm the details above and the condition of my car as received.";
    public const string StatementAr       = "أؤكد صحة البيانات أعلاه وحالة سيارتي عند الاستلام.";
    public const string CustomerSignEn    = "Customer / Driver";
    public const string CustomerSignAr    = "العميل / السائق";
    public const string ReceivedByEn      = "Received by · Advisor";
    public const string ReceivedByAr      = "استلمها";
    public const string SupervisorEn      = "Workshop supervisor";
    public const string SupervisorAr      = "مشرف الورشة";
    public const string QualityEn         = "Quality check";
    public const string QualityAr         = "فحص الجودة";
    public const string SignatureEn       = "Signature";
    public const string SignatureAr       = "التوقيع";
    public const string DateEn            = "Date";
    public const string DateAr            = "التاريخ";
    public const string NoPricesFooterEn  = "This sheet carries no prices.";
    public const string NoPricesFooterAr  = "هذه الورقة لا تتضمن أي أسعار.";

    /// <summary>
    /// Known codes map to fixed words. Null or empty gives a dash, and any other code is returned
    /// unchanged, so "SUBLET" gives "Sublet" and "PAINT" gives "PAINT".
    /// </summary>
    public static string ActionText(string? code) => code switch
    {
        "REPLACE"   => "Replace",
        "REPAIR"    => "Repair",
        "SUBLET"    => "Sublet",
        "CHECKED"   => CheckedEn,
        "RECOMMEND" => "Recommend",
        "" or null  => "—",
        _           => code,
    };

    /// <summary>
    /// Covers the same five codes as ActionText, but returns null for empty, null and unknown codes
    /// instead of a dash or the raw code.
    /// </summary>
    public static string? ActionTextAr(string? code) => code switch
    {
        "REPLACE"   => "استبدال",
        "REPAIR"    => "إصلاح",
        "SUBLET"    => "عمل خارجي",
        "CHECKED"   => "تم الفحص",
        "RECOMMEND" => "يوصى به",
        _           => null,
    };

    /// <summary>
    /// Uses the same fallback pattern as ActionText: a dash for null or empty, and the raw code
    /// when it is not one of the three known results.
    /// </summary>
    public static string ResultText(string? code) => code switch
    {
        "DAMAGE" => "Damage",
        "OK"     => "OK",
        "ADVISE" => "Advise",
        "" or null => "—",
        _ => code,
    };

    /// <summary>
    /// Returns null whenever ResultText would fall back to a dash or the raw code.
    /// </summary>
    public static string? ResultTextAr(string? code) => code switch
    {
        "DAMAGE" => "تلف",
        "OK"     => "سليم",
        "ADVISE" => "تنبيه",
        _        => null,
    };

    /// <summary>
    /// Gives filled cells on a 0 to 5 scale. No code yields 1, and QUARTER gives 2. Null or any
    /// other string returns null, so a caller can tell the level is unknown rather than empty.
    /// </summary>
    public static int? FuelCells(string? level) => level switch
    {
        "EMPTY"         => 0,
        "QUARTER"       => 2,
        "HALF"          => 3,
        "THREE_QUARTER" => 4,
        "FULL"          => 5,
        _               => null,
    };
}
