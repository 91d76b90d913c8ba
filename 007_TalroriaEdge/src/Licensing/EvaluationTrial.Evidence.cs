namespace Talroria.Edge.Licensing;

public sealed partial class EvaluationTrial
{
    /// <summary>Date-free evidence is a SECONDARY, fallback check: a lookup
    /// failure must degrade to the safer behaviour (unlocked), never turn into
    /// a plant lockout.</summary>
    private bool SafeEvidence()
    {
        try { return _priorLicenceEvidence(); }
        catch (Exception) { return true; }
    }
}
