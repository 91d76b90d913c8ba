namespace Talroria.Edge.Domain.Garage;

using Talroria.Contracts;

/// <summary>
/// The 20-step job progress rail — computed, never stored.
/// WHY server-side: the UI must render from ONE shape whether the authority
/// is the job app or the enquiry app; the step states come from the
/// already app-agnostic partner contracts (<see cref="JobHubFactsDto"/>), so
/// the same projection serves both apps with zero divergence.
/// </summary>
public static class JobHubRail
{
    // ── why codes (Steps[].why) ──
    public const string Done = "DONE";
    public const string Ready = "READY";
    public const string Todo = "TODO";
    public const string Blocked = "BLOCKED";
    public const string Optional = "OPTIONAL";
    public const string NotAvailable = "NOT_AVAILABLE";

    // ── step groups (Steps[].group) ──
    public const string Reception = "RECEPTION";
    public const string Estimate = "ESTIMATE";
    public const string Work = "WORK";
    public const string Billing = "BILLING";
    public const string Delivery = "DELIVERY";

    // ── modes ──
    public const string Simple = "SIMPLE";
    public const string Full = "FULL";

    // ── reason codes ──
    public const string JobClosed = "JOB_CLOSED";
    public const string NotSubmitted = "NOT_SUBMITTED";
    public const string NotApproved = "NOT_APPROVED";
    public const string OnHold = "ON_HOLD";
    public const string LinesNotDone = "LINES_NOT_DONE";
    public const string NothingToBill = "NOTHING_TO_BILL";
    public const string PricesRequired = "PRICES_REQUIRED";
    public const string DocDiscount = "DOC_DISCOUNT";
    public const string NoInvoice = "NO_INVOICE";
    public const string NoClaim = "NO_CLAIM";
    public const string NotAvailableWhy = "NOT_AVAILABLE";
    public const string NoWorkflow = "NO_WORKFLOW";
    public const string WarrantyNoBill = "WARRANTY_NO_BILL";

    /// <summary>The approved-or-later state vocabulary (WorkflowStateCatalogue
    /// codes) — before it the customer could not have given good to start.</summary>
    public static bool ApprovedOrLater(string stateCode) =>
        stateCode is "APPROVED" or OnHold or "IN_PROGRESS" or "WORK_DONE" or "INVOICED" or "DELIVERED";

    /// <summary>
    /// <c>ON_HOLD</c> is approved-or-later (approval is precondition) but is
    /// paused work, not completed work — every "work has been done" gate
    /// (14.Completion / 15.QC Done, 17.Invoice and 20.Release Ready) must
    /// exclude it explicitly.
    /// </summary>
    public static bool WorkDoneOrLater(string stateCode) =>
        stateCode is "WORK_DONE" or "INVOICED" or "DELIVERED";

    /// <summary>
    /// The ready-maker's reason code (JobHubReadyMakers.BlockedCode*) → the
    /// rail's why code. Unknown codes pass through unchanged.
    /// </summary>
    public static string WhyOfBlockedCode(string billingCode) => billingCode switch
    {
        "GARAGE_PRICES_REQUIRED" => PricesRequired,
        "GARAGE_NOTHING_TO_BILL" => NothingToBill,
        "GARAGE_WARRANTY_NO_BILL" => WarrantyNoBill,
        "GARAGE_DOC_DISCOUNT" => DocDiscount,
        "JOB_CLOSED" or "JOB_NOT_OPEN" => JobClosed,
        "" or null => NotAvailableWhy,
        var other => other
    };

    /// <summary>
    /// Builds one rail step from a Steps entry; an explicit enabled flag overrides the
    /// state-derived default.
    /// </summary>
    private static JobHubRailStepDto Make(
        (int, string, string) def, string state, string why = null,
        bool? enabled = null, string disabledWhy = null)
    {
        // Steps default to enabled unless Blocked or NotAvailable; a disabled step shows
        // disabledWhy, falling back to its why code.
        bool en = enabled ?? state is not (Blocked or NotAvailable);
        return new JobHubRailStepDto(def.Item1, def.Item2, def.Item3, state, why, en,
            en ? null : disabledWhy ?? why);
    }

