/*
 * Carries a password reset result and a request to change an expired password.
 */
namespace Talroria.Contracts;

public record AuthResetPasswordResultDto(bool Ok, bool RecoveryKeyRotated = false);

public record AuthChangeExpiredPasswordRequest(string Username, string CurrentPassword,
    string NewPassword);
