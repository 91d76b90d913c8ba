namespace Talroria.Contracts;

/// <summary>
/// Enabled reports whether email reset is available before requesting a code.
/// </summary>
public record EmailResetStatusDto(bool Enabled);
/// <summary>
/// Only a username is sent; Ok and Message report the outcome.
/// </summary>
public record EmailResetRequest(string Username);
public record EmailResetRequestResultDto(bool Ok, string Message);
/// <summary>
/// Verifies code & sets new password. PosPin is optional.
/// </summary>
public record EmailResetConfirmRequest(string Username, string Code, string NewPassword, string? PosPin = null);
