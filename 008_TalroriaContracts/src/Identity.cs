/*
 * Request shapes for user and role administration, written as positional records whose optional
 * parameters fall back to the defaults shown when omitted.
 */
namespace Talroria.Contracts;

// ─── Users / Roles admin (phase IAM-B) ──────────────────────────────────────

public record UpdateUserRequest(
    string FullName,
    List<string> RoleNames,
    string? Password = null,
    string? PosPin = null,
    bool ClearPosPin = false,
    bool IsActive = true,
    decimal? MaxDiscountPct = null,
    bool CanSeeCost = false,
    bool CanEditPrice = false,
    bool CreditOverride = false,
    List<string>? BranchCodes = null,
    string? Username = null);

/// <summary>
/// A null Permissions list stays distinct from an empty one.
/// </summary>
public record CreateRoleRequest(string Name, List<string>? Permissions = null);
public record UpdateRoleRequest(string Name, List<string>? Permissions = null);
