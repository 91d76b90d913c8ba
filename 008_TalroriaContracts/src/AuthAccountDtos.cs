/*
 * Immutable positional records that carry account-recovery, password-change, user and session data
 * as request and result shapes; being records, they compare by value.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record AuthResetPasswordRequest(
    string Username,
    string RecoveryCode,
    string NewPassword,
    string? PosPin = null);

/// <summary>
/// FullName, Email and PosPin default to null, so callers may leave them out.
/// </summary>
public record AuthRecoverAccountRequest(
    string Username,
    string RecoveryCode,
    string NewPassword,
    string? FullName = null,
    string? Email = null,
    string? PosPin = null);

/// <summary>
/// RecoveryKeyRotated is false unless a value is passed.
/// </summary>
public record AuthRecoverAccountResultDto(bool Ok, string Action, bool RecoveryKeyRotated = false);

public record AuthChangePasswordRequest(string CurrentPassword, string NewPassword);

/// <summary>
/// Roles must be supplied, while Permissions may stay null.
/// </summary>
public record AuthUserDto(
    Guid Id,
    string Username,
    string FullName,
    List<string> Roles,
    List<string>? Permissions = null);

public record AuthSessionDto(
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    AuthUserDto User);

public record OkDto(bool Ok);
