/*
 * Carries one branch's code and name; phone is optional and defaults to null.
 */
namespace Talroria.Contracts;

public record MyBranchDto(string Code, string Name, string? Phone = null);
