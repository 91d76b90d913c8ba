/*
 * Input record for creating a designation: only Code and Title are required, and every other field
 * defaults to null.
 */
namespace Talroria.Contracts;

public record CreateDesignationRequest(
    string Code,
    string Title,
    string? TitleAr = null,
    string? DepartmentCode = null,
    string? Grade = null,
    decimal? SalaryMin = null,
    decimal? SalaryMax = null);
