using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Request body for adding an item to a job checklist.
/// </summary>
public record AddChecklistItemRequest(
    string Text,
    string? TextAr = null,
    string? SectionName = null,
    string? SectionNameAr = null,
    string AnswerType = "OK_ATTENTION_NA",
    bool PhotosAllowed = true,
    string? NumberUnit = null,
    List<Guid>? RelatedLineKeys = null
);
