using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Built-in <see cref="IEntitlements"/> for the self-serve evaluation: "everything, for 14
/// days, then read-only". While the trial is `NotEligible` the mode stays `NoLicence`.
///
/// Once a <see cref="LicenseAgent"/> is adopted, the agent decides entitlements from that
/// moment and the evaluation is closed for good. Until then Has/Cap/InUse are the
/// evaluation's.
/// </summary>
public sealed class EvaluationEntitlements : IEntitlements
{
    public const string ExpiredMessage = "Your 14-day evaluation has ended - register at licensing.example to get a licence, then activate it in Settings > License";

    /// <summary>Entitlements granted while evaluating: every feature except the Pack* ones,
    /// with Print kept.</summary>
    public static readonly IReadOnlySet<Feature> EvaluationFeatures = Enum
        .GetValues<Feature>()
        .Where(f => f == Feature.Print || !f.ToString().StartsWith("Pack", StringComparison.Ordinal))
        .ToHashSet();

    /// <summary>Evaluation caps (companies=3, workers=3, kiosk_apps=2).</summary>
    public static readonly IReadOnlyDictionary<Limit, int> EvaluationCaps = new Dictionary<Limit, int>
    {
        [Limit.Companies] = 3,
        [Limit.Seats] = 1,
        [Limit.KioskApps] = 2,
        [Limit.Workers] = 3,
        [Limit.PrintQueues] = 1,
        [Limit.OrgChartDepth] = 3,
        [Limit.OutputLocations] = 1,
    };

    private static readonly TimeSpan Tolerance = TimeSpan.FromHours(24);

    // Every read and write of _resolution/_anchorSeen/_adopted and the sample fields below
    // goes through this one lock, so a ticker sample and the read handlers can never
    // interleave into an impossible state.
    readonly object _gate = new();
    readonly EvaluationTrial _trial;
    readonly ClockAnchor _anchor;
    readonly ISeatCounter? _seats;
    readonly Func<DateTimeOffset> _utcNow;
    readonly ILogger? _log;

    EvaluationResolution _resolution;
    DateTimeOffset _anchorSeen;
    DateTimeOffset _lastTickWall;
    long _lastTickStamp;
    LicenseAgent? _adopted;

    public EvaluationEntitlements(
        EvaluationTrial trial,
        ClockAnchor anchor,
        ISeatCounter? seats = null,
        Func<DateTimeOffset>? utcNow = null,
        ILogger? logger = null)
    {
        _trial = trial;
        _anchor = anchor;
        _seats = seats;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _log = logger;
        // NotEligible until the first Tick resolves the trial, so reads before it see NoLicence.
        _resolution = new EvaluationResolution(EvaluationPhase.NotEligible, null, null, _utcNow());
        // One immediate sample so the state is known from the start.
        Tick(null);
    }

    /// <summary>The trial state machine.</summary>
    public EvaluationTrial Trial => _trial;

    /// <summary>The persisted high-water clock witness.</summary>
    public ClockAnchor Anchor => _anchor;

    /// <summary>The adopted licence agent; null while evaluating.</summary>
    public LicenseAgent? Adopted
    {
        get { lock (_gate) return _adopted; }
    }

