namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The single answer to "if I really do this, will it work?" for every
/// button on a job.
///
/// One table for both sides of the same question: the job's card greys a
/// button before anyone touches it, and the posting that carries
/// the button refuses the same action with the same sentence.
///
/// A "can" that says yes while the doing says no is the bug this file
/// exists to prevent.
///
/// The [sentence] is the only wording a garage owner ever reads. A new
/// refusal reason comes with its sentence here.
/// </summary>
public static class JobActionRules
{
    /// <summary>The table's keys: every action it answers.</summary>
    public static readonly IReadOnlyList<string> Actions =
    [
        "HEADER_EDIT", "ESTIMATE", "APPROVAL", "EXTRA_WORK", "ADVANCE",
        "ASSIGN", "CLOCK_IN", "LINE_DONE", "APPROVE_JOB", "START_WORK",
        "FINISH_WORK", "MATERIALS", "PURCHASE", "PROFORMA", "INVOICE",
        "RECEIPT", "RELEASE", "HOLD", "UNHOLD", "REOPEN", "CANCEL",
        "CHECKLIST", "PHOTO", "INSURANCE", "CANCEL_LINE", "REVISE_ESTIMATE",
        "COUNTER_ITEM", "CONSUMABLES", "CREDIT_NOTE"
    ];

    /// <summary>The state-machine rows, spelled out — the table's wording.</summary>
    public const string Intake = "INTAKE";
    public const string Awaiting = "AWAITING_APPROVAL";
    public const string Approved = "APPROVED";
    public const string OnHold = "ON_HOLD";
    public const string InProgress = "IN_PROGRESS";
    public const string WorkDone = "WORK_DONE";
    public const string Invoiced = "INVOICED";
    public const string Delivered = "DELIVERED";
    public const string Cancelled = "CANCELLED";

    // Actions.
    public const string HeaderEdit = "HEADER_EDIT";
    public const string Estimate = "ESTIMATE";
    public const string Approval = "APPROVAL";
    public const string ExtraWork = "EXTRA_WORK";
    public const string Advance = "ADVANCE";
    public const string Assign = "ASSIGN";
    public const string ClockIn = "CLOCK_IN";
    public const string LineDone = "LINE_DONE";
    public const string FinishWork = "FINISH_WORK";
    public const string ApproveJob = "APPROVE_JOB";
    public const string StartWork = "START_WORK";
    public const string Materials = "MATERIALS";
    public const string Purchase = "PURCHASE";
    public const string Proforma = "PROFORMA";
    public const string Invoice = "INVOICE";
    public const string Receipt = "RECEIPT";
    public const string Release = "RELEASE";
    public const string Hold = "HOLD";
    public const string Unhold = "UNHOLD";
    public const string Reopen = "REOPEN";
    public const string Cancel = "CANCEL";
    public const string Checklist = "CHECKLIST";
    public const string Photo = "PHOTO";
    public const string Insurance = "INSURANCE";
    public const string CancelLine = "CANCEL_LINE";
    public const string ReviseEstimate = "REVISE_ESTIMATE";
    public const string CounterItem = "COUNTER_ITEM";
    public const string Consumables = "CONSUMABLES";
    public const string CreditNote = "CREDIT_NOTE";

    // Reasons.
    public const string NotSubmitted = "NOT_SUBMITTED";
    public const string JobCancelled = "JOB_CANCELLED";
    public const string JobDelivered = "JOB_DELIVERED";
    public const string WorkFinished = "WORK_FINISHED";
    public const string InvoicedReason = "INVOICED";
    public const string NotApproved = "NOT_APPROVED";
    public const string OnHoldReason = "ON_HOLD";
    public const string UseReceipt = "USE_RECEIPT";
    public const string NoInvoice = "NO_INVOICE";
    public const string NothingOwed = "NOTHING_OWED";
    public const string NothingPending = "NOTHING_PENDING";
    public const string AlreadyInvoiced = "ALREADY_INVOICED";
    public const string WorkNotFinished = "WORK_NOT_FINISHED";
    public const string AlreadyReleased = "ALREADY_RELEASED";
    public const string NotOnHold = "NOT_ON_HOLD";
    public const string InvoiceFirst = "INVOICE_FIRST";
    public const string UseCancelJob = "USE_CANCEL_JOB";
    public const string JobLocked = "JOB_LOCKED";
    public const string NothingToBill = "NOTHING_TO_BILL";
    public const string WarrantyNoBill = "WARRANTY_NO_BILL";
    public const string UseCorrectInvoice = "USE_CORRECT_INVOICE";
    public const string NoInvoiceToCredit = "NO_INVOICE_TO_CREDIT";
    public const string NothingToBillClose = "NOTHING_TO_BILL";
    public const string LateCost = "LATE_COST";
    public const string FinishWorkConfirm = "FINISH_WORK";
    public const string Code = "JOB_ACTION_NOT_ALLOWED";

