/*
 * Department update input with no Code field; when IsActive is omitted, it defaults to true.
 */
namespace Talroria.Contracts;

public record UpdateDepartmentRequest(string Name, string? NameAr = null, bool IsActive = true);
