/*
 * Defines the request records clients send to create and update staff users and roles. Both user
 * records carry the same profile fields: discount cap, cost visibility, price editing, credit
 * override, branch codes, approval PIN and email. The update record adds clear flags and makes the
 * password and username optional.
 */
namespace Talroria.Contracts;

// ════════════════ Users ════════════════

/// <summary>Create user (admin "Staff account member"). Write shapes live here unchanged.</summary>
public record CreateUserRequest(string Username, string FullName, string Password,
    List<string> RoleNames, string? PosPin = null, bool IsActive = true,
    // Team profile (0079): reference-parity fields — login note (Username),
    // Select Branches (BranchCodes), profile photo (PhotoUrl, upload flow), Email.
    // CreditOverride is modeled too (inert until the sales module reads it).
    decimal? MaxDiscountPct = null, bool CanSeeCost = false, bool CanEditPrice = false,
    bool CreditOverride = false, List<string>? BranchCodes = null, string? ApprovalPin = null,
    // 0079: canonical member email (required UX; nullable at DB for legacy rows).
    string? Email = null);
/// <summary>
/// The rights flags and IsActive are plain booleans with defaults, so a caller that omits them
/// sends false, or true for IsActive. Nothing in this shape marks them as left unchanged.
/// </summary>
public record UpdateUserRequest(string FullName, List<string> RoleNames, string? Password = null,
    string? PosPin = null, bool ClearPosPin = false, bool IsActive = true,
    // Team profile (0079) — see CreateUserRequest. ApprovalPin follows the POS-PIN rule:
    // null = leave as-is, "" = clear, value = set (hashed before storage).
    decimal? MaxDiscountPct = null, bool CanSeeCost = false, bool CanEditPrice = false,
    bool CreditOverride = false, List<string>? BranchCodes = null,
    // The login-username note is editable (reference "Login Identity"); null = leave as-is.
    // Non-casing changes rotate the session epoch (same rule as email), invalidating other devices.
    string? Username = null,
    string? ApprovalPin = null, bool ClearApprovalPin = false,
    // 0079: canonical member email; null = leave as-is, "" = clear.
    string? Email = null);

// ════════════════ Roles ════════════════

public record CreateRoleRequest(string Name, List<string>? Permissions = null, bool IsActive = true);
/// <summary>
/// IsActive is nullable here, unlike on UpdateUserRequest, so leaving it out is distinct from
/// sending true or false.
/// </summary>
public record UpdateRoleRequest(string Name, List<string>? Permissions = null, bool? IsActive = null);
