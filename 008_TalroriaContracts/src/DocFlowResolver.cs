/*
 * Resolves the effective document-flow settings for one order context by stacking matched override
 * bundles on top of a base policy. The constructor collects the overrides that match the party
 * code, the party type and the branch code, and fixes their order. Step, DocType and Global each
 * turn those matches into an ordered list of layers. For each field they take the value from the
 * first layer that defines it, or a hard-coded default if none does. Static helpers classify
 * purchase steps, list the steps that lead into a document type, and map type codes to display
 * names.
 */
namespace Talroria.Contracts;

/// <summary>
/// Client-agnostic resolver for the effective document-flow configuration.
/// Builds the effective per-step / per-doctype / global answers for an order
/// context (party / party type / branch). Matched overrides are consulted in the
/// order PARTY, PARTY_TYPE, BRANCH, then the DEFAULT policy; within each layer the
/// bundle for the step comes before the "*" wildcard bundle. The first defined
/// value wins.
///
/// Used by the management UI to SHOW the effective document-flow configuration,
/// and by any domain logic that wants to know the effective policy.
/// </summary>
public sealed class DocFlowResolver
{
    /// <summary>
    /// The base policy; a null argument is replaced by DocFlowPolicyDto.Defaults so later lookups
    /// always have a policy to read.
    /// </summary>
    private readonly DocFlowPolicyDto _p;
    /// <summary>
    /// Matched overrides, kept in precedence order: every PARTY match, then every PARTY_TYPE match,
    /// then every BRANCH match. Within one scope they keep the order of the policy's Overrides
    /// list.
    /// </summary>
    private readonly List<DocFlowOverrideDto> _matched = new();

    /// <summary>
    /// The order of the three Match calls is the precedence order; swapping them changes which
    /// override wins. A null or blank code simply contributes no layers for that scope.
    /// </summary>
    public DocFlowResolver(DocFlowPolicyDto policy, string? partyCode, string? partyType, string? branchCode)
    {
        _p = policy ?? DocFlowPolicyDto.Defaults;
        Match("PARTY", partyCode);
        Match("PARTY_TYPE", partyType);
        Match("BRANCH", branchCode);
    }

    /// <summary>
    /// Scope is compared exactly and case-sensitively. Code is compared ignoring case after
    /// trimming only the incoming value, so " c001 " matches an override coded "C001". Several
    /// overrides with the same scope and code are all added, in list order.
    /// </summary>
    private void Match(string scope, string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        foreach (var b in _p.Overrides)
            if (b.Scope == scope && string.Equals(b.Code, code.Trim(), StringComparison.OrdinalIgnoreCase))
                _matched.Add(b);
    }

    /// <summary>
    /// Passed straight through from the policy; Step, DocType and Global do not consult it.
    /// </summary>
    public bool Enabled => _p.Enabled;

    /// <summary>True when an override matched this context (the client can badge "override").</summary>
    public bool HasOverrides => _matched.Count > 0;

    /// <summary>
    /// For each matched override, the exact step bundle is yielded before its "*" bundle, and all
    /// overrides come before the base policy. So a party's wildcard outranks a branch's exact
    /// bundle. Example: a party "*" with Mode=STRICT and a branch "DN&gt;SI" with Mode=OFF resolve
    /// DN&gt;SI to STRICT.
    /// </summary>
    private IEnumerable<DocFlowStepDto> StepLayers(string step)
    {
        // Layers most-specific first: each matched override's per-step bundle and its wildcard.
        foreach (var o in _matched)
            if (o.Steps != null)
            {
                if (o.Steps.TryGetValue(step, out var os)) yield return os;
                if (o.Steps.TryGetValue("*", out var ow)) yield return ow;
            }
        if (_p.Steps.TryGetValue(step, out var d)) yield return d;
        if (_p.Steps.TryGetValue("*", out var w)) yield return w;
    }

    /// <summary>
    /// Same layering as StepLayers, applied to per-doctype bundles: override exact, then override
    /// "*", then policy exact, then policy "*".
    /// </summary>
    private IEnumerable<DocFlowDocTypeDto> DocTypeLayers(string docType)
    {
        foreach (var o in _matched)
            if (o.DocTypes != null)
            {
                if (o.DocTypes.TryGetValue(docType, out var od)) yield return od;
                if (o.DocTypes.TryGetValue("*", out var ow)) yield return ow;
            }
        if (_p.DocTypes.TryGetValue(docType, out var d)) yield return d;
        if (_p.DocTypes.TryGetValue("*", out var w)) yield return w;
    }