    /// <summary>
    /// Order matters: step No is 1-based and Build looks a step up as Steps[no - 1], so No must
    /// equal position + 1.
    /// </summary>
    public static readonly (int No, string Key, string Group)[] Steps =
    [
        (1, "photos", Reception),
        (2, "enquiryPrint", Reception),
        (3, "floorPrint", Reception),
        (4, "orderDetails", Reception),
        (5, "estimate", Estimate),
        (6, "checklist", Estimate),
        (7, "advance", Estimate),
        (8, "assign", Work),
        (9, "labour", Work),
        (10, "materials", Work),
        (11, "purchase", Work),
        (12, "subwork", Work),
        (13, "extra", Work),
        (14, "completion", Work),
        (15, "qc", Work),
        (16, "proforma", Billing),
        (17, "invoice", Billing),
        (18, "excessInvoice", Billing),
        (19, "receipt", Billing),
        (20, "release", Delivery),
    ];

    /// <summary>
    /// Builds all twenty steps in rail order plus the single next action. A draft job
    /// short-circuits to every step NotAvailable with no next step.
    /// </summary>
    public static JobHubRailResult Build(
        JobHubFactsDto f, string stateCode, bool closed, string mode,
        bool canSeePrices, JobHubChecklistsDto checklists, JobHubInsuranceDto insurance,
        bool insuranceAvailable = true)
    {
        // Mode compares case-insensitively; anything other than FULL, null included, behaves as
        // SIMPLE.
        bool full = string.Equals(mode, Full, StringComparison.OrdinalIgnoreCase);
        // A null state code becomes "" so the string comparisons below fail quietly instead of
        // matching.
        var s = stateCode ?? "";

        // A 5B auto-saved draft is an entity, not a job — every step is dead
        // until the intake submitted (submitted is the point of no return).
        if (f.IsDraft)
            return new JobHubRailResult(Steps.Select(d => Make(d, NotAvailable, NotSubmitted)).ToList(), NextStepKey: null);

        int lines = f.LineCount;
        bool approved = ApprovedOrLater(stateCode);
        bool invoiced = f.LiveInvoiceCount > 0;
        // An unknown outstanding balance (null) counts as possibly owed, so a receipt stays on
        // offer until the amount is known.
        bool mayOwe = f.Outstanding is null || f.Outstanding > 0;
        var list = new List<JobHubRailStepDto>(20);
        // Steps are appended in call order, so the d calls below must run 1 to 20 with exactly one
        // call per step.
        void d(int no, string st, string why = null, bool? enabled = null, string disabledWhy = null)
            => list.Add(Make(Steps[no - 1], st, why, enabled, disabledWhy));
        // Post-reception steps on a closed job are reported as NotAvailable with reason
        // JOB_CLOSED.
        void post(int no) => d(no, NotAvailable, JobClosed);

        // 1-4 Reception
        d(1, f.PhotoCount >= 1 ? Done : Optional);
        // Both prints are always Optional; nothing in the facts marks them done.
        d(2, Optional); d(3, Optional);
        // Order details count as done once at least one complaint is recorded.
        d(4, f.ComplaintCount >= 1 ? Done : Todo);

        // 5-7 Estimate
        if (f.PendingLineCount > 0) d(5, Ready);
        else
            d(5, lines >= 1 ? Done : Todo); // recommended, not forced
        // Without checklists the step is NotAvailable, with NOT_AVAILABLE as its reason code.
        if (checklists is null) d(6, NotAvailable, NotAvailable);
        else d(6, checklists.PreWork.State == "COMPLETED" ? Done : Optional);
        // The advance is recommended only; it never blocks the job.
        if (closed) post(7); else d(7, f.AdvanceCount >= 1 ? Done : Optional);

        // 8 Assign — FULL mode only (SIMPLE = one person does everything)
        if (closed) post(8);
        else if (!full) d(8, Optional);
        else if (lines == 0) d(8, Optional);
        else if (f.AssignedLineCount >= lines) d(8, Done);
        else if (approved) d(8, Todo);
        else d(8, Optional);

        // 9-13 Work ledger
        if (closed) post(9);
        else d(9, WorkDoneOrLater(stateCode) && f.ClockedHours > 0 ? Done : Optional);
        // Steps 10 to 13 are Done once at least one document of their kind exists and are
        // otherwise Optional.
        if (closed) post(10);
        else d(10, f.MaterialsDocCount >= 1 ? Done : Optional);
        if (closed) post(11);
        else d(11, f.PurchaseDocCount >= 1 ? Done : Optional);
        if (closed) post(12);
        else d(12, f.SubworkDocCount >= 1 ? Done : Optional);
        if (closed) post(13);
        else d(13, f.AwvCount >= 1 ? Done : Optional);

        // 14 Completion
        if (closed || s == "CANCELLED")
            d(14, NotAvailable, JobClosed);
        else if (WorkDoneOrLater(stateCode))
            d(14, Done);
        else if (s is "INTAKE" or "AWAITING_APPROVAL") d(14, Blocked, NotApproved);
        else if (s == OnHold) d(14, Blocked, OnHold);
        else if (s is "APPROVED" or "IN_PROGRESS")
            d(14, full && lines > 0 && f.DoneLineCount < lines ? Blocked : Ready,
                full && lines > 0 && f.DoneLineCount < lines ? LinesNotDone : null);
        else d(14, NotAvailable, NoWorkflow);

        // 15 QC
        if (checklists is null) d(15, NotAvailable, NotAvailable);
        else d(15, checklists.Qc.State == "COMPLETED" ? Done : Optional);

        // 16-19 Billing
        string whyOf = f.BlockedCode is null ? null : WhyOfBlockedCode(f.BlockedCode);
        // A proforma already issued stays Done even without price access; it only gets disabled
        // with PRICES_REQUIRED.
        if (f.LiveProformaCount >= 1) d(16, Done, enabled: canSeePrices, disabledWhy: canSeePrices ? null : PricesRequired);
        else if (!canSeePrices) d(16, Blocked, PricesRequired);
        else if (whyOf is not null) d(16, Blocked, whyOf);
        else d(16, Optional);
        // The invoice is Done only when a live invoice exists and no line is left unbilled; a
        // part-billed job falls through to Ready.
        if (invoiced && f.UnbilledLineCount == 0) d(17, Done, enabled: canSeePrices, disabledWhy: canSeePrices ? null : PricesRequired);
        else if (!canSeePrices) d(17, Blocked, PricesRequired);
        else if (whyOf is not null) d(17, Blocked, whyOf);
        else if (f.UnbilledLineCount > 0) d(17, Ready);
        else d(17, Blocked, NothingToBill);

        // 18 Excess invoice — partner race: a partner link ⇒ Optional;
        // no insurance on this job ⇒ NO_CLAIM (N/A); the link is absent (or
        // the availability HTTP call failed) ⇒ NOT_AVAILABLE so a stale
        // partner never reads as "available but empty".
        if (insurance is not null) d(18, Optional);
        else d(18, NotAvailable, insuranceAvailable ? NoClaim : NotAvailable);

        // A receipt needs a live invoice. It is Done only for a known balance of zero or less; a
        // null balance stays Ready.
        if (!invoiced) d(19, Blocked, NoInvoice);
        else if (f.Outstanding is not null && f.Outstanding <= 0) d(19, Done);
        else d(19, Ready);

        // 20 Release
        if (closed || s == "CANCELLED") d(20, NotAvailable, JobClosed);
        else if (f.Released || s == "DELIVERED") d(20, Done);
        else if (f.CanRelease) d(20, Ready);
        else d(20, Blocked, f.ReleaseBlockers.FirstOrDefault() ?? NotAvailableWhy);

        // The next action is chosen separately from step states, so a Ready step is not always the
        // next action.
        string next = NextStep(f, stateCode, closed, mayOwe, canSeePrices);
        return new JobHubRailResult(list, next);
    }

