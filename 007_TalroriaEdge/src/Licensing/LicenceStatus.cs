using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

/// <summary>
/// One normalised answer to "what is the state of this PC's licence?", shared by
/// /api/v1/license/status and the /license/status page. Before this existed each endpoint computed
/// the answer itself and they disagreed - the page reported no licence at all on an evaluation PC.
/// </summary>
public static class LicenceStatus
{
    public sealed record Snapshot(
        string Source,
        bool Licensed,
        string License,
        string? ReasonCode,
        string? Reason,
        DateTimeOffset? GraceEndsAt,
        EvaluationInfo? Evaluation);

    public static Snapshot Describe(IEntitlements ent)
    {
        switch (ent)
        {
            case EvaluationEntitlements evaluation when evaluation.Adopted is { } agent:
                return FromAgent(agent);
            case EvaluationEntitlements evaluation:
                var info = evaluation.Info();
                var license = evaluation.Kind == EvaluationStateKind.Evaluation ? "Evaluation" : evaluation.State.ToString();
                var source = evaluation.Kind == EvaluationStateKind.NoLicence ? "none" : "evaluation";
                return new Snapshot(source, false, license, evaluation.ReasonCode, evaluation.Reason, null, info);
            case LicenseAgent file:
                return FromAgent(file);
            case DevEntitlements:
                return new Snapshot("development", false, ent.State.ToString(), "DEVELOPMENT",
                    "Developer fallback: every feature is unlocked and no licence is installed.", null, null);
            default:
                return new Snapshot("none", false, ent.State.ToString(), "NOT_ACTIVATED",
                    "No licence is installed on this PC. Activate your licence in Settings > License.", null, null);
        }
    }

    /// <summary>The single place that says what "Licensed" means for a licence from a file, so /status and the
    /// activation result cannot disagree again.</summary>
    private static Snapshot FromAgent(LicenseAgent agent)
    {
        var info = agent.Info;
        var edition = info.State != LicenseState.Invalid || info.ExpiresAt != default;
        return new Snapshot("file", edition, info.State.ToString(),
            info.State switch
            {
                LicenseState.Active => null,
                LicenseState.GraceExpired => "GRACE",
                LicenseState.ClockSuspect => "CLOCK_SUSPECT",
                _ => info.ExpiresAt != default ? "EXPIRED" : "INVALID_LICENCE"
            },
            info.Reason, info.GraceEndsAt, null);
    }
}
