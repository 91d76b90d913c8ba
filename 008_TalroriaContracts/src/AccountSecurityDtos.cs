using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// Lock a user account.
public record LockAccountRequest(string? Reason = null);
// ---------- Certification ----------

public record SignInEventDto(
    Guid Id, DateTimeOffset At, string Event, Guid? UserId, string? Username,
    string? Client, string? Address, string? Detail, string? ActorUsername);
// ---------- Active-session watch ----------

public record ActiveSessionDto(
    Guid LeaseId, Guid UserId, string Username, string? FullName,
    string Kind, string? Device, DateTimeOffset StartedAt, DateTimeOffset LastSeenAt,
    bool IsCurrent, bool IsStale);
// Data-scope rule.
public record DataScopeRuleDto(
    string Dimension, List<Guid>? ValueIds = null, List<string>? ValueText = null,
    decimal? MaxAmount = null, string AppliesTo = "BOTH", string? Note = null);
