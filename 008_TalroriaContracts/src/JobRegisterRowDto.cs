#pragma warning disable
#nullable enable annotations
#nullable disable warnings

using System;

namespace Talroria.Contracts
{
    /// <summary>
    /// One row of the navigationary Job Register.
    /// One row = one operational job — not one status. The record spans the whole
    /// lifecycle; <see cref="DocType"/>/<see cref="StateCode"/> say where it is now.
    /// </summary>
    /// <remarks>
    /// Money is DERIVED, never stored:
    /// <list type="bullet">
    ///   <item><description><see cref="Estimated"/> = Σ of the estimate lines.</description></item>
    ///   <item><description><see cref="Approved"/>  = Σ of ACCEPTED estimate lines.</description></item>
    ///   <item><description><see cref="JobValue"/>  = Σ of work-order lines (tax-exclusive).</description></item>
    ///   <item><description><see cref="Invoiced"/>  = Σ of invoice-returns.</description></item>
    ///   <item><description><see cref="Outstanding"/> = Invoiced − applied receipts.</description></item>
    /// </list>
    /// Outstanding is consumed from the receipt read service — Job Register never
    /// computes receipts. Null where the job has no documents yet.
    /// </remarks>
    public sealed record JobRegisterRowDto(
        Guid                 JobId,
        string               DocType,        // Estimate | WorkOrder | JobCard | InvoiceReturn
        string               DocNo,
        string               Date,
        string?              ReceivedOn,
        string?              PromisedOn,
        string               StateCode,      // EST-* | JOB-* | INV-* | DEL/ARC/CAN
        string               StateName,
        string               Stage,          // Estimate | Job | Invoice | Delivered | Archived
        Guid?                PartyId,
        string?              PartyCode,
        string?              PartyName,
        string?              PartyPhone,
        Guid?                AssetId,
        string?              Plate,
        string?              VehicleText,
        string?              Vin,
        string?              AdvisorName,
        string?              InsurerName,
        string?              ClaimNo,
        string?              LpoNo,
        int?                 Days,
        string?              CompletedOn,
        string?              InvoicedOn,
        string?              DeliveredOn,
        int                  PendingLines,
        decimal?             Estimated,
        decimal?             Approved,
        decimal?             JobValue,
        decimal?             Invoiced,
        decimal?             Outstanding,
        string               MoneyStatus);   // Paid | Partial | Unpaid
}
