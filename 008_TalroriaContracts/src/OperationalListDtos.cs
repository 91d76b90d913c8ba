/*
 * Declares two immutable positional records for list rows; dates are strings, amounts nullable
 * decimals, and equality compares all fields.
 */
using System;

namespace Talroria.Contracts;

public sealed record NotInvoicedRowDto(
    Guid JobId,
    string DocType,
    string DocNo,
    string PartyName,
    string Plate,
    string VehicleText,
    string InsurerName,
    string CompletedOn,
    int DaysWaiting,
    string Bucket,
    decimal? Amount,
    string Flag);

/// <summary>
/// Outstanding is stored, not computed from GrandTotal and Received.
/// </summary>
public sealed record PendingInvoiceRowDto(
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    string Kind,
    string? JobNo,
    string PartyName,
    string? Plate,
    string? LpoNo,
    decimal? GrandTotal,
    decimal? Received,
    decimal? Outstanding,
    int DaysOld,
    string Bucket);
