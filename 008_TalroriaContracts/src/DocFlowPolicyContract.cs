/*
 * Defines the stored document-flow policy and turns raw, possibly hand-edited input into a
 * canonical form. Normalized rebuilds the policy: it passes enumerated switches through OneOf
 * against the allowed lists and clamps percentages and counts. It also drops keys that are not
 * known step or doc-type ids and filters overrides by scope and code. IsDefault and Validate both
 * work on a normalized copy, so they can be called on unnormalized data. Validate then hands that
 * copy to DocFlowResolver, first with no override context and then once per override, and collects
 * readable messages.
 */
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// The document-flow policy, stored under settings key <c>docflow.policy</c>.
/// Switches are set per step, per doc type and globally, and an override can set
/// them for a party, a party type or a branch. null / blank means "unset".
/// </summary>
public sealed record DocFlowPolicyDto
{
    public const string SettingKey  = "docflow.policy";
    public const int    CurrentVersion = 1;
    public const string Wildcard    = "*";
    /// <summary>
    /// Normalized applies this cap with Take before skipping null or invalid entries, so invalid
    /// overrides among the first 500 still use up places, and anything past the 500th is discarded
    /// even if valid.
    /// </summary>
    public const int    MaxOverrides = 500;

    /// The 15 links, "SrcKind>DstKind" (src = FROM). The key "*" stands for any step.
    public static readonly IReadOnlyList<string> StepIds = new[] {
        "SQ>SO", "SQ>DN", "SQ>PFI", "SQ>SI",
        "SO>DN", "SO>PFI", "SO>SI", "DN>PFI", "DN>SI",
        "PO>GRN", "PO>PI", "GRN>PI",
        "SI>SR", "PI>PR", "SI>DN" };

    /// The 6 document types a doc type / expiry / match switch belongs to. The key
    /// may also be "*".
    public static readonly IReadOnlyList<string> DocTypeIds = new[] { "SQ", "SO", "DN", "GRN", "PO", "PI" };

    /// <summary>
    /// An override is kept only if its scope matches one of these after trimming and upper-casing;
    /// Validate treats any scope other than PARTY and PARTY_TYPE as a branch.
    /// </summary>
    public static readonly IReadOnlyList<string> Scopes = new[] { "PARTY", "PARTY_TYPE", "BRANCH" };

    /// <summary>
    /// These allowed-value lists are matched by OneOf, and the stored string is the list entry
    /// itself, so input such as " optional " is saved as OPTIONAL.
    /// </summary>
    public static readonly IReadOnlyList<string> Modes = new[] { "OFF", "OPTIONAL", "REQUIRED" };
    public static readonly IReadOnlyList<string> Partials = new[] { "ANY", "FULL_LINE", "FULL_DOCUMENT" };
    public static readonly IReadOnlyList<string> Actions = new[] { "BLOCK", "WARN", "APPROVAL" };
    public static readonly IReadOnlyList<string> PriceOnPulls = new[] { "SOURCE", "REFRESH" };
    public static readonly IReadOnlyList<string> PriceEdits = new[] { "FREE", "PERMISSION", "LOCKED" };
    public static readonly IReadOnlyList<string> Directions = new[] { "UP", "DOWN", "BOTH" };
    public static readonly IReadOnlyList<string> DiscountEdits = new[] { "FREE", "LOCKED" };
    public static readonly IReadOnlyList<string> Serials = new[] { "COPY", "NONE" };
    public static readonly IReadOnlyList<string> Uoms = new[] { "ANY", "SAME" };
    public static readonly IReadOnlyList<string> WindowFroms = new[] { "INVOICE_DATE", "DELIVERY_DATE" };
    public static readonly IReadOnlyList<string> CloseAutos = new[] { "ON_FULL", "MANUAL_ONLY", "AFTER_DAYS" };
    public static readonly IReadOnlyList<string> Backorders = new[] { "LEAVE_OPEN", "ASK", "CLOSE_REMAINDER" };
    public static readonly IReadOnlyList<string> LockSources = new[] { "OFF", "AFTER_FIRST_PULL" };
    public static readonly IReadOnlyList<string> Expiries = new[] { "OFF", "WARN", "BLOCK" };
    public static readonly IReadOnlyList<string> MatchModes = new[] { "NONE", "TWO_WAY", "THREE_WAY" };
    public static readonly IReadOnlyList<string> Reservations = new[] { "NONE", "WARN", "BLOCK" };
    public static readonly IReadOnlyList<string> SkipActions = new[] { "BLOCK", "APPROVAL" };
    public static readonly IReadOnlyList<string> BouncedPdcs = new[] { "OFF", "WARN", "BLOCK" };
    public static readonly IReadOnlyList<string> SalesMoves = new[] { "DELIVERY", "INVOICE" };
    public static readonly IReadOnlyList<string> PurchaseMoves = new[] { "RECEIPT", "INVOICE" };

