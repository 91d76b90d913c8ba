/*
 * Request records for deciding import rows, singly by row id or in bulk by entity, and for
 * applying an import.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Both parts default to null, so either, both or neither may be sent.
/// </summary>
public record ImportDecisionRequest(
    IReadOnlyList<ImportDecisionItem>? Items = null,
    ImportBulkDecision? Bulk = null);

public record ImportDecisionItem(System.Guid RowId, string Decision);

public record ImportBulkDecision(string Entity, string Decision);

public record ImportApplyRequest(bool Confirm, string? IdempotencyKey = null);
