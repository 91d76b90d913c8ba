/*
 * An immutable positional record carrying one row of claim excess data: identifiers, parties,
 * plate, amounts and excess invoice details.
 */
using System;

namespace Talroria.Contracts
{
    /// <summary>
    /// Positional syntax gives init-only properties and value equality, and the decimal? amounts
    /// may be null, which differs from zero.
    /// </summary>
    public sealed record ExcessRowDto(
        Guid ClaimId, Guid JobId,
        string DocType, string DocNo, string ClaimNo,
        string InsurerName, string PartyName, string Plate,
        string ExcessMode, decimal? ExcessAmount,
        decimal? Net, decimal? Vat, decimal? Gross,
        string ExcessInvoiceNo, string ExcessInvoiceDate, string ExcessInvoiceStatus,
        decimal? Owes, string InsurerInvoiceNo, string Flag
    );
}
