using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Durable evidence that this machine was licensed: a `.lastgood` copy of the last
/// verified licence beside the configured path, and the trial's permanent licensed flag.
/// </summary>
public static class EvaluationWitnesses
{
    /// <summary>Path of the `.lastgood` copy for a licence path.</summary>
    public static string LastGoodPath(string licensePath) => licensePath + ".lastgood";

    /// <summary>True when the `.lastgood` copy or the configured file exists. On an I/O
    /// error the answer is true: an unmeasurable prior never turns into a fresh trial.</summary>
    public static bool PriorLicenceEvidence(string? licensePath, string? configPath)
    {
        try
        {
            // Either path alone counts as evidence; both blank gives false.
            return (!string.IsNullOrWhiteSpace(licensePath) && File.Exists(LastGoodPath(licensePath)))
                || (!string.IsNullOrWhiteSpace(configPath) && File.Exists(configPath));
        }
        catch (Exception)
        {
            // Any I/O error answers true, so a failure to check never yields a fresh trial.
            return true;
        }
    }

    /// <summary>
    /// Best-effort copy of the licence to its `.lastgood` path, then marks the trial as
    /// licensed. Failures are logged, never fatal.
    /// </summary>
    public static void RememberLicence(string licensePath, ClockAnchor anchor, ILogger? log, EvaluationTrial? trial = null)
    {
        try
        {
            // A missing licence file keeps any older lastgood copy but still marks the trial
            // licensed below.
            if (File.Exists(licensePath))
                File.Copy(licensePath, LastGoodPath(licensePath), overwrite: true);
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "Could not keep a lastgood copy of the licence");
        }
        // Permanent evaluation closure: a later downgrade cannot re-enter the trial.
        try { (trial ?? new EvaluationTrial(anchor, null, log)).MarkLicensed(); }
        catch (Exception ex) { log?.LogWarning(ex, "Could not record the licensed flag"); }
    }
}
