/*
 * Defines immutable positional records that only carry request data for sales-agent operations,
 * with no validation or behaviour of their own.
 */
namespace Talroria.Contracts;

using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

/// <summary>
/// Sales agent request DTOs: plan line draft/propose, decision, miss,
/// reschedule and visit cycle create/update.
/// </summary>
public record SaPlanLineRequest(
    string? PlanDate = null,
    Guid? PartyId = null,
    Guid? ProspectId = null,
    string? ContactPerson = null,
    string? Area = null,
    string? Location = null,
    string? IntendedTime = null,
    string? PurposeCode = null,
    string? PlannedFollowUp = null,
    Guid? EnquiryId = null,
    Guid? SalesmanId = null
);

/// <summary>
/// Carries only an optional note, so which decision is taken is not part of this record.
/// </summary>
public record SaDecisionRequest(string? Note = null);

/// <summary>
/// ReasonCode has no default, so callers must pass it to the constructor, while Note may be left
/// out.
/// </summary>
public record SaMissRequest(
    string ReasonCode,
    string? Note = null
);

/// <summary>
/// NewDate and NewTime are plain strings, so this record enforces no date or time format; only Note
/// is optional.
/// </summary>
public record SaRescheduleRequest(
    string NewDate,
    string NewTime,
    string ReasonCode,
    string? Note = null
);

/// <summary>
/// Every member is nullable and defaults to null, so a caller can leave out any field.
/// </summary>
public record SaCycleRequest(
    Guid? SalesmanId = null,
    Guid? PartyId = null,
    Guid? ProspectId = null,
    int? EveryDays = null,
    int? Weekday = null,
    string? PurposeCode = null,
    string? IntendedTime = null,
    string? Area = null,
    bool? IsActive = null
);