    /// <summary>
    /// The ONE next best action — the single decision left to
    /// the user; null when the job is done, closed or abandoned.
    /// </summary>
    private static string NextStep(JobHubFactsDto f, string s, bool closed, bool mayOwe, bool canSeePrices)
    {
        // Drafts, closed and cancelled jobs have no next action.
        if (f.IsDraft || closed || s == "CANCELLED") return null;
        // Order details come first, except once work is done, where asking for them again would be
        // pointless.
        if (f.ComplaintCount == 0 && !WorkDoneOrLater(s))
            return "orderDetails";
        // The estimate takes priority while the job has no lines or still has pending ones.
        if (f.LineCount == 0 || f.PendingLineCount > 0) return "estimate";
        if (s is "APPROVED" or "IN_PROGRESS") return "completion";
        // A warranty job bills nothing but still has to be released.
        if (f.BlockedCode == "GARAGE_WARRANTY_NO_BILL")
        {
            // A warranty job's only remaining action is release, and only while in WORK_DONE and
            // not yet released.
            return !(s == "WORK_DONE") || f.Released
                ? null
                : "release";
        }

        // DELIVERED + unbilled = the trap: bill it before release
        return s is "WORK_DONE" or "DELIVERED" && f.UnbilledLineCount > 0 && canSeePrices
            ? "invoice"
            : f.LiveInvoiceCount > 0 && mayOwe
                ? "receipt"
                : f.LiveInvoiceCount > 0 && !f.Released && f.UnbilledLineCount == 0
                    ? "release"
                    : null;
    }
}
