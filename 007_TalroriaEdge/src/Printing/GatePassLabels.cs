/*
 * Supplies the fixed bilingual text for a printed vehicle gate pass: English and Arabic label
 * constants, plus three lookups that turn stored codes into printable wording. The class holds no
 * state, since every member is a compile-time constant or a pure switch expression, so calls can
 * happen in any order. The checklist and override lookups return null for anything they do not
 * recognise. The fuel lookup always returns some text.
 */
namespace Talroria.Edge.Printing;

public static class GatePassLabels
{
    /// <summary>
    /// Labels come in pairs that share a stem and differ only by the En or Ar suffix, so each
    /// printed field takes one constant of each.
    /// </summary>
    public const string TitleEn = "GATE PASS / VEHICLE DELIVERY NOTE";
    public const string TitleAr = "تصريح خروج / إشعار تسليم المركبة";
    public const string NoPricesEn = "NO PRICES";
    public const string NoPricesAr = "بدون أسعار";
    public const string GatePassNoEn = "Gate Pass No"; public const string GatePassNoAr = "رقم التصريح";
    public const string TimeOutEn = "Date & time out"; public const string TimeOutAr = "وقت الخروج";
    public const string JobNoEn = "Job No"; public const string JobNoAr = "أمر العمل";
    public const string AdvisorEn = "Advisor"; public const string AdvisorAr = "المستشار";
    public const string CustomerEn = "Customer"; public const string CustomerAr = "العميل";
    public const string NameEn = "Name"; public const string NameAr = "الاسم";
    public const string MobileEn = "Mobile"; public const string MobileAr = "الجوال";
    public const string CollectedByEn = "Collected by"; public const string CollectedByAr = "المستلِم";
    public const string DriverEn = "Driver"; public const string DriverAr = "السائق";
    public const string DriverMobileEn = "Driver mobile"; public const string DriverMobileAr = "جوال السائق";
    public const string VehicleEn = "Vehicle"; public const string VehicleAr = "المركبة";
    public const string PlateEn = "Plate"; public const string PlateAr = "رقم اللوحة";
    public const string MakeModelEn = "Make / Model"; public const string MakeModelAr = "الصنع / الطراز";
    public const string YearColourEn = "Year / Colour"; public const string YearColourAr = "السنة / اللون";
    public const string VinEn = "VIN"; public const string VinAr = "رقم الشاصي";
    public const string InOutEn = "Vehicle in / out"; public const string InOutAr = "دخول / خروج المركبة";
    public const string InEn = "In"; public const string InAr = "دخول";
    public const string OutEn = "Out"; public const string OutAr = "خروج";
    public const string OdometerEn = "Odometer"; public const string OdometerAr = "قراءة العداد";
    public const string FuelEn = "Fuel"; public const string FuelAr = "الوقود";
    public const string WorkEn = "Work done · no prices"; public const string WorkAr = "الأعمال المنجزة";
    public const string ChecklistEn = "Release checklist · items returned"; public const string ChecklistAr = "قائمة التسليم";
    public const string ClearanceEn = "Accounts clearance"; public const string ClearanceAr = "مخالصة الحسابات";
    public const string ClearedEn = "CLEARED"; public const string ClearedAr = "تمت المخالصة";
    public const string OnCreditEn = "Released on credit — approved by"; public const string OnCreditAr = "تسليم بالآجل";
    public const string RemarksEn = "Remarks"; public const string RemarksAr = "ملاحظات";
    public const string ReleasedByEn = "Released by · Advisor"; public const string ReleasedByAr = "سلّمها";
    public const string SecurityEn = "Gate Security"; public const string SecurityAr = "أمن البوابة";
    public const string ReceivedByEn = "Received by · Customer / Driver"; public const string ReceivedByAr = "استلمها";
    public const string SignatureEn = "Signature"; public const string SignatureAr = "التوقيع";
    public const string DateTimeEn = "Date / time"; public const string DateTimeAr = "التاريخ";
    /// <summary>
    /// Both statement sentences end with a full stop, so they can be printed as complete sentences
    /// rather than as field captions.
    /// </summary>
    public const string ReceivedStatementEn = "I received the vehicle in good condition.";
    public const string ReceivedStatementAr = "استلمت المركبة بحالة جيدة.";
    public const string NoPricesFooterEn = "This gate pass carries no prices.";
    public const string NoPricesFooterAr = "هذا التصريح لا يتضمن أي أسعار.";

    /// <summary>
    /// A null item is turned into an empty string and then trimmed, so surrounding spaces are
    /// ignored. For example, "  Keys " matches "Keys". Matching is otherwise exact and
    /// case-sensitive, so "keys" or an empty string falls through to null.
    /// </summary>
    public static string? ChecklistItemAr(string item) => (item ?? "").Trim() switch
    {
        "Keys" => "المفاتيح",
        "Mulkiya (registration card)" => "الملكية (بطاقة التسجيل)",
        "Spare wheel" => "الإطار الاحتياطي",
        "Jack & tools" => "الرافعة والعدّة",
        "Personal items returned" => "المتعلقات الشخصية",
        "Old parts" => "القطع القديمة",
        _ => null,
    };

    /// <summary>
    /// The code is neither trimmed nor null-guarded. A null code matches the discard arm and
    /// returns null, the same as any unknown code. On a match, the tuple gives the English and
    /// Arabic wording together.
    /// </summary>
    public static (string En, string Ar)? OverrideReason(string code) => code switch
    {
        "CREDIT_ACCOUNT" => ("Fleet / corporate account on credit", "حساب شركة / أسطول بالآجل"),
        "PAY_NEXT_VISIT" => ("Owner approved: pay on next visit", "بموافقة المالك: السداد في الزيارة القادمة"),
        "INSURER_GUARANTEE" => ("Insurer guarantee letter on file", "خطاب ضمان شركة التأمين محفوظ"),
        _ => null,
    };

    /// <summary>
    /// The five known levels become words or fractions, for example "THREE_QUARTER" gives "3/4". An
    /// empty or null level prints as a dash. Any other value is returned unchanged, so "7/8" prints
    /// as "7/8". The null-forgiving operator only silences a warning, because null has already been
    /// caught by the arm before it.
    /// </summary>
    public static string FuelText(string? level) => level switch
    {
        "EMPTY" => "Empty", "QUARTER" => "1/4", "HALF" => "1/2",
        "THREE_QUARTER" => "3/4", "FULL" => "Full", "" or null => "—", _ => level!,
    };
}
