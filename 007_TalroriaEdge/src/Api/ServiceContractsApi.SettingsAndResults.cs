/*
 * Declares the service-contract settings record, whose positional parameters all carry defaults so
 * any omitted value falls back to them, plus result records for messaging and notification runs
 * and an attachment request shape. Holidays defaults to null rather than an empty list, so code
 * reading it must handle a missing list.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    public sealed partial record ScSettings(
        string ContractPrefix = "AMC-",
        string DefaultTermKind = "YEAR",
        string DefaultBillingFrequency = "MONTHLY",
        string DefaultBillingTiming = "ARREARS",
        string DefaultBillingBasis = "FIXED",
        string DefaultInvoiceMode = "DRAFT",
        string InvoiceDocType = "SI",
        bool AutoBilling = false,
        int AutoBillingHour = 7,
        Guid? AutoBillingUserId = null,
        string WorkingWeekdays = "0,1,2,3,4,5,6",
        List<string>? Holidays = null,
        string HolidayRule = "IGNORE",
        bool VisitReminder = false,
        int ReminderDaysBefore = 1,
        string? ReminderText = null,
        bool CompletionMessage = false,
        string? CompletionText = null,
        bool RenewalNotice = true,
        int RenewalNoticeDays = 30,
        bool RequireAllChecklist = false,
        bool RequirePhoto = false,
        bool RequireSignature = false,
        bool RequireGps = false,
        int MaxPhotoKb = 3072,
        int NotifyCrewMinutesBefore = 30,
        bool DailyDigest = true,
        int DailyDigestHour = 7,
        bool NotifyMissed = true,
        bool NotifyLowRating = true,
        bool AttachServiceReport = true);

    /// <summary>
    /// Counts from a messaging run plus free-text notes; the record itself enforces no relation
    /// between Sent, Failed and Skipped.
    /// </summary>
    public sealed record ScMessageRunResult(
        int Reminders,
        int Sent,
        int Failed,
        int Skipped,
        int RenewalNotices,
        List<string> Notes);

    /// <summary>
    /// Holds two tallies from a notification run: crew reminders and digests.
    /// </summary>
    public sealed record ScNotifyRunResult(int CrewReminders, int Digests);

    /// <summary>
    /// Every field is nullable, so any value may be absent; file content travels as a Base64
    /// string.
    /// </summary>
    public sealed record ScAttachmentRequest(
        string? FileName,
        string? MimeType,
        string? Base64,
        string? Kind,
        string? Caption,
        Guid? ClientUuid);
}