    // First defined wins; else the fallback.
    private static T Pick<T>(IEnumerable<DocFlowStepDto> layers, Func<DocFlowStepDto, T?> get, T dflt) where T : struct
    {
        // Only null counts as undefined; an explicit false or 0 in an earlier layer stops the
        // search and beats a true or non-zero value further down.
        foreach (var l in layers)
        {
            var v = get(l);
            if (v != null) return v.Value;
        }
        return dflt;
    }
    /// <summary>
    /// String counterpart of Pick: the first non-null string is returned as-is, otherwise the
    /// default.
    /// </summary>
    private static string PickS(IEnumerable<DocFlowStepDto> layers, Func<DocFlowStepDto, string?> get, string dflt)
    {
        foreach (var l in layers)
        {
            var v = get(l);
            if (v != null) return v;
        }
        return dflt;
    }
    /// <summary>
    /// Unlike Pick, it has no default and returns null when no layer defines the field. This leaves
    /// limits such as MaxDocuments or WindowDays unset rather than forcing a value.
    /// </summary>
    private static T? PickN<T>(IEnumerable<DocFlowStepDto> layers, Func<DocFlowStepDto, T?> get) where T : struct
    {
        foreach (var l in layers)
        {
            var v = get(l);
            if (v != null) return v.Value;
        }
        return null;
    }

    /// <summary>
    /// Exact, case-sensitive match on four step ids; Step uses it to choose the default
    /// price-variance direction.
    /// </summary>
    public static bool IsPurchaseStep(string step) =>
        step == "PO>GRN"
        || step == "PO>PI"
        || step == "GRN>PI"
        || step == "PI>PR";

    /// <summary>Ids of every step ending in <c>&gt;target</c>.</summary>
    public static IReadOnlyList<string> StepsInto(string target) =>
        DocFlowPolicyDto.StepIds.Where(s => s.EndsWith(">" + target, StringComparison.Ordinal)).ToList();

    /// <summary>DocType wire code to the owner-facing name.</summary>
    public static string TypeName(string t) => t switch
    {
        "SQ" => "Quotation",
        "SO" => "Sales Order",
        "DN" => "Delivery Note",
        "PFI" => "Pro-forma Invoice",
        "SI" => "Sales Invoice",
        "SR" => "Sales Return",
        "PO" => "Purchase Order",
        "GRN" => "Goods Receipt",
        "PI" => "Purchase Invoice",
        "PR" => "Purchase Return",
        _ => t,
    };

    /// <summary>
    /// The layers are materialised once because every Pick call enumerates them again; the iterator
    /// alone would repeat the dictionary lookups for each field. Some defaults depend on the step:
    /// Mode defaults to OFF only for "SI&gt;DN" and OPTIONAL otherwise, and MultiSource defaults to
    /// true only for "DN&gt;SI" and "GRN&gt;PI".
    /// </summary>
    public DocFlowStepEffective Step(string step)
    {
        var layers = StepLayers(step).ToList();
        bool purchase = IsPurchaseStep(step);

        string mode = PickS(layers, x => x.Mode, step == "SI>DN" ? "OFF" : "OPTIONAL");
        bool ms = Pick(layers, x => x.MultiSource, step is "DN>SI" or "GRN>PI");
        bool mt = Pick(layers, x => x.MixedSourceTypes, false);
        bool sb = Pick(layers, x => x.SameBranch, false);
        bool sw = Pick(layers, x => x.SameWarehouse, false);
        bool st = Pick(layers, x => x.SameTerms, false);
        bool sp = Pick(layers, x => x.SamePriceList, false);
        bool ssm = Pick(layers, x => x.SameSalesman, false);
        bool sl = Pick(layers, x => x.SameLocation, false);
        int? ds = PickN(layers, x => x.MaxDateSpreadDays);
        int? md = PickN(layers, x => x.MaxDocuments);
        string partial = PickS(layers, x => x.Partial, "ANY");
        int? msp = PickN(layers, x => x.MaxSplitsPerLine);
        decimal qt = Pick(layers, x => x.QtyTolerancePct, 0m);
        string qa = PickS(layers, x => x.QtyBeyondAction, "BLOCK");
        decimal? qh = PickN(layers, x => x.QtyHardCapPct);
        // Price variance direction defaults to UP for purchase steps, BOTH otherwise.
        string pop = PickS(layers, x => x.PriceOnPull, "SOURCE");
        string pe = PickS(layers, x => x.PriceEdit, "FREE");
        decimal? pv = PickN(layers, x => x.PriceVariancePct);
        bool cl = Pick(layers, x => x.CarryLpo, true);
        bool cloc = Pick(layers, x => x.CarryLocation, true);
        bool cn = Pick(layers, x => x.CarryNotes, false);
        bool ct = Pick(layers, x => x.CarryTerms, false);
        bool cs = Pick(layers, x => x.CarrySalesman, false);
        bool cd = Pick(layers, x => x.CarryDimensions, false);
        bool cm = Pick(layers, x => x.CarryManualRef, true);
        bool cdd = Pick(layers, x => x.CarryDocDiscount, true);
        string cser = PickS(layers, x => x.CarrySerial, "COPY");
        bool cbe = Pick(layers, x => x.CarryBatchExpiry, true);
        string uom = PickS(layers, x => x.Uom, "ANY");
        bool sr = Pick(layers, x => x.ReturnSerialMustMatch, false);
        int? wd = PickN(layers, x => x.WindowDays);
        bool rr = Pick(layers, x => x.ReasonRequiredWhenLinked, false);
        string sa = PickS(layers, x => x.SkipAction, "BLOCK");
        bool el = Pick(layers, x => x.EveryLineSourced, false);
        // The arguments are positional and must follow the record's parameter order. The inline
        // PickS/PickN calls fill the slots between the price-variance percentage and CarryLpo, and
        // between WindowDays and ReasonRequiredWhenLinked.
        return new DocFlowStepEffective(step, mode, ms, mt, sb, sw, st, sp, ssm, sl, ds, md, partial, msp, qt, qa, qh, pop, pe, pv,
            PickS(layers, x => x.PriceVarianceDirection, purchase ? "UP" : "BOTH"),
            PickS(layers, x => x.PriceBeyondAction, "WARN"),
            PickS(layers, x => x.DiscountEdit, "FREE"),
            PickN(layers, x => x.DiscountVariancePct),
            PickS(layers, x => x.DiscountBeyondAction, "WARN"), cl, cloc, cn,
            ct, cs, cd, cm, cdd, cser, cbe, uom, sr, wd,
            PickS(layers, x => x.WindowFrom, "INVOICE_DATE"),
            PickS(layers, x => x.WindowBeyondAction, "WARN"),
            rr, sa, el);
    }

