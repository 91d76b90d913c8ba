namespace Talroria.Contracts;

using System;
using System.Collections.Generic;

/// <summary>Request to release a job's vehicle.</summary>
public record JobReleaseRequest(
    string ReleasedToName, string? ReleasedToPhone = null,
    decimal? OdometerOut = null, string? FuelLevelOut = null,
    List<string>? Checklist = null, string? Note = null,
    bool Override = false, string? OverrideReasonCode = null,
    string? OverrideReason = null, string? IdempotencyKey = null);

/// <summary>Result of releasing a job's vehicle.</summary>
public record JobReleaseResult(
    Guid ReleaseId, string GatePassNo, string ReleasedAt,
    decimal? OutstandingAmount, int UnbilledLineCount,
    bool IsOverride, string WorkflowState, List<string> Warnings);

/// <summary>One printed work line on the gate pass.</summary>
public record GatePassWorkDto(string Description, string? Qty);
