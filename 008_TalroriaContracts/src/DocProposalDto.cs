/*
 * Defines the proposal data contracts: a record of optional proposal wording, signature and format
 * settings, and a record for one saved wording block, with the section keys they share.
 */
using System;
using System.Collections.Generic;
namespace Talroria.Contracts;

/// <summary>
/// Every parameter defaults to null, so a caller can pass only the fields it has.
/// </summary>
public sealed record DocProposalDto(
    string? Subject = null,
    string? Intro = null,
    string? IntroAr = null,
    string? Scope = null,
    string? ScopeAr = null,
    string? Exclusions = null,
    string? ExclusionsAr = null,
    string? Notes = null,
    string? NotesAr = null,
    string? TermsAr = null,
    string? PaymentText = null,
    string? PaymentTextAr = null,
    string? ValidityText = null,
    string? ValidityTextAr = null,
    string? Remarks = null,
    Guid? SignatoryId = null,
    bool? ShowSignature = null,
    bool? ShowStamp = null,
    bool? CustomerAcceptance = null,
    Guid? TemplateId = null,
    string? PrintFormat = null)
{
    /// <summary>
    /// Nothing in this record checks any field's length against this limit.
    /// </summary>
    public const int MaxSectionLength = 20000;

    /// <summary>
    /// The seven section keys, in order, are the same values documented for
    /// ProposalTextBlockDto.Section below.
    /// </summary>
    public static readonly IReadOnlyList<string> Sections =
        ["intro", "scope", "exclusions", "notes", "terms", "payment", "validity"];
}

/// <summary>
/// One row of the proposal wording library. <see cref="Section"/> is one of
/// intro|scope|exclusions|notes|terms|payment|validity (or free-form, e.g. "clause").
/// </summary>
public sealed record ProposalTextBlockDto(
    Guid Id,
    string Section,
    string Name,
    string Body,
    string? BodyAr,
    bool IsDefault,
    int SortOrder,
    bool IsActive);
