namespace Talroria.Contracts;

// ── Auth (/api/v10/auth) ────────────────────────────────────────
// `authed: true` in the OpenAPI spec marks an endpoint as requiring a
// Bearer token; the contract test asserts that set equals the backend's.

public sealed record AuthSetupRequest(string Username, string Password, string? PosPin);

/// <summary>
/// Client is an optional label stored with the refresh token and sent as the "client" claim.
/// </summary>
public sealed record AuthLoginRequest(string Username, string Password, string? Client);

/// <summary>
/// Terminal names the POS seat lease. Pin must match the user's stored POS PIN hash, not the
/// password.
/// </summary>
public sealed record AuthPinLoginRequest(string Terminal, string Username, string Pin);

public sealed record AuthChangePasswordRequest(string CurrentPassword, string NewPassword);

public sealed record AuthResetPasswordRequest(
    string Username, string RecoveryCode, string NewPassword, string? PosPin);

/// <summary>
/// Recover-or-create: works whether or not an account for the username exists.
/// Reset path when it does; creates the Admin-role owner login on a fresh
/// install where the database is still empty. Empty <paramref
/// name="FullName"/> means "keep current" (reset) or "Administrator" (create).
/// </summary>
public sealed record AuthRecoverAccountRequest(
    string Username, string RecoveryCode, string NewPassword, string? FullName,
    string? PosPin, string? Email);

/// <summary>Which path a recover call took — for the operator's feedback.</summary>
public sealed record AuthRecoverAccountResultDto(bool Ok, string Mode); // RESET | CREATED

/// <summary>
/// Format is "{userId:N}.{tokenId:N}.{base64url secret}". Each token works for one refresh only.
/// </summary>
public sealed record AuthRefreshRequest(string RefreshToken);

/// <summary>
/// NeedsSetup is true while an active account still has the first-run placeholder hash. The status
/// endpoint always returns ServerRecoveryCode as null.
/// </summary>
public sealed record AuthStatusDto(bool NeedsSetup, string? ServerRecoveryCode);

/// <summary>
/// ExpiresIn is the access token lifetime in seconds. It says nothing about the refresh token.
/// </summary>
public sealed record AuthSessionDto(
    string AccessToken, string RefreshToken, int ExpiresIn, AuthUserDto User);

public sealed record AuthUserDto(
    Guid Id, string Username, string FullName,
    IReadOnlyList<string> Roles, IReadOnlyList<string> Permissions);
