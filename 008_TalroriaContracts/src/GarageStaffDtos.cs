/*
 * Immutable records that carry technician update requests, technician conflict replies, staff
 * listings and work-order assignee summaries.
 */
namespace Talroria.Contracts;

/// <summary>
/// Skill and CostRate each pair with a Clear flag, because their null default cannot by itself
/// express a cleared value.
/// </summary>
public record UpdateTechnicianRequest(long RowVersion, string? Skill = null, bool ClearSkill = false,
    decimal? CostRate = null, bool ClearCostRate = false, bool? IsActive = null);

/// <summary>
/// ExistingTechnicianId identifies the technician that the conflict refers to.
/// </summary>
public record TechnicianConflictResponse(string Code, string Message, Guid ExistingTechnicianId);

public record GarageStaffDto(Guid Id, string Code, string Name, Guid? AppUserId, bool IsActive);

/// <summary>Assignee chip summary for a work order.</summary>
public record WorkAssigneeDto(Guid TechnicianId, string Name, string? Skill, decimal? EstHours,
    decimal ClockedHours, bool Running, bool OnBreak);
