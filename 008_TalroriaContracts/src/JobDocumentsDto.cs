/*
 * Defines immutable record types for a job's documents: a per-document row, and a container
 * grouping rows into five lists.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Amounts and TermsDays are nullable, so a row may carry none; dates are plain strings.
/// </summary>
public record JobDocumentDto(
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    string Status,
    string Kind,
    Guid? PartyId,
    string PartyName,
    string PartyTrn,
    string SupplierInvoiceNo,
    string Summary,
    decimal? Net,
    decimal? Vat,
    decimal? Total,
    string Payment,
    int? TermsDays,
    string SentAt,
    string BackAt,
    Guid? LineKey
);

/// <summary>
/// The totals default to null and may be omitted; Materials and Others have no totals.
/// </summary>
public record JobDocumentsDto(
    Guid JobId,
    string JobNo,
    string JobCenterCode,
    List<JobDocumentDto> Purchases,
    List<JobDocumentDto> Subwork,
    List<JobDocumentDto> Expenses,
    List<JobDocumentDto> Materials,
    List<JobDocumentDto> Others,
    bool AmountsHidden,
    string AsAt,
    JobDocumentTotalsDto PurchasesTotals = null,
    JobDocumentTotalsDto SubworkTotals = null,
    JobDocumentTotalsDto ExpensesTotals = null
);
