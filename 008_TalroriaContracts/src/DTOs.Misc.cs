/*
 * Defines immutable records exchanged between client and server for two features: employee loan
 * statements and item pictures. A LoanStatementDto holds header totals plus a list of
 * LoanStatementLineDto rows. Item pictures travel as ItemImageDto entries with both thumbnail and
 * full strings, as an UploadItemImageRequest carrying new image data, or as an ItemThumbsDto
 * mapping item ids to thumbnail strings only. The records hold no logic, and dates and periods are
 * carried as strings rather than date types.
 */
namespace Talroria.Contracts;

using System;
using System.Collections.Generic;

// ── Loan statement line ─────────────────────────────────────────────────────

/// <summary>
/// One row of an employee loan statement: an advance issue (kind "issue"),
/// a recovery payment (kind "payment"), or an adjustment (kind "adjustment").
/// </summary>
public record LoanStatementLineDto(
    string   Date,
    string   Kind,        // issue | payment | adjustment
    string?  Period,      // deduction period, if any
    decimal  Amount,
    decimal  Balance,     // running balance after this line
    string?  DocNo,
    string?  Note
);

/// <summary>
/// Statement header for one advance, identified by AdvanceId, carrying the employee, the Issued and
/// Recovered totals, and the rows in Lines; PausedUntil is nullable and may be absent.
/// </summary>
public record LoanStatementDto(
    Guid                       AdvanceId,
    string                     EmployeeCode,
    string                     EmployeeName,
    string                     Kind,
    decimal                    Issued,     // total advanced
    decimal                    Recovered,  // total recovered
    decimal                    Balance,
    string?                    PausedUntil,
    List<LoanStatementLineDto> Lines
);

// ── Item images (catalog/inventory item pictures) ──────────────────────────

public record ItemImageDto(
    Guid   Id,
    int    Position,
    int    Width,
    int    Height,
    int    Bytes,
    string Thumb,
    string Full
);

/// <summary>
/// Data = the image to upload. Position, if given, places the picture in that
/// slot; otherwise appends.
/// </summary>
public record UploadItemImageRequest(string Data, int? Position = null);

// For list/show embeds where the full-size images would be too heavy: just the
// thumbnails, keyed by item id.
public record ItemThumbsDto(Dictionary<Guid, string> Thumbs);