    /// <summary>
    /// One sample: advance the durable clock witness, then resolve the trial. When the wall
    /// clock is behind the witness, the witness is advanced by the monotonic time elapsed
    /// since the previous sample instead. <paramref name="elapsedOverride"/> replaces that
    /// elapsed time (test seam; production passes null).
    /// </summary>
    public void Tick(TimeSpan? elapsedOverride = null)
    {
        try
        {
            lock (_gate)
            {
                DateTimeOffset now = _utcNow();
                long stamp = Stopwatch.GetTimestamp();
                DateTimeOffset? anchor = _anchor.Read();
                // When the wall clock is behind the anchor, the anchor is moved forward by real
                // elapsed time, never set to the earlier wall time.
                if (anchor is { } floor && now < floor)
                {
                    // Backward wall skew: advance by the monotonic elapsed time.
                    TimeSpan elapsed = elapsedOverride ?? (_lastTickStamp == 0
                        ? TimeSpan.Zero
                        : Stopwatch.GetElapsedTime(_lastTickStamp, stamp));
                    if (elapsed > TimeSpan.Zero)
                        _anchor.Advance(floor + elapsed);
                }
                else
                    _anchor.Advance(now);

                _lastTickStamp = stamp;
                _lastTickWall = now;
                // Read back after Advance because a failed write leaves the stored value
                // unchanged; now is the fallback when nothing is stored.
                _anchorSeen = _anchor.Read() ?? now;
                _resolution = _trial.Resolve(now);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Evaluation tick failed; keeping the previous evaluation state");
        }
    }

    /// <summary>
    /// One-way switchover: from now on the agent decides entitlements. The agent is
    /// published first, then the trial is permanently marked as licensed
    /// (EvaluationTrial.MarkLicensed), so the evaluation cannot be re-opened.
    /// </summary>
    public void Adopt(LicenseAgent agent)
    {
        // Publishing first means reads switch to the agent even if marking the trial then fails.
        lock (_gate) _adopted = agent;
        // Outside the lock.
        _trial.MarkLicensed();
        _log?.LogInformation("A licence was activated; the built-in evaluation is over");
    }

    /// <summary>
    /// The sampled state for non-adopted reads, taken under one lock acquisition. A clock
    /// reading more than 24h below the anchor witness is ClockSuspect.
    /// </summary>
    /// <remarks>
    /// `effective = max(anchorSeen, now)` — a backward clock between ticks falls back to
    /// the sampled confirmed floor. An expiry that has already happened answers Expired
    /// without waiting for the next tick.
    /// </remarks>
    private (EvaluationStateKind Kind, EvaluationResolution Resolution, DateTimeOffset Effective, DateTimeOffset Now) Snapshot()
    {
        EvaluationResolution resolution;
        DateTimeOffset anchorSeen;
        lock (_gate) { resolution = _resolution; anchorSeen = _anchorSeen; }
        DateTimeOffset now = _utcNow();
        // Taking the later of the two means a clock set back between ticks cannot push expiry
        // later.
        DateTimeOffset effective = anchorSeen > now ? anchorSeen : now;

        if (resolution.Phase == EvaluationPhase.NotEligible)
            return (EvaluationStateKind.NoLicence, resolution, effective, now);
        // Expiry is checked before the clock-suspect test, so an ended trial reads Expired even
        // with a rolled-back clock.
        if (resolution.EndsAt is { } ends && effective >= ends)
            return (EvaluationStateKind.Expired, resolution, effective, now);
        // Example: anchor seen at day 10 noon and now day 9 11:00 is ClockSuspect; now day 9 13:00
        // is Running.
        return (now < anchorSeen - Tolerance ? EvaluationStateKind.ClockSuspect : EvaluationStateKind.Running,
            resolution, effective, now);
    }

    /// <summary>Maps an evaluation mode onto a licence state.</summary>
    static LicenseState ToLicenseState(EvaluationStateKind kind) => kind switch
    {
        EvaluationStateKind.Running => LicenseState.Valid,
        EvaluationStateKind.ClockSuspect => LicenseState.ClockRollback,
        _ => LicenseState.GracePeriod,
    };

    /// <summary>
    /// An adopted agent always reports Running here, whatever its own state.
    /// </summary>
    public EvaluationStateKind Kind => Adopted is null ? Snapshot().Kind : EvaluationStateKind.Running;

    /// <summary>
    /// Expired and NoLicence both map to GracePeriod.
    /// </summary>
    public LicenseState State => Adopted is { } agent ? agent.State : ToLicenseState(Snapshot().Kind);

    public bool Has(Feature f) => Adopted is { } agent
        ? agent.Has(f)
        : Snapshot().Kind != EvaluationStateKind.NoLicence && EvaluationFeatures.Contains(f);

    public int Cap(Limit l)
    {
        if (Adopted is { } agent) return agent.Cap(l);
        // No licence: one seat and one company, nothing else.
        if (Snapshot().Kind == EvaluationStateKind.NoLicence)
            return l is Limit.Seats or Limit.Companies ? 1 : 0;
        return EvaluationCaps.TryGetValue(l, out int cap) ? cap : 0;
    }

    // While evaluating, the in-use count comes from the seat counter; 0 without one.
    public int InUse(Limit l)
    {
        if (Adopted is { } agent) return agent.InUse(l);
        return _seats?.InUse(l) ?? 0;
    }
    public DateOnly ExpiresAt
    {
        get
        {
            if (Adopted is { } agent) return agent.ExpiresAt;
            var snapshot = Snapshot();
            // With no end date the current UTC day is reported.
            return DateOnly.FromDateTime((snapshot.Resolution.EndsAt
                ?? snapshot.Now).UtcDateTime);
        }
    }

    /// <summary>Started/EndsAt/DaysLeft for the Settings/License countdown card.
    /// Null once a licence agent is adopted, or while there is no running trial.</summary>
    public EvaluationInfo? Info()
    {
        if (Adopted is not null) return null;
        var snapshot = Snapshot();
        if (snapshot.Kind == EvaluationStateKind.NoLicence
            || snapshot.Resolution.StartedAt is not { } started
            || snapshot.Resolution.EndsAt is not { } ends)
            return null;
        int daysLeft = snapshot.Kind == EvaluationStateKind.Expired
            ? 0
            : (int)Math.Ceiling((ends - snapshot.Effective).TotalDays);
        return new EvaluationInfo(snapshot.Kind == EvaluationStateKind.Expired ? "Expired" : "Running",
            started, ends, Math.Clamp(daysLeft, 0, 14),
            14, "https://licensing.example/my/register");
    }

    /// <summary>Customer wording per mode — "evaluation", never "Pro".</summary>
    public string? Reason => Adopted is { } agent ? agent.Reason : Snapshot().Kind switch
    {
        EvaluationStateKind.Expired => ExpiredMessage,
        EvaluationStateKind.ClockSuspect => "The system clock is more than 24h behind the last known time; the evaluation keeps counting in real time.",
        EvaluationStateKind.NoLicence => "No licence is installed on this PC. Activate your licence in Settings > License.",
        _ => null,
    };

    /// <summary>The status code per mode; null once a licence agent is adopted.</summary>
    public string? ReasonCode => Adopted is not null ? null : Snapshot().Kind switch
    {
        EvaluationStateKind.Running => "EVALUATION",
        EvaluationStateKind.Expired => "EVALUATION_EXPIRED",
        EvaluationStateKind.ClockSuspect => "CLOCK_SUSPECT",
        _ => "INVALID_LICENCE",
    };
}
