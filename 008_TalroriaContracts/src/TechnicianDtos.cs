/*
 * Records for reading technician data and for the two ways of adding a technician.
 */
namespace Talroria.Contracts;

public record TechnicianDto(
    Guid Id,
    Guid EmployeeId,
    string EmployeeCode,
    string Name,
    string? NameAr,
    string? Designation,
    string? Skill,
    decimal? CostRate,
    bool IsActive,
    Guid? AppUserId,
    long RowVersion,
    string? Mobile = null,
    string? Photo = null);

/// <summary>
/// Quick add needs only a name; it carries no employee id.
/// </summary>
public record QuickTechnicianRequest(
    string    Name,
    string?   Mobile   = null,
    decimal?  CostRate = null,
    string?   Photo    = null,
    string?   Skill    = null);

/// <summary>
/// Create refers to an existing employee by id instead of taking a name.
/// </summary>
public record CreateTechnicianRequest(
    Guid EmployeeId,
    string? Skill = null,
    decimal? CostRate = null,
    Guid? AppUserId = null);
