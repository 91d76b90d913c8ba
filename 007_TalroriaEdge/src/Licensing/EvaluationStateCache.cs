/*
 * Two enums listing the evaluation states and phases used by licensing.
 */
using System.Text.Json.Serialization;

namespace Talroria.Edge.Licensing;

public enum EvaluationStateKind
{
    Running,
    ClockSuspect,
    Expired,
    NoLicence,
    /// <summary>LicenceStatus's name for a running trial.</summary>
    Evaluation = Running,
}

public enum EvaluationPhase
{
    Running,
    Expired,
    NotEligible,
    /// <summary>EvaluationTrial's names: the trial has run out, or a paid licence (or its history) keeps the
    /// trial from applying.</summary>
    Ended = Expired,
    PaidLicenceKeeps = NotEligible,
}
