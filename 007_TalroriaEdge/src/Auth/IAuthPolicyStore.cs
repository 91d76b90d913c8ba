using Talroria.Contracts;

namespace Talroria.Edge.Auth;

/// <summary>The <c>security.auth-policy</c> settings (DbAuthPolicyStore).</summary>
public interface IAuthPolicyStore
{
    /// <summary>The last value read, for callers that may not await the database.</summary>
    AuthPolicySettingsDto Snapshot { get; }

    void Invalidate();

    Task<AuthPolicySettingsDto> GetAsync(CancellationToken ct);

    Task<AuthPolicySettingsDto> SaveAsync(AuthPolicySettingsDto policy, Guid? userId, CancellationToken ct);
}

/// <summary>Sends the sign-in mails (password-reset links) through the company's outgoing mail.</summary>
public interface IAuthMailer
{
    Task<bool> SendAsync(Guid companyId, string to, string subject, string body, CancellationToken ct);
}

/// <summary>The seat pools a lease is taken from; the values are the stored <c>seat_lease.kind</c>.</summary>
public static class SeatKinds
{
    public const string Desktop = "DESKTOP";
    public const string Web = "WEB";
    public const string Mobile = "MOBILE";
    public const string Pos = "POS";
}

/// <summary>Outcome of TwoFactorStore.CheckAsync at sign-in.</summary>
public enum TwoFactorCheck
{
    NotEnrolled,
    Missing,
    Ok,
    Wrong,
}