    /// <summary>
    /// Doctype-layer versions of Pick and PickS with the same rule: the first non-null value wins,
    /// else the default.
    /// </summary>
    private static T PickD<T>(IEnumerable<DocFlowDocTypeDto> layers, Func<DocFlowDocTypeDto, T?> get, T dflt) where T : struct
    {
        foreach (var l in layers) { var v = get(l); if (v != null) return v.Value; }
        return dflt;
    }
    private static string PickDS(IEnumerable<DocFlowDocTypeDto> layers, Func<DocFlowDocTypeDto, string?> get, string dflt)
    {
        foreach (var l in layers) { var v = get(l); if (v != null) return v; }
        return dflt;
    }

    /// <summary>
    /// When no layer defines them, documents close automatically ON_FULL, require a close reason,
    /// cannot be reopened and allow a direct purchase invoice.
    /// </summary>
    public DocFlowDocTypeEffective DocType(string docType)
    {
        var layers = DocTypeLayers(docType).ToList();
        return new DocFlowDocTypeEffective(
            docType,
            PickDS(layers, x => x.CloseAuto, "ON_FULL"),
            PickD(layers, x => x.CloseAfterDays, 0),
            PickD(layers, x => x.ShortCloseAllowed, false),
            PickD(layers, x => x.CloseReasonRequired, true),
            PickD(layers, x => x.ReopenAllowed, false),
            PickDS(layers, x => x.Backorder, "LEAVE_OPEN"),
            PickDS(layers, x => x.LockSource, "OFF"),
            PickDS(layers, x => x.Expiry, "OFF"),
            PickDS(layers, x => x.MatchMode, "NONE"),
            PickD(layers, x => x.MatchQtyTolerancePct, 0m),
            PickD(layers, x => x.MatchPriceTolerancePct, 0m),
            PickDS(layers, x => x.MatchBeyondAction, "WARN"),
            PickD(layers, x => x.DirectPiAllowed, true));
    }

    /// <summary>
    /// Unlike Step and DocType there is no wildcard here: each matched override contributes at most
    /// its single Global object.
    /// </summary>
    public DocFlowGlobalEffective Global()
    {
        // Cross-cutting toggles: the global object layers default->overrides, so the first non-null across (override-over-default) wins.
        var layers = _matched.Select(o => o.Global).Where(g => g != null).Select(g => g!).Append(_p.Global ?? new DocFlowGlobalDto()).ToList();
        // The layers are the matched overrides' non-null Global objects in precedence order, with
        // the policy's Global last. A null policy Global is replaced by an empty DocFlowGlobalDto,
        // which is expected to define nothing so each field's default applies.
        return new DocFlowGlobalEffective(
            PickGS(g => g.DraftReservation, "NONE"),
            PickG(g => g.CrossBranchPull, true),
            PickG(g => g.CreditAtOrder, true),
            PickG(g => g.CreditAtDelivery, true),
            PickG(g => g.CreditAtInvoice, true),
            PickG(g => g.CreditSkipWhenSourceChecked, false),
            PickG(g => g.CreditPdcInExposure, false),
            PickGS(g => g.CreditBouncedPdc, "OFF"),
            PickGS(g => g.StockSalesMovesOn, "DELIVERY"),
            PickGS(g => g.StockPurchaseMovesOn, "RECEIPT"));

        // These local functions read the captured layers list built above, so they only work
        // inside Global after that list exists.
        bool PickG(Func<DocFlowGlobalDto, bool?> get, bool dflt)
        {
            foreach (var l in layers) { var v = get(l); if (v != null) return v.Value; }
            return dflt;
        }
        string PickGS(Func<DocFlowGlobalDto, string?> get, string dflt)
        {
            foreach (var l in layers) { var v = get(l); if (v != null) return v; }
            return dflt;
        }
    }
}
