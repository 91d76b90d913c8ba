/*
 * Carries the fields for a new account; only Code, Name and Root are required.
 */
namespace Talroria.Contracts;

public record CreateAccountRequest(
    string Code,
    string Name,
    string Root,
    string? NameAr = null,
    string? ParentCode = null,
    bool IsGroup = false,
    string? AccountType = null,
    string? Currency = null,
    bool IsActive = true);