    /// <summary>
    /// Normalized resets this to CurrentVersion whatever the input held.
    /// </summary>
    public int V { get; init; } = CurrentVersion;

    /// A label; blank or longer than 32 characters becomes CUSTOM on normalising.
    public string Profile { get; init; } = "STANDARD";

    /// The master switch.
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Normalized trims and upper-cases these keys, and the rebuilt map compares them ordinally, so
    /// lookups must use the canonical ids.
    /// </summary>
    public Dictionary<string, DocFlowStepDto> Steps { get; init; } = new();
    public Dictionary<string, DocFlowDocTypeDto> DocTypes { get; init; } = new();
    public DocFlowGlobalDto Global { get; init; } = new();
    public List<DocFlowOverrideDto> Overrides { get; init; } = new();

    /// <summary>
    /// Each read builds a fresh instance with its own empty collections, so callers share nothing
    /// through it.
    /// </summary>
    public static DocFlowPolicyDto Defaults => new();

    // ---- normalise: known keys only, clamp ranges

    private static string? OneOf(string? v, IReadOnlyList<string> allowed)
    {
        // Null becomes empty, which matches no list entry, so missing and unrecognised values both
        // come back null, meaning unset; for example "warn " returns WARN and "WARNING" returns
        // null.
        var u = (v ?? "").Trim().ToUpperInvariant();
        foreach (var a in allowed) if (a == u) return a;
        return null;
    }

    /// <summary>
    /// Percentages are clamped rather than rejected: 150 becomes 100 and -5 becomes 0, while null
    /// stays unset.
    /// </summary>
    private static decimal? Pct(decimal? v) => v is null ? null : Math.Clamp(v.Value, 0m, 100m);
    /// <summary>
    /// NonNeg keeps 0 but turns -1 into null; Positive also turns 0 into null, so a count of 0
    /// documents or splits reads as unset.
    /// </summary>
    private static int? NonNeg(int? v) => v is null || v < 0 ? null : v;
    private static int? Positive(int? v) => v is null || v < 1 ? null : v;

    internal static DocFlowStepDto NormalizeStep(DocFlowStepDto s)
    {
        // A JSON null in a dictionary value arrives as null despite the non-nullable type; it is
        // replaced by an empty step so the key survives as a normalized entry.
        s ??= new DocFlowStepDto();
        // The with expression copies the record, so the caller's instance is not modified; members
        // not listed here carry over unchanged.
        return s with
        {
            Mode = OneOf(s.Mode, Modes),
            Partial = OneOf(s.Partial, Partials),
            MaxDateSpreadDays = NonNeg(s.MaxDateSpreadDays),
            MaxDocuments = Positive(s.MaxDocuments),
            MaxSplitsPerLine = Positive(s.MaxSplitsPerLine),
            QtyTolerancePct = Pct(s.QtyTolerancePct),
            QtyHardCapPct = Pct(s.QtyHardCapPct),
            QtyBeyondAction = OneOf(s.QtyBeyondAction, Actions),
            PriceOnPull = OneOf(s.PriceOnPull, PriceOnPulls),
            PriceEdit = OneOf(s.PriceEdit, PriceEdits),
            PriceVariancePct = Pct(s.PriceVariancePct),
            PriceVarianceDirection = OneOf(s.PriceVarianceDirection, Directions),
            PriceBeyondAction = OneOf(s.PriceBeyondAction, Actions),
            DiscountEdit = OneOf(s.DiscountEdit, DiscountEdits),
            DiscountVariancePct = Pct(s.DiscountVariancePct),
            DiscountBeyondAction = OneOf(s.DiscountBeyondAction, Actions),
            SkipAction = OneOf(s.SkipAction, SkipActions),
            CarrySerial = OneOf(s.CarrySerial, Serials),
            Uom = OneOf(s.Uom, Uoms),
            WindowDays = NonNeg(s.WindowDays),
            WindowFrom = OneOf(s.WindowFrom, WindowFroms),
            WindowBeyondAction = OneOf(s.WindowBeyondAction, Actions),
        };
    }

