namespace Talroria.Contracts;

/// <summary>What SignOutAllAsync did, so callers can surface a toast without re-querying state.</summary>
public record SessionsSignOutResultDto(int SessionsEnded, int TokensRevoked);
