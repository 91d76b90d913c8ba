/*
 * Exposes a single constant string used as the permission-denied error code.
 */
namespace Talroria.Contracts;

/// <summary>Stable error-code vocabulary.</summary>
public static class SecurityContracts {
    public const string PermissionDeniedCode = "PERMISSION_DENIED";
}
