using System;
using System.Text.Json;

namespace Talroria.Contracts;

/// <summary>The signing officer under the proposal — name, title and a signature picture.</summary>
/// <param name="HasSignature">True when a signature picture is stored.</param>
public sealed record ProposalSignatoryDto(
    Guid Id,
    string Name,
    string NameAr,
    string Designation,
    string DesignationAr,
    bool HasSignature,
    bool IsDefault,
    int SortOrder,
    bool IsActive);
