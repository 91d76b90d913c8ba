/*
 * Response records for one staged import row, with its proposed action, match, decision, status,
 * cells and error, and for one control comparing expected and actual amounts.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

public record ImportRowDto(
    System.Guid Id,
    string Entity,
    int RowNo,
    string? SourceKey,
    string Action,
    string? ReasonCode,
    string? ReasonText,
    IReadOnlyList<string> Warnings,
    string? MatchLabel,
    string MatchBasis,
    string Decision,
    string Status,
    IReadOnlyDictionary<string, string?> Cells,
    string? ErrorCode,
    string? ErrorText);

/// <summary>
/// Expected, Actual and Difference are each nullable, so any of them may be absent.
/// </summary>
public record ImportControlDto(
    string Key,
    string Label,
    decimal? Expected,
    decimal? Actual,
    decimal? Difference,
    string? Note = null);
