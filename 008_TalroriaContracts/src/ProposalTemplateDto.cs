using System;
using System.Text.Json;

namespace Talroria.Contracts;

/// <summary>The standard content (text block · signatories · print format) as maintained under Proposal Templates.</summary>
/// <param name="SectionsFilled">How many of the content blocks currently have something.</param>
public sealed record ProposalTemplateDto(
    Guid Id,
    string Name,
    string? Description,
    ProposalTemplateContentDto Content,
    string? PrintFormat,
    bool IsDefault,
    int SortOrder,
    bool IsActive,
    int SectionsFilled);
