/*
 * Defines immutable positional records: one describing an import batch's state, files and summary,
 * and one request for creating a batch; both only hold data.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Timestamps and dates are carried as strings; Files and Summary are nullable.
/// </summary>
public record ImportBatchDto(
    Guid Id,
    int BatchNo,
    string Status,
    string SourceScope,
    string? CutoverDate,
    string? FiscalYearCode,
    string? DefaultPlateRegion,
    string? TargetWarehouseCode,
    string? Currency,
    bool CurrencyConfirmed,
    bool AcceptCountMismatch,
    string? Note,
    string? CheckedAt,
    string? AppliedAt,
    string? RolledBackAt,
    bool HasErrors,
    bool PayloadCleared,
    IReadOnlyList<ImportFileStatusDto>? Files,
    ImportSummaryDto? Summary,
    long RowVersion,
    string CreatedAt,
    string? CreatedByName);

/// <summary>
/// Both parameters default to null, so the request can be built with no arguments.
/// </summary>
public record CreateImportBatchRequest(string? Note = null, string? IdempotencyKey = null);
