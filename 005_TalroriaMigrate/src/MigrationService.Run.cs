using System.Diagnostics;
using System.Globalization;
using Talroria.Contracts;

namespace Talroria.Migrate;

/// <summary>
/// The two write steps of a run: the master records (the source's master plan, step by step) and the
/// document replay (the source's replay plan, item by item, posted through the Edge's document routes).
/// A dry run opens no Talroria connection: it plans, evaluates and counts, and writes nothing.
/// </summary>
public sealed partial class MigrationService
{
    private static string Stamp() => DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    /// <summary>Runs the source's master plan: creates or adopts every master record, reports the rest.</summary>
    public async Task<MastersResult> MastersAsync(bool dryRun, CancellationToken ct = default)
    {
        var lines = new List<string>();
        void Say(string s) { lines.Add(s); _log.Info(s); }
        var batch = "masters-" + Stamp();
        var problems = new Sheet("Problems", "Record", "Source id", "Name", "Problem", "Action");
        var system = Adapter.Descriptor.Id;
        var sourceName = Adapter.Descriptor.DisplayName;

        using var session = OpenSource();
        var plan = await Task.Run(session.PlanMasters, ct);
        using var talroria = dryRun ? null : _conn.CreateTalroriaClient();
        if (talroria != null) await talroria.SignInAsync(ct);
        Say(dryRun ? "MASTERS DRY RUN (nothing is written to Talroria)" : "MASTERS");

        foreach (var step in plan.Steps)
        {
            ct.ThrowIfCancellationRequested();
            switch (step)
            {
                case EnsureStep s:
                {
                    var existing = talroria != null && s.Existing != null
                        ? await ExistingAsync(talroria, s.Existing.Path, s.Existing.Keys, s.Existing.CodeProp, ct)
                        : new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                    var st = await EnsureAsync(talroria, dryRun, s.SourceTable, s.EntityType, s.Records, existing, batch, problems, ct,
                        system, sourceName, s.RetryWithoutTrn, s.AdoptOnConflict);
                    Say(Line(s.Label, st));
                    break;
                }
                case RequireCodesStep s:
                {
                    if (talroria == null) { Say($"  {s.ProblemKind}: {string.Join("/", s.Codes)} not checked on a dry run"); break; }
                    var have = await ExistingAsync(talroria, s.Lookup.Path, s.Lookup.Keys, s.Lookup.CodeProp, ct);
                    foreach (var code in s.Codes.Where(c => !have.ContainsKey(c))) problems.Add(s.ProblemKind, code, code, s.ProblemText, s.Done);
                    Say(s.Summary(s.Codes.Count(have.ContainsKey)));
                    break;
                }
                case EnsureOnceStep s:
                {
                    if (talroria == null) { Say($"  {s.ProblemName}: {s.Code} not checked on a dry run"); break; }
                    if ((await ExistingAsync(talroria, s.Lookup.Path, s.Lookup.Keys, s.Lookup.CodeProp, ct)).ContainsKey(s.Code)) break;
                    var res = await talroria.PostAsync(s.CreatePath, s.Payload, ct);
                    if (res.Ok) Say(s.CreatedLine);
                    else
                    {
                        Say(s.FailedLine + res.Message);
                        problems.Add(s.ProblemKind, s.Code, s.ProblemName, res.Message, s.ProblemAction);
                    }
                    break;
                }
                case SkipStep s:
                {
                    foreach (var r in s.Records) problems.Add(s.ProblemKind, r.SourceId, r.Name, s.Why, "Skipped (recorded in the migration map).");
                    if (talroria != null && s.Records.Count > 0)
                        await talroria.WriteMapAsync(s.Records.Select(r => new MapWrite(s.SourceTable, r.SourceId, s.EntityType, null, "SKIPPED", r.Hash, s.MapMessage)).ToList(), batch, ct);
                    if (s.SayLine != null) Say(s.SayLine);
                    break;
                }
                case NoteStep s:
                    Say(s.Line);
                    break;
            }
        }
        return new MastersResult(lines, problems, batch);
    }

