using System;

namespace Talroria.Contracts;

/// <summary>One item in a checklist section. Used both as input (when creating or updating a template)
/// and as nested member of <see cref="ChecklistTemplateResponse"/>.</summary>
/// <param name="ItemKey">Stable identity across template edits. If null on input, server generates a fresh one.</param>
/// <param name="Section">0-based section index. Must be less than the section count.</param>
/// <param name="Text">English prompt. Required, max 500 chars.</param>
/// <param name="TextAr">Arabic prompt. Optional, max 500 chars.</param>
/// <param name="AnswerType">One of <see cref="ChecklistAnswerTypes"/>.</param>
/// <param name="PhotosAllowed">True if inspectors can attach photos to this item.</param>
/// <param name="Hint">English helper text shown under input. Optional, max 300 chars.</param>
/// <param name="HintAr">Arabic helper text. Optional, max 300 chars.</param>
/// <param name="NumberUnit">Units for <see cref="ChecklistAnswerTypes.Number"/>. Ignored for other types.</param>
public record ChecklistItemInput(
    int Section,
    string Text,
    string? TextAr = null,
    string AnswerType = "OK_ATTENTION_NA",
    bool PhotosAllowed = true,
    string? Hint = null,
    string? HintAr = null,
    string? NumberUnit = null,
    Guid? ItemKey = null);