    public static string Sentence(string reason) => reason switch
    {
        NotSubmitted => "Submit the job card first.",
        JobCancelled => "This job is cancelled.",
        JobDelivered => "The car has been delivered — this job is closed.",
        WorkFinished => "The work is finished — reopen the job to change it.",
        InvoicedReason => "Invoiced — cancel the invoice first.",
        NotApproved => "The customer hasn't approved any work yet.",
        OnHoldReason => "The job is on hold — resume it first.",
        UseReceipt => "Take a receipt against the invoice instead.",
        NoInvoice => "There is no invoice yet — take an advance instead.",
        NothingOwed => "Nothing is owed on this job.",
        NothingPending => "No estimate is waiting for the customer's answer.",
        AlreadyInvoiced => "Every line of this job is already invoiced.",
        WorkNotFinished => "Finish the work first.",
        AlreadyReleased => "The car has already been released.",
        NotOnHold => "The job is not on hold.",
        InvoiceFirst => "The job becomes Invoiced by itself when its invoice is posted.",
        UseCancelJob => "Use Cancel job: it lists what to reverse first.",
        JobLocked => "This job is locked — a manager can reopen it with a reason.",
        NothingToBill => "No approved work to bill. Get the customer's approval first, or close the job as Nothing to bill (no invoice).",
        WarrantyNoBill => "This is a warranty job: the garage pays, so there is nothing to bill. Change who pays on the check-in if the customer pays.",
        UseCorrectInvoice => "This job is invoiced. Open the invoice and press Correct this invoice (a credit note or an amendment).",
        NoInvoiceToCredit => "There is no invoice on this job to credit yet.",
        LateCost => "Cost added after invoicing.",
        FinishWorkConfirm => "Finish the work and invoice?",
        _ => reason
    };

    /// <summary>
    /// The button → action map: one evaluation per button, the verdict
    /// carrying the reason, the warning, the offer and the confirm
    /// question a modal may ask.
    /// </summary>
    public static IReadOnlyDictionary<string, JobActionVerdict> All(JobRuleFacts f) =>
        Actions.ToDictionary(a => a, a => Evaluate(f, a), StringComparer.Ordinal);