    /// <summary>
    /// Same pattern as NormalizeStep for per-document-type switches; a CloseAfterDays of 0 is kept
    /// here and only rejected by Validate when AFTER_DAYS applies.
    /// </summary>
    internal static DocFlowDocTypeDto NormalizeDocType(DocFlowDocTypeDto d)
    {
        d ??= new DocFlowDocTypeDto();
        return d with
        {
            CloseAuto = OneOf(d.CloseAuto, CloseAutos),
            CloseAfterDays = NonNeg(d.CloseAfterDays),
            Backorder = OneOf(d.Backorder, Backorders),
            LockSource = OneOf(d.LockSource, LockSources),
            Expiry = OneOf(d.Expiry, Expiries),
            MatchMode = OneOf(d.MatchMode, MatchModes),
            MatchQtyTolerancePct = Pct(d.MatchQtyTolerancePct),
            MatchPriceTolerancePct = Pct(d.MatchPriceTolerancePct),
            MatchBeyondAction = OneOf(d.MatchBeyondAction, Actions),
        };
    }

    /// <summary>
    /// Normalized also calls this on an override's Global, so a null there becomes a new normalized
    /// instance rather than staying null.
    /// </summary>
    internal static DocFlowGlobalDto NormalizeGlobal(DocFlowGlobalDto g)
    {
        g ??= new DocFlowGlobalDto();
        return g with
        {
            DraftReservation = OneOf(g.DraftReservation, Reservations),
            CreditBouncedPdc = OneOf(g.CreditBouncedPdc, BouncedPdcs),
            StockSalesMovesOn = OneOf(g.StockSalesMovesOn, SalesMoves),
            StockPurchaseMovesOn = OneOf(g.StockPurchaseMovesOn, PurchaseMoves),
        };
    }

    // Unknown keys are dropped here.
    private static Dictionary<string, DocFlowStepDto> NormalizeSteps(Dictionary<string, DocFlowStepDto>? src)
    {
        // The ordinal comparer pairs with the upper-casing below: input keys "so>si" and "SO>SI"
        // collapse to one, and the later-enumerated entry replaces the earlier.
        var outp = new Dictionary<string, DocFlowStepDto>(StringComparer.Ordinal);
        if (src is null) return outp;
        foreach (var kv in src)
        {
            var k = (kv.Key ?? "").Trim().ToUpperInvariant();
            // Only surrounding whitespace is removed, so "SO > SI" with inner spaces matches no
            // step id and is dropped.
            if (k == Wildcard || StepIds.Contains(k)) outp[k] = NormalizeStep(kv.Value);
        }
        return outp;
    }

    private static Dictionary<string, DocFlowDocTypeDto> NormalizeDocTypes(Dictionary<string, DocFlowDocTypeDto>? src)
    {
        var outp = new Dictionary<string, DocFlowDocTypeDto>(StringComparer.Ordinal);
        if (src is null) return outp;
        foreach (var kv in src)
        {
            var k = (kv.Key ?? "").Trim().ToUpperInvariant();
            // Same filtering as for steps, against the six doc-type ids or the wildcard.
            if (k == Wildcard || DocTypeIds.Contains(k)) outp[k] = NormalizeDocType(kv.Value);
        }
        return outp;
    }

