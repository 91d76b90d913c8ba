namespace Talroria.Contracts;

// ===== المعاينة والحفظ =====
public record DailyReportSaveRequest(DailyReportSettingsDto Settings, string? WhatsappToken = null, string? WebhookToken = null);

// ===== الإرسال =====
/// <summary>طلب إرسال تقرير اليوم (date اختياري = today). Channel هو التجاوز المؤقت; Test=true يتجاوز وضع Pilot.</summary>
public record DailyReportSendRequest(string? Date = null, string? RecipientId = null, bool Test = false, string? Channel = null);

/// <summary>نتيجة إرسال لمستلم واحد. Status = Sent | Failed | Skipped. Link يُملأ لقناة real_whatsapp فقط.</summary>
public record DailyReportSendResultDto(string Recipient, string Channel, string Status, string? Error, string? Link = null);

/// <summary>حالة جاهزية واتساب اليدوي: الحوكمة الفعلية تحدد أي مستلم يُجهَّز له الرابط.</summary>
public record DailyReportWhatsappReadyDto(bool Ready, string Date, string? RecipientId, string? RecipientName);

// ===== رابط wa.me اليدوي =====
/// <summary>الرابط الجاهز لإرسال التقرير عبر واتساب يدوي + المستلم المقابل (للعرض في الواجهة).</summary>
public record DailyReportWhatsappLinkDto(string Link, string Text, string Recipient);

// ===== تأكيد الإرسال =====
/// <summary>طلب تأكيد فتح رابط واتساب أو الضغط على إرسال (يسجّل AlertNotified + أثر تدقيق).</summary>
public record DailyReportOpenedRequest(string RecipientId, string? Date = null);

// ===== ملخص التقرير (مصدر مشترك لمعاينة التقرير وإرساله) =====
/// <summary>العنوان اليومي المحسوب من مؤشرات اليوم: Level=Red|Yellow|Green + النص العربي والإنجليزي الناتج.</summary>
public sealed record DigestHeadline(string Level, string En, string Ar);
/// <summary>مبلغ واجب لمدين واحد. Kind=ontime → على الموعد؛ Kind=late → مستحق عن أيام تأخر.</summary>
public sealed record DigestAmountByMode(string Kind, decimal? Amount);
