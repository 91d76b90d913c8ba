/*
 * Plain data records for first-time setup, password or PIN login, and refresh-token exchange;
 * optional fields left out default to null.
 */
namespace Talroria.Contracts;

public record AuthSetupRequest(string Username, string Password, string? PosPin = null);
public record AuthStatusDto(bool NeedsSetup, string? Username = null);
public record AuthLoginRequest(string Username, string Password, string? Client = null, string? TwoFactorCode = null, string? RecoveryCode = null);
public record AuthPinLoginRequest(string Username, string Pin, string Terminal);
public record AuthRefreshRequest(string RefreshToken);
