using System;

namespace Talroria.Contracts;

/// <summary>
/// Listing row for a registered vehicle owner. PartyId identifies the
/// owner's party record.
/// </summary>
public record VehicleOwnerDto(
    Guid PartyId,
    string Code,
    string? Name,
    string? NameAr,
    string? Phone,
    string? Mobile,
    string? Trn,
    bool IsActive);
