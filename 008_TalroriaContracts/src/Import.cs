/*
 * Immutable positional records that carry import column specs, coded reasons with a severity, and
 * a summary of per-entity counts with blockers and controls.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

public record ImportColumnSpecDto(string Name, bool Required, string Type, string Example, string Note);

public record ImportReasonDto(string Code, string Severity, string Text);

/// <summary>
/// CanApply is stored as given by whoever builds the summary; nothing here derives it from the
/// blockers or the counts.
/// </summary>
public record ImportSummaryDto(
    IReadOnlyList<ImportEntitySummaryDto> Entities,
    IReadOnlyList<ImportBlockerDto> Blockers,
    IReadOnlyList<ImportControlDto> Controls,
    bool CanApply);

public record ImportEntitySummaryDto(
    string Entity,
    int Total,
    int Create,
    int Link,
    int Merge,
    int Unchanged,
    int ChangedInOld,
    int NeedsDecision,
    int Reject,
    int Skip,
    int Warnings,
    int Done,
    int Error);

public record ImportBlockerDto(string Code, string Message, string File);
