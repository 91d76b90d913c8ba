namespace Talroria.ClientCore;

/// <summary>What the platform returns for a redeemed pairing code: the PC's id
/// and credential, the shop's name and its URLs.</summary>
public sealed record PairedPc(
    string PcId,
    string Credential,
    string ShopName,
    string PlatformUrl,
    string RemoteUrl);

/// <summary>The platform's answer to a launch request: the URL to open and
/// when it expires.</summary>
public sealed record RemoteSession(string OpenUrl, DateTimeOffset ExpiresAt);

/// <summary>
/// A failed platform call, classified the way the shell must react: revoke
/// (clear the pairing and ask again), retry later, or a plain message to show.
/// </summary>
public sealed class PlatformApiException : Exception
{
    /// <summary>
    /// The one code on which the planner clears the saved pairing.
    /// </summary>
    public const string CredentialInvalid = "DESKTOP_CREDENTIAL_INVALID";
    public const string NoConnection = "NO_CONNECTION";

    /// <summary>
    /// Status, code and transient are recorded as given; the planner switches only on Code, never
    /// on Status or Transient.
    /// </summary>
    public PlatformApiException(int status, string code, string message, bool transient)
        : base(message)
    {
        Status = status;
        Code = code;
        Transient = transient;
    }

    /// <summary>The HTTP status of the failed call.</summary>
    public int Status { get; }

    /// <summary>Stable code, such as DESKTOP_CREDENTIAL_INVALID or NO_CONNECTION.</summary>
    public string Code { get; }

    /// <summary>True when retrying later is sensible instead of re-pairing.</summary>
    public bool Transient { get; }
}
