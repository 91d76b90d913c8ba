using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage;

// Read-optimised projection over ServiceApprovalState: the card reads line *displayed* values, the origin
// (ESTIMATE snapshot vs BILLING replacement), the decision in lifecycle vocabulary (STALE shown when an
// approval's fingerprint disagrees with the live line), and the billable flag, in one list, without the
// card re-deriving the decision model.
//
// READ PROJECTION ONLY — NOT posting input. PostingIntents (invoice streaming) read billed lines through
// ServiceApprovalReader, never this type.
public static class JobLineStates
{
    /// <summary>
    /// Loads every service line of one job for one company and maps each to its card row, keeping
    /// the reader's order; an empty reader result gives an empty list.
    /// </summary>
    public static async Task<IReadOnlyList<JobLineState>> LoadAsync(Npgsql.NpgsqlConnection conn,
        Npgsql.NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
#pragma warning disable CS0618 // read-only projection consumer (the one sanctioned reader)
        // The reader is marked obsolete, so the warning is silenced only around this single call
        // and restored right after.
        IReadOnlyList<ServiceLineState> rows = await ServiceApprovalReader.LoadAsync(conn, tx, companyId, jobId, ct);
#pragma warning restore CS0618
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Stale overrides the stored decision with "STALE", so the card never shows an approval whose
    /// fingerprint no longer matches the live line.
    /// </summary>
    public static JobLineState Map(ServiceLineState s) => new(
        s.Line.DocLineId, s.Line.DocId, s.Line.DocType, s.Line.DocNo, s.Line.LineNo, s.Line.ItemId, s.Line.ItemCode,
        s.Line.DisplayDescription, s.Line.Qty, s.Line.Rate, s.Line.DiscPct, s.Line.TaxCodeId, s.Line.VatAmt,
        s.Line.LineTotal, s.Line.ConsumedQty, s.Line.LineKey,
        s.RevisionNo, s.Origin, s.Stale ? "STALE" : s.Decision, s.Billable);
}
