/*
 * Immutable records carry an employee's pay structure out for reading, and a list of per-head
 * lines in for saving it.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record StructureDto(
    Guid EmployeeId,
    string EmployeeCode,
    string EmployeeName,
    decimal Basic,
    decimal FixedAllowances,
    decimal HeadEarnings,
    decimal HeadDeductions,
    decimal Gross,
    List<StructureLineDto> Lines);

/// <summary>
/// Validity dates are plain strings and, like the note, default to null when a caller omits them.
/// </summary>
public record StructureLineSave(Guid PayHeadId, decimal Value, string? EffectiveFrom = null, string? EffectiveTo = null, string? Note = null);
public record StructureSaveRequest(List<StructureLineSave> Lines);
