using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    // ── Operator → Agent ──

    /// <summary>One line in a job-material issue/return request.</summary>
    /// <param name="ItemCode">SAGE item code.</param>
    /// <param name="Qty">Quantity (must be &gt; 0).</param>
    /// <param name="UomCode">Unit-of-measure code for the line.</param>
    /// <param name="ForLineKey">When set, issue/return material against this specific JOBCOSTLINE.</param>
    /// <param name="Remarks">Free text appended to the line.</param>
    /// <param name="SerialNos">Serial numbers for serial-tracked items.</param>
    /// <param name="BatchNo">Batch number for batch-tracked items.</param>
    /// <param name="ExpiryDate">Expiry date for expiry-tracked items (ISO yyyy-MM-dd).</param>
    public record JobMaterialLineRequest(
        string ItemCode,
        decimal Qty,
        string? UomCode = null,
        Guid? ForLineKey = null,
        string? Remarks = null,
        List<string>? SerialNos = null,
        string? BatchNo = null,
        string? ExpiryDate = null);

    /// <summary>Issue or return material for a job. The agent retrieves the job's warehouse from SAGE
    /// and creates a stock adjustment (SI for issue, SR for return).</summary>
    /// <param name="Direction">
    /// "issue" = SI (reduce stock per job's normal warehouse).
    /// "return" = SR (increase stock per job's normal warehouse).
    /// </param>
    /// <param name="Lines">Material lines. Must contain at least one.</param>
    /// <param name="WarehouseCode">
    /// Optional. If omitted, the agent resolves the warehouse from the job's
    /// <c>JOB.LOCATIONKEY</c> via <c>INITIALIZATION.WAREHOUSEKEY</c>. Pass explicitly to override.
    /// </param>
    /// <param name="Note">Free-text header note.</param>
    /// <param name="IdempotencyKey">
    /// Client-generated UUID for deduplication. If the same key arrives twice,
    /// the agent returns the previously created document without duplicating it.
    /// </param>
    public record JobMaterialsRequest(
        string Direction,
        List<JobMaterialLineRequest> Lines,
        string? WarehouseCode = null,
        string? Note = null,
        string? IdempotencyKey = null);

    // ── Agent → Operator ──

    /// <summary>One line within an issued or returned material document.</summary>
    /// <param name="ItemCode">SAGE item code.</param>
    /// <param name="Description">Item description from SAGE.</param>
    /// <param name="Qty">Quantity with UOM. Formatted: "5.0000" or "5.0000 PCS".</param>
    /// <param name="Uom">Unit of measure (e.g. "PCS", "BAG", "ROLL"). Null if not specified.</param>
    /// <param name="UnitCost">Per-unit cost as recorded in SAGE (MYR). Null when unavailable.</param>
    /// <param name="Cost">Line cost = Qty × UnitCost (MYR). Null when UnitCost is unavailable.</param>
    /// <param name="ForLine">The JOBCOSTLINE key this material was issued against. Null if not line-specific.</param>
    public record JobMaterialLineDto(
        string ItemCode,
        string Description,
        string Qty,
        string? Uom,
        decimal? UnitCost,
        decimal? Cost,
        string? ForLine);

    /// <summary>An issued or returned material document for a job.</summary>
    /// <param name="DocId">SAGE STOCKADJUSTMENT.STOCKADJUSTMENTKEY (Guid in MSSQL format).</param>
    /// <param name="DocNo">Human-readable document number (e.g. "SI-000123").</param>
    /// <param name="Date">Issue/return date formatted as "dd/MM/yyyy".</param>
    /// <param name="Status">Document status (e.g. "Open", "Posted").</param>
    /// <param name="Direction">"issue" or "return".</param>
    /// <param name="Note">Free-text note attached to the document (empty string if none).</param>
    /// <param name="IssuedBy">Operator identifier forwarded from the client (null if not supplied).</param>
    /// <param name="Lines">Material lines.</param>
    /// <param name="Cost">
    /// Document total cost = sum of line costs (MYR). Null when any line has null Cost.
    /// </param>
    public record JobMaterialDocDto(
        Guid DocId,
        string DocNo,
        string Date,
        string Status,
        string Direction,
        string Note,
        string? IssuedBy,
        List<JobMaterialLineDto> Lines,
        decimal? Cost);
}
