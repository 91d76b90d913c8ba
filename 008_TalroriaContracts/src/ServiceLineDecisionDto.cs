using System;

namespace Talroria.Contracts
{
    /// <summary>
    /// Per-line decision row. One row per customer decision entry, kept as an
    /// ordered audit trail per Doc.
    ///
    ///   One row per customer API call (append-only).
    ///   Each row carries a per-row `batch_id` linking multi-row submissions.
    /// </summary>
    public record ServiceLineDecisionDto(
        /// <summary>Audit row identifier.</summary>
        Guid Id,
        /// <summary>Owner document id.</summary>
        Guid DocId,
        /// <summary>Per-line decision.</summary>
        string Decision,
        /// <summary>Basis classifier.</summary>
        string Basis,
        /// <summary>Bound revision number (nullable).</summary>
        int? RevisionNo,
        /// <summary>Bound revision label (informational).</summary>
        string RevisionLabel,
        /// <summary>Free-text approver identifier.</summary>
        string ApproverName,
        /// <summary>Free-text approver contact.</summary>
        string ApproverPhone,
        /// <summary>Communication channel. Free-text.</summary>
        string Channel,
        /// <summary>File-level attachment evidence link.</summary>
        Guid? EvidenceAttachmentId,
        /// <summary>Document-backed evidence link.</summary>
        Guid? EvidenceDocId,
        /// <summary>Cached evidence business-reference text.</summary>
        string EvidenceDocNo,
        /// <summary>Snapshot — line quantity at decision time.</summary>
        decimal? SnapQty,
        /// <summary>Snapshot — unit rate at decision time.</summary>
        decimal? SnapRate,
        /// <summary>Snapshot — line total at decision time.</summary>
        decimal? SnapLineTotal,
        /// <summary>Line integrity hash.</summary>
        string LineHash,
        /// <summary>Free-text note.</summary>
        string Note,
        /// <summary>Timestamp of the decision.</summary>
        string DecidedAt,
        /// <summary>Timestamp of the row write.</summary>
        string RecordedAt,
        /// <summary>Caller identifier.</summary>
        string RecordedBy,
        /// <summary>Batch identifier.</summary>
        Guid BatchId,
        /// <summary>Proof kind, null by default.</summary>
        string ProofKind = null);
}
