/*
 * Carries two-factor status, enrolment start data, code-only and password-plus-code requests, and
 * recovery code lists.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record TwoFactorStatusDto(bool Enabled, bool Required, int RecoveryCodesLeft,
    DateTimeOffset? EnrolledAt);

public record TwoFactorEnrolStartDto(string Secret, string OtpAuthUri, string Issuer,
    string Account);

public record TwoFactorCodeRequest(string Code);
/// <summary>
/// Pairs the password with a code, whereas TwoFactorCodeRequest carries the code alone.
/// </summary>
public record TwoFactorProofRequest(string Password, string Code);
public record TwoFactorRecoveryCodesDto(List<string> RecoveryCodes);
