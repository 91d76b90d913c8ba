using System.Text.Json;

namespace Talroria.Contracts;

/// <summary>Create or edit a text block. <see cref="Section"/> is the TextBlockKind code.</summary>
public sealed record SaveProposalTextBlockRequest(
    string Section,
    string Name,
    string Body,
    string BodyAr,
    bool? IsDefault = null,
    int SortOrder = 0,
    bool? IsActive = null);
