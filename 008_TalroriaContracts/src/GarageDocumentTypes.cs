/*
 * Describes document types per owner kind and the request used to write one.
 */
using System;

namespace Talroria.Contracts;

public record GarageDocTypeDto(
    Guid Id,
    string OwnerKind,
    string Code,
    string Name,
    string NameAr,
    int LeadDays,
    bool NeedsExpiry,
    int SortOrder,
    bool IsActive,
    bool IsBuiltin);

/// <summary>
/// Omitted fields default to 30 lead days, expiry needed and active.
/// </summary>
public record GarageDocTypeRequest(
    string OwnerKind,
    string Name,
    string? NameAr = null,
    string? Code = null,
    int LeadDays = 30,
    bool NeedsExpiry = true,
    bool IsActive = true);
