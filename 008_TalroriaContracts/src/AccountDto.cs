/*
 * Holds one account's data; init-only properties fix each value once an object initializer sets
 * it.
 */
namespace Talroria.Contracts;

public sealed class AccountDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string? NameAr { get; init; }
    public string? ParentCode { get; init; }
    public string? ParentName { get; init; }
    public bool IsGroup { get; init; }
    public string? AccountType { get; init; }
    /// <summary>
    /// Unlike the other nullable strings, Root starts as an empty string, so an unset Root reads as
    /// empty rather than null.
    /// </summary>
    public string? Root { get; init; } = "";
    public bool IsSystem { get; init; }
    public string? Currency { get; init; }
    public bool IsActive { get; init; }
    public decimal Balance { get; init; }
}
