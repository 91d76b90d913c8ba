namespace Talroria.Edge.Licensing;

/// <summary>How one call to the licence platform came out (PlatformLicenceClient).</summary>
public enum PlatformCallKind
{
    Ok,
    Offline,
    Revoked,
    Released,
    Rejected,
    AuthRejected,
}
