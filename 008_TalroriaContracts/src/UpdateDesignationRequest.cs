/*
 * Designation update input with no Code field: omitted optional fields become null, and IsActive
 * defaults to true.
 */
namespace Talroria.Contracts;

public record UpdateDesignationRequest(
    string Title,
    string? TitleAr = null,
    string? DepartmentCode = null,
    string? Grade = null,
    decimal? SalaryMin = null,
    decimal? SalaryMax = null,
    bool IsActive = true);