    /// <summary>
    /// Replays the source documents of the chosen types in the plan's order (type, then number). A
    /// document the migration map already holds as created is not touched again; a clean one is posted
    /// (or its action sent), a rejected one goes to Migration Review, a skipped one is recorded. Stopping
    /// (cancel) keeps the finished work and returns the result with Cancelled set.
    /// </summary>
    public async Task<ReplayResult> ReplayAsync(ReplayOptions options, IProgress<ProgressInfo>? progress = null, RunControl? control = null, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var batch = "replay-" + Stamp();
        var summary = new ReplaySummary();
        var byType = new SortedDictionary<string, ReplaySummary>(StringComparer.Ordinal);
        var queue = new Sheet("Review queue", "Type", "Number", "Date", "Party", "Amount", "Reason", "What is wrong", "Proposed fix", "Source table", "Source id");
        var system = Adapter.Descriptor.Id;
        var types = Adapter.ExpandScope(options.Types);

        using var session = OpenSource();
        using var talroria = options.DryRun ? null : _conn.CreateTalroriaClient();
        var (receivable, payable, modes) = ("1200", "2100", new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        if (talroria != null)
        {
            await talroria.SignInAsync(ct);
            (receivable, payable, modes) = await TalroriaCodesAsync(talroria, ct);
        }
        var host = new ReplayHost(talroria, _log, options.DryRun, receivable, payable, modes);
        var plan = await session.PlanReplayAsync(new ReplayRequest(types, options.From, options.To, options.Limit, options.DryRun), host, ct);
        var items = plan.Items.OrderBy(i => i.TypeOrder).ThenBy(i => i.SortNo).ThenBy(i => i.SortDate).ToList();

        var maps = new Dictionary<string, Dictionary<string, MapEntry>>(StringComparer.Ordinal);
        foreach (var g in items.GroupBy(i => i.SourceTable))
            maps[g.Key] = await host.LookupAsync(g.Key, g.Select(i => i.SourceId), ct);
        if (plan.Hooks != null) await plan.Hooks.PreloadAsync(maps, host, ct);

        void Count(string type, Action<ReplaySummary> change)
        {
            change(summary);
            if (!byType.TryGetValue(type, out var t)) byType[type] = t = new ReplaySummary();
            change(t);
        }
        foreach (var item in items) Count(item.Type, s => s.Source++);

        var pending = new List<MapWrite>();
        async Task Flush(bool all, CancellationToken token)
        {
            if (talroria == null || pending.Count == 0 || (!all && pending.Count < 100)) return;
            await talroria.WriteMapAsync(pending.ToList(), batch, token);
            pending.Clear();
        }

        // A rejected document (or one Talroria refused) goes to Migration Review with its reasons.
        async Task Queue(ReplayEval e, string? reason, string? text)
        {
            var code = reason ?? e.PrimaryCode;
            Count(e.Type, s =>
            {
                s.Queued++;
                s.QueuedByReason[code] = s.QueuedByReason.GetValueOrDefault(code) + 1;
                var year = e.Date?.Year ?? 0;
                s.QueuedByYear[year] = s.QueuedByYear.GetValueOrDefault(year) + 1;
            });
            queue.Add(e.Type, e.Number, e.Date, e.PartyName, e.Amount, code, text ?? string.Join(" ", e.Issues.Select(i => i.Text)), e.ProposedNote ?? "", e.SourceTable, e.SourceId);
            if (talroria == null) return;
            var r = await talroria.IntakeAsync(ExceptionItem(system, e, batch, $"{system}:{e.SourceTable}:{e.SourceId}:{e.Hash}", reason, text), ct);
            Stop(r);
            if (!r.Ok) throw new InvalidOperationException("Talroria refused a Migration Review item: " + r.Message);
            pending.Add(new MapWrite(e.SourceTable, e.SourceId, e.TalroriaDocType, null, "REJECTED", e.Hash, code));
        }

        // Sign-in, permission and licence answers stop the run: no later document could pass them.
        static void Stop(ApiResult r)
        {
            if (r.Status is 401 or 402 or 403)
                throw new InvalidOperationException($"Talroria refused the migration (HTTP {r.Status}): {r.Message}");
        }
        static string Refusal(ApiResult r) => r.Code.Length > 0 ? r.Code : "TALRORIA_REFUSED";

        // A clean document: its action, or its request posted (clamped first where it settles bills),
        // then the bill-discount follow-up journal against the document just created.
        async Task Apply(TalroriaClient client, ReplayEval e)
        {
            if (e.ActionPath != null)
            {
                var a = await client.PostAsync(e.ActionPath, e.ActionBody, ct);
                Stop(a);
                if (!a.Ok) { await Queue(e, Refusal(a), a.Message); return; }
                Count(e.Type, s => s.Created++);
                pending.Add(new MapWrite(e.SourceTable, e.SourceId, e.TalroriaDocType, Guid.TryParse(S(a.Body?["id"]), out var aid) ? aid : null, "CREATED", e.Hash, null));
                return;
            }
            var req = e.Request!;
            if (e.ClampAllocations && req.Allocations is { Count: > 0 } allocations)
            {
                var outstanding = new Dictionary<Guid, decimal>();
                foreach (var id in allocations.Select(x => x.DocId).Distinct())
                {
                    var d = await client.GetAsync("docs/" + id, ct);
                    if (d.Ok) outstanding[id] = D(d.Body?["outstanding"]);
                }
                req = ClampToOutstanding(req, outstanding, out var changed, AllocationTolerance);
                if (changed) e.Notes.Add("An allocation was cut to what is still outstanding on its bill (rounding).");
            }
            var res = await client.PostAsync("docs/" + e.TalroriaDocType + "/submit", req, ct);
            Stop(res);
            if (!res.Ok) { await Queue(e, Refusal(res), res.Message); return; }
            Guid? docId = Guid.TryParse(S(res.Body?["docId"]), out var created) ? created : null;
            Count(e.Type, s => s.Created++);
            pending.Add(new MapWrite(e.SourceTable, e.SourceId, e.TalroriaDocType, docId, "CREATED", e.Hash, null));
            if (plan.Hooks != null) await plan.Hooks.AfterCreatedAsync(e, req, docId, host, ct);
            if (e.FollowUp == null) return;
            var followUp = docId is { } parent ? FillAllocation(e.FollowUp, parent) : e.FollowUp;
            var f = await client.PostAsync("docs/JV/submit", followUp, ct);
            Stop(f);
            if (f.Ok)
            {
                Count(e.Type, s => s.FollowUps++);
                pending.Add(new MapWrite(e.FollowUpTable!, e.SourceId, "JV", Guid.TryParse(S(f.Body?["docId"]), out var fid) ? fid : null, "CREATED", e.Hash, null));
            }
            else
            {
                var r = await client.IntakeAsync(ExceptionItem(system, e, batch, $"{system}:{e.FollowUpTable}:{e.SourceId}:{e.Hash}", "FOLLOW_UP_REFUSED",
                    "The document was created, but its bill-discount journal was refused: " + f.Message), ct);
                Stop(r);
                queue.Add(e.Type, e.Number, e.Date, e.PartyName, e.FollowUp.Lines?.Sum(l => l.Debit) ?? 0m, "FOLLOW_UP_REFUSED", f.Message, "", e.FollowUpTable ?? "", e.SourceId);
            }
        }

        var cancelled = false;
        int done = 0, worked = 0;
        try
        {
            foreach (var item in items)
            {
                if (control != null) await control.WaitIfPausedAsync(ct);
                ct.ThrowIfCancellationRequested();
                if (maps.GetValueOrDefault(item.SourceTable)?.GetValueOrDefault(item.SourceId) is { Status: "CREATED" or "UNCHANGED" })
                    Count(item.Type, s => s.AlreadyDone++);
                else
                {
                    if (options.Limit is { } limit && worked >= limit) break;
                    worked++;
                    var e = SkipEmpty(item.Evaluate());
                    Count(item.Type, s => { foreach (var i in e.Issues) s.IssueCounts[i.Code] = s.IssueCounts.GetValueOrDefault(i.Code) + 1; });
                    if (e.Disposition == Disposition.Skipped)
                    {
                        Count(item.Type, s => s.Skipped++);
                        if (talroria != null) pending.Add(new MapWrite(e.SourceTable, e.SourceId, e.TalroriaDocType, null, "SKIPPED", e.Hash, e.SkipReason));
                    }
                    else if (e.Disposition == Disposition.Rejected) await Queue(e, null, null);
                    else
                    {
                        Count(item.Type, s => { s.Clean++; if (e.Type is "SI" or "PI") s.CleanTotal += e.Amount; });
                        if (talroria != null) await Apply(talroria, e);
                        else if (e.FollowUp != null) Count(item.Type, s => s.FollowUps++);
                    }
                    await Flush(false, ct);
                }
                done++;
                progress?.Report(new ProgressInfo(item.Type, done, items.Count, summary.Created, summary.Queued, summary.Skipped, summary.AlreadyDone));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            cancelled = true;
        }
        // What was created before a stop is still recorded, so a re-run does not post it twice.
        await Flush(true, CancellationToken.None);
        return new ReplayResult(summary, queue, batch, options.DryRun, sw.Elapsed, cancelled) { ByType = byType };
    }
}