    public DocFlowPolicyDto Normalized()
    {
        var overrides = new List<DocFlowOverrideDto>();
        // A null Overrides list is treated as empty.
        foreach (var o in (Overrides ?? new List<DocFlowOverrideDto>()).Take(MaxOverrides))
        {
            if (o is null) continue;
            var scope = OneOf(o.Scope, Scopes);
            var code = (o.Code ?? "").Trim();
            // Overrides with an unknown scope or a blank code are skipped whole, including any
            // settings they carry.
            if (scope is null || code.Length == 0) continue;
            if (scope == "PARTY_TYPE")
            {
                // The only party types are CASH and CREDIT.
                code = code.ToUpperInvariant();
                // Only PARTY_TYPE codes are upper-cased; PARTY and BRANCH codes keep their case
                // after trimming, so "b01" and "B01" remain separate entries.
                if (code != "CASH" && code != "CREDIT") continue;
            }
            overrides.Add(new DocFlowOverrideDto
            {
                Scope = scope,
                Code = code,
                Steps = NormalizeSteps(o.Steps),
                DocTypes = NormalizeDocTypes(o.DocTypes),
                Global = NormalizeGlobal(o.Global),
            });
        }

        var prof = (Profile ?? "").Trim().ToUpperInvariant();
        // For example a 40-character name or pure whitespace becomes CUSTOM, while " lean "
        // becomes LEAN.
        if (prof.Length is 0 or > 32) prof = "CUSTOM";
        // Enabled is copied as is; steps, doc types, global and overrides are rebuilt, so the
        // result shares none of these top-level collections with this instance.
        return new DocFlowPolicyDto
        {
            V = CurrentVersion,
            Profile = prof,
            Enabled = Enabled,
            Steps = NormalizeSteps(Steps),
            DocTypes = NormalizeDocTypes(DocTypes),
            Global = NormalizeGlobal(Global),
            Overrides = overrides,
        };
    }

    /// <summary>
    /// JsonIgnore keeps this computed property out of the serialized policy.
    /// </summary>
    [JsonIgnore]
    public bool IsDefault
    {
        get
        {
            var n = Normalized();
            // Profile and Enabled are not compared, so a disabled policy or a renamed profile
            // still counts as default when no switch or override is set; empty step and doc-type
            // maps pass the All checks trivially.
            return n.Overrides.Count == 0
                   && n.Global == new DocFlowGlobalDto()
                   && n.Steps.Values.All(s => s == new DocFlowStepDto())
                   && n.DocTypes.Values.All(d => d == new DocFlowDocTypeDto());
        }
    }

    /// Save-time sanity check: the policy alone, then once per party/type/branch override.
    public IReadOnlyList<string> Validate()
    {
        // Working on the normalized copy means unknown strings and negative day counts are already
        // null before any check runs.
        var n = Normalized();
        var messages = new List<string>();

        void Check(DocFlowResolver r, string who)
        {
            foreach (var kind in DocTypeIds)
            {
                var d = r.DocType(kind);
                // CloseAfterDays is the inherited effective value: when no layer sets it (a
                // negative has already been turned into null) the resolver gives 0, which fails
                // here, as does a stored 0; only a positive day count passes.
                if (d is not null && d.CloseAuto == "AFTER_DAYS" && d.CloseAfterDays <= 0)
                    messages.Add(who + DocFlowResolver.TypeName(kind) +
                                 " is set to close automatically after some days, but the number of days is empty.");
            }
        }

        // The empty prefix marks messages about the base policy; override messages are prefixed
        // with "For <code>: ".
        Check(new DocFlowResolver(n, null, null, null), "");   // global alone
        foreach (var o in n.Overrides)
        {
            // Each override's code goes into the constructor position for its scope; since
            // Normalized kept only the three known scopes, the fallback arm covers BRANCH.
            var r = o.Scope switch
            {
                "PARTY" => new DocFlowResolver(n, o.Code, null, null),
                "PARTY_TYPE" => new DocFlowResolver(n, null, o.Code, null),
                _ => new DocFlowResolver(n, null, null, o.Code),
            };
            Check(r, "For " + o.Code + ": ");
        }

        // Distinct removes repeats, such as two overrides with the same code that report the same
        // missing day count.
        return messages.Distinct().ToList();
    }
}

/// An override for a party, a party type or a branch.
public sealed record DocFlowOverrideDto
{
    public string Scope { get; init; } = "";           // PARTY PARTY_TYPE BRANCH
    public string Code { get; init; } = "";            // customer/vendor id · CASH/CREDIT · branch code
    /// <summary>
    /// Normalized replaces a null map with an empty one and filters its keys like the top-level
    /// maps.
    /// </summary>
    public Dictionary<string, DocFlowStepDto>? Steps { get; init; }     // keys are step ids or "*"
    public Dictionary<string, DocFlowDocTypeDto>? DocTypes { get; init; } // keys are doc-type ids or "*"
    public DocFlowGlobalDto? Global { get; init; }
};
