using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Request body for updating an existing checklist item.
/// </summary>
public record UpdateChecklistItemRequest(
    long RowVersion,
    string? Text = null,
    string? TextAr = null,
    List<Guid>? RelatedLineKeys = null
);
