/*
 * Records describing account lockout state: each account lists its failed logins, an optional lock
 * end and per-address locks, reported alongside the configured thresholds and lockout minutes.
 */
namespace Talroria.Contracts;

public record AddressLockDto(string? Address, DateTimeOffset LockedUntil);

public record AccountLockoutDto(Guid UserId, string? Username, string? FullName, bool IsActive, bool IsLocked,
    int FailedLogins, DateTimeOffset? LockedUntil, List<AddressLockDto> AddressLocks);

public record AccountLockoutsDto(List<AccountLockoutDto> Accounts, int AddressThreshold, int AccountThreshold, int LockoutMinutes);