    /// <summary>
    /// Evaluates one action against the job's facts: an allow, possibly
    /// with a warning or a confirm question, or a refusal with its reason,
    /// its sentence and the action offered instead.
    /// </summary>
    public static JobActionVerdict Evaluate(JobRuleFacts f, string action)
    {
        // Only a submitted or amended card counts as submitted; any other status, null included,
        // refuses every action except below.
        bool notSubmitted = f.DocStatus is not ("SUBMITTED" or "AMENDED");
        bool cancelled = f.DocStatus == Cancelled || f.State == Cancelled;

        // Once the job is submitted, a release answers only whether the
        // car has already been released.
        if (action == Release && notSubmitted == false)
        {
            // A release is checked before the cancelled test, so a submitted job that is cancelled
            // can still release its car once.
            return f.Released
                ? Refuse(AlreadyReleased)
                : Allow();
        }

        // Cancellation wins over a missing submission: a draft cancelled card reads as cancelled,
        // not as unsubmitted.
        if (cancelled) return Refuse(JobCancelled);

        if (notSubmitted) return Refuse(NotSubmitted);

        // The effective state: intake with approved work already on it
        // reads as approved.
        bool intake = (f.State is Intake or Awaiting)
            && f.ApprovedWork;

        // A null state passes through as null and is treated below as unknown, which allows most
        // actions rather than refusing them.
        string? s = intake ? Approved : f.State;

        bool unknown = s is null;
        bool notApproved = s is Intake or Awaiting;
        // Work done and invoiced stay editable until the job is locked; delivered and cancelled
        // never are.
        bool editable = unknown
                        || s is Intake or Awaiting or Approved or OnHold or InProgress
                        || (s is WorkDone or Invoiced && !f.Locked);

        switch (action)
        {
            // Job header.
            case HeaderEdit:
                return editable ? Allow() : Frozen();

            // Estimate / approval / extra work — only before the bill.
            case Estimate or Approval:
                if (!editable) return Frozen();
                // A live invoice blocks estimate and approval even while the job is still
                // editable.
                if (f.HasLiveInvoice) return Refuse(InvoicedReason);
                // Approval needs at least one answer pending; an estimate does not.
                return action == Approval && f.PendingAnswers == 0
                    ? Refuse(NothingPending)
                    : Allow();
            case ExtraWork:
                return editable ? Allow() : Frozen();

            // Advance / receipt — once there is an invoice, the customer's
            // money is a receipt.
            case Advance:
            {
                // Either a live invoice or an invoiced or delivered state turns an advance into a
                // receipt, offered as the alternative.
                if (f.HasLiveInvoice || s is Invoiced or Delivered)
                {
                    return Refuse(UseReceipt, Receipt);
                }

                return Allow();
            }

            // Technical chain.
            case ApproveJob:
                // This ignores the state entirely and looks only at whether approved work exists.
                return f.ApprovedWork
                    ? Allow()
                    : Refuse(NotApproved);
            case StartWork:
                if (unknown) return Allow();
                if (notApproved) return Refuse(NotApproved);
                if (s == OnHold) return Refuse(OnHoldReason);
                if (s is Approved or InProgress)
                {
                    // Approved by state is not enough; approved work must exist on the job too.
                    return f.ApprovedWork ? Allow() : Refuse(NotApproved);
                }
                return Closed();
            // A job with no approved work on it bills nothing, unless it is
            // closed as nothing to bill or is a warranty job.
            case FinishWork when !notApproved
                                 && (s is Approved or InProgress)
                                 && !(f.ApprovedWork || f.NothingToBill || f.Warranty):
                return Refuse(NothingToBill, NothingToBillClose);
            // Finish work reaches here only when the guarded case above did not match, so its
            // approved-work check is already done.
            case FinishWork or ClockIn or Assign or LineDone:
                if (unknown) return Allow();
                if (notApproved) return Refuse(NotApproved);
                if (s == OnHold) return Refuse(OnHoldReason);
                if (s is Approved or InProgress) return Allow();
                return Closed();
            case Materials:
                if (unknown) return Allow();
                if (notApproved) return Refuse(NotApproved);
                if (s == OnHold) return Refuse(OnHoldReason);
                return editable ? Allow() : Frozen();

            // Consumables follow the header's eligibility.
            case Consumables:
                // Unknown is already editable, so this reads the same as the header rule.
                return unknown || editable ? Allow() : Frozen();

            // Parts, whenever there is still a customer to charge.
            // LATE_COST rides along when the work is already invoiced.
            case Purchase:
                // A late purchase is allowed, not refused; the warning is the only sign it comes
                // after invoicing.
                return notApproved ? Refuse(NotApproved)
                    : s is Invoiced or Delivered || f.HasLiveInvoice
                        ? Allow(warning: LateCost)
                        : Allow();

            // Bill — any approved work may be billed.
            case Proforma:
                // Warranty is checked first, so a warranty job never reaches the approval or
                // invoiced reasons.
                return f.Warranty ? Refuse(WarrantyNoBill)
                    : notApproved ? Refuse(NotApproved)
                    : f.FullyInvoiced || s == Invoiced ? Refuse(AlreadyInvoiced)
                    : s == Delivered ? Refuse(JobDelivered)
                    : Allow();

            // Work not finished is offered as Finish work + invoice.
            case Invoice:
                // Same order as the proforma, plus on hold; approved or in progress asks to finish
                // the work as part of invoicing.
                return f.Warranty ? Refuse(WarrantyNoBill)
                    : notApproved ? Refuse(NotApproved)
                    : f.FullyInvoiced || s == Invoiced ? Refuse(AlreadyInvoiced)
                    : s == OnHold ? Refuse(OnHoldReason)
                    : s is Approved or InProgress
                        ? Allow(confirm: FinishWorkConfirm)
                        : Allow();

            // With no invoice, an advance is offered only when taking one
            // would itself be allowed.
            case Receipt:
                // Another invoice on the job is enough for a receipt even without a live one.
                if (!f.HasLiveInvoice && !f.OtherInvoice)
                {
                    // The offer is decided by the advance rule itself, so a refused advance is
                    // never offered; with no offer the field is null.
                    return Refuse(NoInvoice,
                        Evaluate(f, Advance).Allowed ? Advance : null);
                }
                // A null outstanding does not match the pattern, so it is allowed; zero or
                // negative is nothing owed.
                return f.Outstanding is <= 0m ? Refuse(NothingOwed) : Allow();

            // Closing.
            case Release:
                return f.Released
                    ? Refuse(AlreadyReleased)
                    : Allow();
            // Unknown reaches the allow only after the not-approved test, which unknown never
            // trips.
            case Hold:
                // You cannot hold what is still unapproved.
                return notApproved ? Refuse(NotApproved)
                    : s == OnHold ? Refuse(OnHoldReason)
                    : unknown || s is Approved or InProgress ? Allow()
                    : Closed();
            case Unhold:
                return s != OnHold ? Refuse(NotOnHold) : Allow();
            case Reopen:
                // Anything before work done, unknown included, reads as work not finished.
                return s == WorkDone ? Allow()
                    : s is Invoiced or Delivered ? Closed()
                    : Refuse(WorkNotFinished);
            case Cancel:
                // Invoiced by invoice or by state sends the user to correct the invoice, ahead of
                // the delivered check.
                return f.HasLiveInvoice || s == Invoiced ? Refuse(UseCorrectInvoice)
                    : s == Delivered ? Refuse(JobDelivered)
                    : s == WorkDone ? Refuse(WorkFinished)
                    : Allow();

            // Once the lines are invoiced, correcting the invoice is the
            // tool.
            case CancelLine or ReviseEstimate:
                // Checked before editability, so an invoiced but unlocked job still refuses here.
                if (f.HasLiveInvoice || s == Invoiced) return Refuse(UseCorrectInvoice);
                return editable ? Allow() : Frozen();
            // A counter-proposed item must be billable by the invoice.
            case CounterItem:
            {
                JobActionVerdict inv = Evaluate(f, Invoice);
                // A refusal copies the invoice's reason, sentence and offer under this action's
                // name, with no warning or confirm.
                return inv.Allowed ? Allow()
                    : new JobActionVerdict(action, false, inv.Reason, inv.Message, inv.Offer, null, null);
            }
            case CreditNote:
                // Any invoice, live or other, allows a credit note whatever the state.
                return f.HasLiveInvoice || f.OtherInvoice
                    ? Allow() : Refuse(NoInvoiceToCredit);

            // Documents.
            case Checklist or Photo:
                return s == Delivered ? Refuse(JobDelivered) : Allow();
            case Insurance:
                return s == Delivered ? Refuse(JobDelivered)
                    : f.HasLiveInvoice || s == Invoiced ? Refuse(InvoicedReason)
                    : Allow();

            // Every key in the action list must have a case, or the whole-card map throws.
            default:
                throw new ArgumentOutOfRangeException(nameof(action), action,
                    "Unknown job action.");
        }

        JobActionVerdict Allow(string? warning = null, string? confirm = null) =>
            new JobActionVerdict(action, true, null, null, null, warning, confirm);

        JobActionVerdict Refuse(string reason, string? offer = null) =>
            new JobActionVerdict(action, false, reason, Sentence(reason), offer, null, null);

        // The job can no longer be edited: why, in the job's own words.
        JobActionVerdict Frozen() => s switch
        {
            Delivered => Refuse(JobDelivered),
            WorkDone or Invoiced when f.Locked => Refuse(JobLocked),
            Invoiced => Refuse(InvoicedReason),
            _ => Refuse(WorkFinished)
        };

        // The work is past the point this action belongs to.
        JobActionVerdict Closed() => s switch
        {
            Invoiced => Refuse(InvoicedReason),
            Delivered => Refuse(JobDelivered),
            _ => Refuse(WorkFinished)
        };
    }

    /// <summary>
    /// Names the action whose rules govern a state change, or null when no action covers it; hold
    /// and resume win over every other move.
    /// </summary>
    public static string? ActionOfMove(string? fromState, string toState)
    {
        if (toState == OnHold) return Hold;
        if (fromState == OnHold) return Unhold;
        if (fromState == WorkDone)
        {
            // From work done, staying on work done maps to the finish confirm, and an unmatched
            // target yields null instead of falling through.
            return toState switch
            {
                InProgress => Reopen,
                WorkDone => FinishWorkConfirm,
                Cancelled => Cancel,
                "INVOICED" => Invoice,
                _ => null
            };
        }
        // Any other move into work done, cancelled or invoiced maps by target alone, whatever the
        // source.
        if (toState == WorkDone) return FinishWorkConfirm;
        if (toState == Cancelled) return Cancel;
        if (toState == "INVOICED") return Invoice;
        return (fromState, toState) switch
        {
            (Intake or Awaiting, Approved) => ApproveJob,
            (Approved, InProgress) => StartWork,
            _ => null
        };
    }
}
