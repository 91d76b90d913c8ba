/*
 * Input record for creating a department: Code and Name are required, while NameAr defaults to
 * null.
 */
namespace Talroria.Contracts;

public record CreateDepartmentRequest(string Code, string Name, string? NameAr = null);
