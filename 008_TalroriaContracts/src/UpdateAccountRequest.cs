/*
 * Carries account changes; only Name is required, and IsActive defaults to true.
 */
namespace Talroria.Contracts;

public record UpdateAccountRequest(
    string Name,
    string? NameAr = null,
    string? Root = null,
    string? ParentCode = null,
    bool? IsGroup = null,
    string? AccountType = null,
    string? Currency = null,
    bool IsActive = true);
