using System;

namespace Talroria.Contracts;

/// <summary>Mirrors the SupportAccess singleton. ExpiresAt is null when support access isn't active.</summary>
public record SupportAccessStatusDto(bool Active, DateTimeOffset? GrantedAt, DateTimeOffset? ExpiresAt,
    string? GrantedBy, string? Reference, int MinutesRemaining);

public record SupportAccessRequestDto(int? Hours, string? Reference);

/// <summary>Returned when support access is granted — the one-time code the vendor enters
/// to choose a new password.</summary>
public record SupportAccessGrantedDto(string Token, DateTimeOffset ExpiresAt, string? Reference);
