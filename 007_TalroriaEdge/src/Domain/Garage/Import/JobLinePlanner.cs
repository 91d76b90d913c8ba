/*
 * Plans each legacy JOB_LINE row by following its job's planned outcome from the JOB plan, so that
 * a line is created only alongside a job that is itself being created. Rows are walked in
 * line-number order, then source row order, which is the same order LinesByJob gives Build. This
 * lets the per-job cap keep the same lines on both sides. The result is sorted back into source
 * row order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Lines of a job already in the app are never extended (a cap hit on a later import would otherwise
/// split one legacy invoice into two lines with the same number — the unique index would reject it).
/// </summary>
public sealed class JobLinePlanner : IEntityPlanner
{
    public string Entity => "JOB_LINE";

    public ImportPlanResult Plan(ImportPlanInput input)
    {
        // A job key planned more than once keeps only its first planned row, so ToDictionary
        // cannot throw on a duplicate key.
        var jobPlan = input.PlannedOf("JOB").GroupBy(j => j.SourceKey, StringComparer.Ordinal)
                           .Select(g => g.First()).ToDictionary(j => j.SourceKey, StringComparer.Ordinal);
        var perJob  = new Dictionary<string, int>(StringComparer.Ordinal);
        var planned = new List<PlannedRow>();
        var seen    = new HashSet<string>(StringComparer.Ordinal);

        // Rows without a valid line number sort last, at int.MaxValue, and are rejected below.
        foreach (var r in input.RowsOf(Entity).OrderBy(r => JobPlanner.LineNoOf(r) ?? int.MaxValue).ThenBy(r => r.RowNo))
        {
            if (ImportPlanner.KeyProblem(r, seen) is { } keyProblem) { planned.Add(keyProblem); continue; }
            if (JobPlanner.LineNoOf(r) is null)
            { planned.Add(ImportPlanner.Row(r, "REJECT", "OLD_ID_REQUIRED")); continue; }

            var oldJobId = (ImportCells.Get(r.Cells, "old_job_id") ?? "").Trim();
            if (!jobPlan.TryGetValue(oldJobId, out var job))
            { planned.Add(ImportPlanner.Row(r, "REJECT", "JOB_NOT_IN_FILE")); continue; }

            // The line takes its job's outcome as its own, so an already-imported job's lines are
            // not planned again.
            if (job.Effective is "UNCHANGED" or "CHANGED_IN_OLD")
            { planned.Add(ImportPlanner.Row(r, job.Effective, job.Effective == "UNCHANGED" ? "ALREADY_IMPORTED" : "CHANGED_IN_OLD_APP")); continue; }
            if (job.Effective != "CREATE")
            { planned.Add(ImportPlanner.Row(r, "REJECT", "JOB_NOT_IMPORTED")); continue; }

            if (ImportCells.Clean(ImportCells.Get(r.Cells, "description"), 300, out _) is null)
            { planned.Add(ImportPlanner.Row(r, "SKIP", "LINE_EMPTY")); continue; }

            // Lines with empty descriptions are skipped before this count. With MaxLines at 200,
            // the 201st non-empty line of a job is skipped as LINES_TRUNCATED.
            var n = perJob.GetValueOrDefault(oldJobId);
            if (n >= JobPlanner.MaxLines)
            { planned.Add(ImportPlanner.Row(r, "SKIP", "LINES_TRUNCATED")); continue; }
            perJob[oldJobId] = n + 1;
            planned.Add(ImportPlanner.Row(r, "CREATE", "LINE_OF_JOB"));
        }
        // Output is re-sorted by RowNo because the loop ran in line-number order.
        return new ImportPlanResult(planned.OrderBy(p => p.RowNo).ToList(), []);
    }
}
