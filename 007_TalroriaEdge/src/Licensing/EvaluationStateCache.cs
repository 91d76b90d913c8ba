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
}

public enum EvaluationPhase
{
    Running,
    Expired,
    NotEligible,
}
