using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Per-line state and the diff band. Pure functions over already-loaded rows;
/// no DB access, no clock, no I/O — the caller supplies snapshots and decisions.
/// </summary>
public static class ServiceLineStateResolver
{
    // ---- state ----
    public const string Unissued = "UNISSUED";
    public const string Issued = "ISSUED";
    public const string Revised = "REVISED";
    public const string Draft = "DRAFT";

    // ---- kind ----
    public const string Original = "ORIGINAL";
    public const string ExtraQuoted = "EXTRA_QUOTED";
    public const string ExtraDirect = "EXTRA_DIRECT";

    // ---- decision ----
    public const string Approved = "APPROVED";
    public const string Declined = "DECLINED";
    public const string Pending = "PENDING";
    public const string Withdrawn = "WITHDRAWN";
    public const string Direct = "DIRECT";

    /// <summary>
    /// The line's CURRENT hash over its normalised terms.
    /// </summary>
    public static string HashOf(JobLineRow line)
        => ServiceLineHash.Compute(new ServiceLineTerms(
            line.ItemId, line.Description, line.Qty, line.UomId,
            line.Rate, line.DiscPct, line.TaxCodeId, line.Currency));

    /// <summary>
    /// Resolves one line's state.
    /// snapshotsForKey: every summary snapshot for the line across ALL revisions,
    ///   in any order (this resolver sorts internally).
    /// decisionsForKey: every recorded decision.
    /// </summary>
    public static ServiceLineState Resolve(
        JobLineRow line,
        IReadOnlyList<SnapshotRow> snapshotsForKey,
        IReadOnlyList<DecisionRow> decisionsForKey)
    {
        string hash = HashOf(line);
        bool isAwv = line.DocType == "AWV";

        // Ties on RecordedAt leave the pick to sort stability, so the first tied decision in input
        // order wins.
        DecisionRow? decision = decisionsForKey
            .OrderByDescending(d => d.RecordedAt)
            .FirstOrDefault(); // highest recorded_at

        string state;
        int? firstIssuedRevNo;
        int? lastIssuedRevNo;
        int? baselineRevNo;
        string? kind;

        // AWV lines bypass snapshots entirely: they count as issued with no revision numbers, even
        // when snapshots exist.
        if (isAwv)
        {
            state = Issued;
            firstIssuedRevNo = lastIssuedRevNo = baselineRevNo = null;
            kind = ExtraDirect;
        }
        else if (snapshotsForKey.Count == 0)
        {
            state = Unissued;
            firstIssuedRevNo = lastIssuedRevNo = baselineRevNo = null;
            kind = Draft;
        }
        else
        {
            int firstRev = snapshotsForKey.Min(s => s.RevisionNo);
            SnapshotRow last = snapshotsForKey
                .OrderByDescending(s => s.RevisionNo)
                .First();
            int lastRev = last.RevisionNo;

            firstIssuedRevNo = firstRev;
            lastIssuedRevNo = lastRev;
            baselineRevNo = firstRev;

            // Only the newest revision's snapshot is compared, so a line whose terms revert to an
            // earlier revision but differ from the last one still counts as REVISED.
            state = string.Equals(last.LineHash, hash, StringComparison.Ordinal) ? Issued : Revised;
            // A first appearance in revision 0 makes the line part of the original quote; a first
            // appearance in any later revision makes it an extra.
            kind = firstRev == 0 ? Original : ExtraQuoted;
        }

        bool settled = false;
        string? settledByDecision = null;
        string diffBand;

        if (decision is null)
        {
            diffBand = isAwv ? Direct : Pending;
        }
        else if (decision.Decision == Withdrawn)
        {
            // A withdrawal applies whatever terms it was recorded on.
            diffBand = Withdrawn;
        }
        else if (!isAwv && !string.Equals(decision.LineHash, hash, StringComparison.Ordinal))
        {
            // The recorded decision was made on different terms; it is kept as
            // information and the band stays PENDING until the customer re-decides.
            diffBand = Pending;
            // The stale decision is kept as information only; Settled marks that one exists while
            // the band stays PENDING.
            settled = true;
            settledByDecision = decision.Decision;
        }
        else
        {
            diffBand = decision.Decision;
        }

        // Only APPROVED and DIRECT bands let the work go ahead; PENDING, DECLINED and WITHDRAWN
        // never do.
        bool fulfillable = diffBand is Approved or Direct;

        return new ServiceLineState(
            Line: line,
            CurrentHash: hash,
            IssueState: state,
            FirstRevisionNo: firstIssuedRevNo,
            LatestRevisionNo: lastIssuedRevNo,
            RevisionNo: baselineRevNo,
            Origin: kind,
            Decision: diffBand,
            Stale: settled,
            StaleFromDecision: settledByDecision,
            Billable: fulfillable,
            Latest: decision);
    }
}
