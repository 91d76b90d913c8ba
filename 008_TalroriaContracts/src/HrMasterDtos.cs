/*
 * Plain data-transfer shapes for HR master records and an employee compliance summary; none of
 * them holds behaviour. Every property is init-only, so values are set once in an object
 * initializer, and non-nullable strings start as empty strings rather than null. Departments,
 * designations and employees refer to each other by code and name strings, not by object
 * references.
 */
namespace Talroria.Contracts;

// HR masters.

public sealed class DepartmentDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// A stored number; nothing in this type counts employees or checks it against any list.
    /// </summary>
    public int EmployeeCount { get; init; }
}

public sealed class DesignationDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Title { get; init; } = "";
    public string? TitleAr { get; init; }
    /// <summary>
    /// Both department fields are nullable, so a designation can exist without a department.
    /// </summary>
    public string? DepartmentCode { get; init; }
    public string? DepartmentName { get; init; }
    public string? Grade { get; init; }
    /// <summary>
    /// The two salary bounds are independent and nullable; nothing here enforces SalaryMin ≤
    /// SalaryMax.
    /// </summary>
    public decimal? SalaryMin { get; init; }
    public decimal? SalaryMax { get; init; }
    public bool IsActive { get; init; }
    public int EmployeeCount { get; init; }
}

public sealed class EmployeeDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    public string? BranchCode { get; init; }
    public string? BranchName { get; init; }
    public string? DepartmentCode { get; init; }
    public string? DepartmentName { get; init; }
    public string? DesignationCode { get; init; }
    public string? DesignationTitle { get; init; }
    public string? MohrePersonCode { get; init; }
    public string? EmiratesId { get; init; }
    /// <summary>
    /// Expiry and joining dates are strings, not DateTime, so their format is whatever the producer
    /// writes and readers must parse them.
    /// </summary>
    public string? EmiratesIdExpiry { get; init; }
    public string? PassportNo { get; init; }
    public string? PassportExpiry { get; init; }
    public string? VisaExpiry { get; init; }
    public string? LabourCardExpiry { get; init; }
    public string? Iban { get; init; }
    /// <summary>
    /// The pay components are non-nullable decimals, so an unset amount reads as 0 rather than
    /// missing.
    /// </summary>
    public decimal Basic { get; init; }
    public decimal HousingAllowance { get; init; }
    public decimal TransportAllowance { get; init; }
    public decimal OtherAllowance { get; init; }
    public string? JoinedOn { get; init; }
    public string? AppUsername { get; init; }
    public bool IsActive { get; init; }
}

public sealed class EmployeeUserOptionDto
{
    public Guid Id { get; init; }
    public string Username { get; init; } = "";
    public string FullName { get; init; } = "";
}

/// <summary>
/// Positional record returning employees together with departments, designations, branches and user
/// options in one object; its equality compares the five list references.
/// </summary>
public record EmployeeMastersDto(
    List<EmployeeDto> Employees,
    List<DepartmentDto> Departments,
    List<DesignationDto> Designations,
    List<BranchDto> Branches,
    List<EmployeeUserOptionDto> Users);

public sealed class ComplianceDocumentDto
{
    public Guid EmployeeId { get; init; }
    public string EmployeeCode { get; init; } = "";
    public string EmployeeName { get; init; } = "";
    public string? EmployeeNameAr { get; init; }
    public string? DepartmentName { get; init; }
    public string DocumentType { get; init; } = "";
    public string ExpiryDate { get; init; } = "";
    /// <summary>
    /// Nothing here ties DaysRemaining, ExpiryDate and Bucket together, so whoever fills the object
    /// keeps them consistent.
    /// </summary>
    public int DaysRemaining { get; init; }
    /// <summary>expired · due30 · due90</summary>
    public string Bucket { get; init; } = "";
}

public sealed class EmployeeComplianceDto
{
    public int TotalEmployees { get; init; }
    public int ActiveEmployees { get; init; }
    /// <summary>
    /// These counts are stored next to ExpiringDocuments, not derived from it.
    /// </summary>
    public int ExpiredCount { get; init; }
    public int Due30Count { get; init; }
    public int Due90Count { get; init; }
    public List<ComplianceDocumentDto> ExpiringDocuments { get; init; } = new();
}
