/*
 * Turns an entitlements object into a Snapshot for the API, choosing the case by its runtime type.
 * Agent-backed entitlements, including an authentic agent inside a development fallback, are
 * described from their LicenseInfo by FromAgent, which passes the reason text through Clean.
 */
using Talroria.Contracts;
using Talroria.Edge.Licensing;

namespace Talroria.Edge.Api;

public static class LicenceStatus
{
    public sealed record Snapshot(
        string Source,
        bool Licensed,
        string? ReasonCode,
        string? Reason,
        DateTimeOffset? GraceEndsAt)
    {
        public EvaluationInfo? Evaluation { get; init; }
    }

    public static Snapshot Describe(IEntitlements ent) => ent switch
    {
        LicenseAgent a => FromAgent(a.Info),
        DevFallbackEntitlements d => d.Agent.IsAuthentic ? FromAgent(d.Agent.Info)
            : new Snapshot("development", true, "DEVELOPMENT", "development licence (no licence file)", null),
        LockedEntitlements => new Snapshot("none", false, "NOT_ACTIVATED", "no licence is installed on this computer", null),
        DevEntitlements => new Snapshot("development", true, "DEVELOPMENT", "development licence (no licence file)", null),
        _ => new Snapshot("other", ent.State != LicenseState.Invalid, null, null, null)
    };

    private static Snapshot FromAgent(LicenseInfo info)
    {
        // Evaluation info takes precedence over any contract data, and such a snapshot always
        // reports Licensed as false.
        if (info.Evaluation is { } ev)
        {
            var code = info.Failure == "EvaluationExpired" ? "EVALUATION_EXPIRED"
                : info.State == LicenseState.Invalid_ClockSuspect || info.Failure == "ClockRollback" ? "CLOCK_SUSPECT"
                : "EVALUATION";
            return new Snapshot("evaluation", false, code, Clean(info.Reason), null) { Evaluation = ev };
        }
        // An ExpiresAt of DateOnly.MinValue counts as no contract, and the snapshot's Licensed
        // value follows this check rather than State.
        var hasContract = info.ExpiresAt > DateOnly.MinValue;
        var reasonCode = info.State switch
        {
            LicenseState.Licensed => null!,
            LicenseState.Grace => "GRACE",
            LicenseState.Invalid_ClockSuspect => "CLOCK_SUSPECT",
            _ => hasContract && (info.Reason ?? "").StartsWith("license expired", StringComparison.OrdinalIgnoreCase)
                ? "EXPIRED" : "INVALID_LICENCE"
        };
        return new Snapshot("file", hasContract, reasonCode, Clean(info.Reason), info.GraceEndsAt);
    }

    // Only "label: <path-like tail>" is stripped, so an ordinary reason with a colon is kept.
    internal static string? Clean(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return null;
        var i = reason.IndexOf(": ", StringComparison.Ordinal);
        // Requiring i > 0 keeps a reason that starts with ": ". For example "cannot read:
        // C:\lic\a.lic" becomes "cannot read", while "bad key: wrong length" is returned whole.
        if (i > 0)
        {
            var tail = reason[(i + 2)..];
            if (tail.Contains('\\') || tail.Contains('/')) return reason[..i];
        }
        return reason;
    }
}
