namespace Talroria.Edge.Api.Garage;

/// <summary>The approval-proof policy shape and its recommended preset, apart from the rest of
/// GarageApprovalProof because the new-install workshop profile (sign-up) writes them too.</summary>
internal static partial class GarageApprovalProof
{
    public const decimal DefaultThreshold = 500m;

    /// <summary>
    /// The recommendation is SIGN in person, CODE by phone and CODE by WhatsApp, with an amount of
    /// 500.
    /// </summary>
    internal static readonly Policy Recommended = new("SIGN", "CODE", "CODE", DefaultThreshold);

    internal sealed record Policy(string InPerson, string Phone, string WhatsApp, decimal Threshold);
}
