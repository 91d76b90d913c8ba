/*
 * Declares immutable request and response records for creating, updating, validating and
 * previewing layout templates. Layouts travel as raw JsonElement, so these contracts leave the
 * layout's shape unchecked. Validation findings are carried as lists of TemplateProblemDto, either
 * inside a validation result or inside an error envelope with a code.
 */
using System.Text.Json;

namespace Talroria.Contracts;

// ─────────────────────────────────────────────────────────────────────
// Create / Update
// ─────────────────────────────────────────────────────────────────────

public record CreateTemplateRequest(
    string Kind,         // "DocTemplate" | "FormView" | "DashboardView"
    string DocType,
    string Name,
    JsonElement Layout,
    bool IsDefault = false
);

/// <summary>
/// Carries no Kind or DocType, so an update can only change the name and layout; ExpectedVersion is
/// null when omitted.
/// </summary>
public record UpdateTemplateRequest(
    string Name,
    JsonElement Layout,
    int? ExpectedVersion = null   // optimistic lock
);

// ─────────────────────────────────────────────────────────────────────
// Validation result
// ─────────────────────────────────────────────────────────────────────

public record TemplateProblemDto(
    string Severity,     // "error" | "warn"
    string Path,         // "body[0].props.fieldname"
    string Where,        // human-readable location
    string Message,
    string? Hint
);

/// <summary>
/// Pairs one error code and message with the whole problem list.
/// </summary>
public record TemplateProblemsError(
    string Code,         // "TP-ERR-*"
    string Message,
    IReadOnlyList<TemplateProblemDto> Problems
);

// ─────────────────────────────────────────────────────────────────────
// Validate / Preview
// ─────────────────────────────────────────────────────────────────────

public record ValidateTemplateRequest(
    string Kind,
    string DocType,
    JsonElement Layout
);

/// <summary>
/// Ok is set on its own; nothing in this record derives it from Problems.
/// </summary>
public record TemplateValidationDto(
    bool Ok,
    IReadOnlyList<TemplateProblemDto> Problems
);

/// <summary>
/// DocId is nullable, so a preview request may name no document.
/// </summary>
public record TemplatePreviewRequest(
    string Kind,
    string DocType,
    Guid? DocId,
    JsonElement Layout
);
