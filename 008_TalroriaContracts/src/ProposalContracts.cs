/*
 * Immutable records carry proposal-template content, the request that saves a template, a settings
 * flag and a lookup request. Every member of the content record defaults to null, and each text
 * field except Subject has a paired Ar variant. The save request embeds that content record
 * unchanged.
 */
using System;

namespace Talroria.Contracts;

// ============================================================================
// Proposal Template — bilingual content (Arabic variants in the *Ar fields).
// ============================================================================

public sealed record ProposalTemplateContentDto(
    string? Subject = null,
    string? Intro = null,
    string? IntroAr = null,
    string? Scope = null,
    string? ScopeAr = null,
    string? Exclusions = null,
    string? ExclusionsAr = null,
    string? PaymentText = null,
    string? PaymentTextAr = null,
    string? ValidityText = null,
    string? ValidityTextAr = null,
    string? Terms = null,
    string? TermsAr = null,
    string? Notes = null,
    string? NotesAr = null,
    Guid? SignatoryId = null,
    bool? ShowSignature = null,
    bool? ShowStamp = null,
    bool? CustomerAcceptance = null
);

/// <summary>
/// Name, Description and Content must always be passed, although Description may be null. SortOrder
/// is the only optional member that is not nullable: new SaveProposalTemplateRequest("Standard",
/// null, new ProposalTemplateContentDto()) yields SortOrder 0 and null IsDefault, IsActive and
/// PrintFormat, so an omitted order cannot be told apart from an explicit 0.
/// </summary>
public sealed record SaveProposalTemplateRequest(
    string Name,
    string? Description,
    ProposalTemplateContentDto Content,
    string? PrintFormat = null,
    bool? IsDefault = null,
    int SortOrder = 0,
    bool? IsActive = null
);

// ============================================================================
// ProposalSettings — toggle that surfaces the Proposals tab in settings.
// ============================================================================

public sealed record ProposalSettingsDto(
    bool ShowTab
);

// ============================================================================
// Reference data lookup request.
// ============================================================================

public record SaLookupRequest(
    string? Kind = null,
    string? Code = null,
    string? Name = null,
    int? SortOrder = null,
    bool? IsActive = null
);
