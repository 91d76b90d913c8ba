/*
 * Carries the data for creating an employee as one immutable record: only Code and Name are
 * required, while expiry and join dates stay as optional unparsed strings and the four pay amounts
 * default to zero.
 */
namespace Talroria.Contracts
{
    /// <summary>
    /// Two requests whose fields all hold equal values compare equal.
    /// </summary>
    public record CreateEmployeeRequest(
        string Code,
        string Name,
        string? NameAr = null,
        string? BranchCode = null,
        string? DepartmentCode = null,
        string? DesignationCode = null,
        string? MohrePersonCode = null,
        string? EmiratesId = null,
        string? EmiratesIdExpiry = null,
        string? PassportNo = null,
        string? PassportExpiry = null,
        string? VisaExpiry = null,
        string? LabourCardExpiry = null,
        string? Iban = null,
        decimal Basic = 0m,
        decimal HousingAllowance = 0m,
        decimal TransportAllowance = 0m,
        decimal OtherAllowance = 0m,
        string? JoinedOn = null,
        string? AppUsername = null
    );
}
