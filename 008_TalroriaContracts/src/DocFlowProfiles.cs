/*
 * Holds a fixed catalogue of named document-flow presets, finds one by id, and lays a preset over
 * an existing policy. Each preset's policy is built by chaining a small builder. The builder edits
 * per-step entries, keyed by two document codes joined with ">", and per-document-type entries.
 * Build then stamps the preset id on the result. Apply takes a preset's Steps, DocTypes and Global
 * whole, keeps every other field of the current policy, and normalizes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Contracts;

public static class DocFlowProfiles
{
    public sealed record DocFlowProfile(
        string Id, string Name, string Description, DocFlowPolicyDto Patch, IReadOnlyList<string> RequiresFlag);

    /// <summary>
    /// The field keyword caches the list in the property's backing field, so the preset methods
    /// below run once, on first access. Find returns the first match in this order.
    /// </summary>
    public static IReadOnlyList<DocFlowProfile> All => field ??=
    [
        P("STANDARD", "Standard",
            "Exactly how Talroria works today. Nothing is required, nothing is restricted.",
            new DocFlowPolicyDto { Profile = "STANDARD" }),
        P("SIMPLE_SHOP", "Simple shop",
            "No delivery notes, no goods receipts, no pro-forma invoices: order, invoice, return.",
            SimpleShop()),
        P("TRADING", "Trading company",
            "Deliveries must come from an order, bills from a receipt, returns from an invoice. Prices need permission; slow orders close by themselves.",
            Trading()),
        P("DISTRIBUTOR", "Distributor",
            "Like a trading company, stricter: same branch and warehouse, 7 days apart at most, 3-way purchase matching, 14-day return window.",
            Distributor()),
        P("CONTRACTOR", "Contractor",
            "Quotation to order to invoice, no delivery notes. Prices are locked to the order; returns only against an invoice.",
            Contractor()),
        P("SERVICES", "Services",
            "Order to invoice only. Several orders of one customer can be billed together.",
            Services()),
        P("MOBILE_SHOP", "Mobile shop",
            "Phones are delivered whole and returned within 7 days with the same serial number. Receipts must come from a purchase order.",
            MobileShop()),
        P("MANUFACTURER", "Manufacturer",
            "Deliveries from orders, receipts from purchase orders, bills from receipts, 3-way matching, manager approval for exceptions.",
            Manufacturer())
    ];

    /// <summary>
    /// Ignores case and surrounding whitespace, so " trading " finds TRADING. A null id becomes an
    /// empty string, which matches no preset, and any unmatched id returns null.
    /// </summary>
    public static DocFlowProfile? Find(string id)
        => All.FirstOrDefault(p => string.Equals(p.Id, (id ?? "").Trim(),
            StringComparison.OrdinalIgnoreCase));

    /// <summary>Profili howlusynda goý; başgaça satyrlar durýar.</summary>
    public static DocFlowPolicyDto Apply(DocFlowPolicyDto current, DocFlowProfile profile)
        => (current with
        {
            Profile = profile.Id,
            Steps = new(profile.Patch.Steps),
            DocTypes = new(profile.Patch.DocTypes),
            Global = profile.Patch.Global
        }).Normalized();

    /// <summary>
    /// Concatenated with PurchaseSteps, this gives all 14 listed steps, which several presets use
    /// for PriceEdit.
    /// </summary>
    private static readonly string[] SalesSteps
        = ["SQ>SO", "SQ>DN", "SQ>PFI", "SQ>SI", "SO>DN", "SO>PFI", "SO>SI",
            "DN>PFI", "DN>SI", "SI>SR"];
    /// <summary>
    /// PurchaseSteps.Take(3) selects PO&gt;GRN, PO&gt;PI and GRN&gt;PI for quantity tolerance and
    /// leaves PI&gt;PR out. Reordering this array changes which steps get that rule.
    /// </summary>
    private static readonly string[] PurchaseSteps
        = ["PO>GRN", "PO>PI", "GRN>PI", "PI>PR"];
    /// <summary>
    /// Every sales step with DN on either side. Contractor subtracts these from SalesSteps to pick
    /// its same-location steps.
    /// </summary>
    private static readonly string[] DnSteps = ["SQ>DN", "SO>DN", "DN>PFI", "DN>SI"];
    private static readonly string[] GrnSteps = ["PO>GRN", "GRN>PI"];
    /// <summary>
    /// DN&gt;PFI is also in DnSteps, so SimpleShop sets it OFF twice with the same result.
    /// </summary>
    private static readonly string[] PfiSteps = ["SQ>PFI", "SO>PFI", "DN>PFI"];
    /// <summary>
    /// Document types that five of the presets give short-close, close-reason and reopen rules.
    /// </summary>
    private static readonly string[] Closable = ["SQ", "SO", "PO", "DN", "GRN"];

    /// <summary>
    /// Each call reads the entry already stored for a key, or a default instance if there is none,
    /// and writes back the transformed copy. Later calls therefore layer onto earlier ones, and
    /// they win where they set the same property.
    /// </summary>
    private sealed class PolicyBuilder
    {
        public readonly Dictionary<string, DocFlowStepDto> Steps = new();
        public readonly Dictionary<string, DocFlowDocTypeDto> DocTypes = new();
        /// <summary>
        /// No builder method changes Global, so presets that need one replace it with a
        /// with-expression on Build's result.
        /// </summary>
        public DocFlowGlobalDto Global = new();
        /// <summary>
        /// For example, Trading's SO&gt;DN entry gets Mode REQUIRED from Req, then MultiSource,
        /// SameBranch and PriceEdit from later calls, and ends with all four set.
        /// </summary>
        public PolicyBuilder S(IEnumerable<string> steps, Func<DocFlowStepDto, DocFlowStepDto> f)
        {
            foreach (var k in steps)
                Steps[k] = f(Steps.TryGetValue(k, out var current) ? current : new());
            return this;
        }
        public PolicyBuilder D(IEnumerable<string> types, Func<DocFlowDocTypeDto, DocFlowDocTypeDto> f)
        {
            foreach (var k in types)
                DocTypes[k] = f(DocTypes.TryGetValue(k, out var current) ? current : new());
            return this;
        }
        public DocFlowPolicyDto Build(string id) => new()
        { Profile = id, Steps = Steps, DocTypes = DocTypes, Global = Global };
    }

    /// <summary>
    /// A later Off or Req on the same key overwrites the earlier mode.
    /// </summary>
    private static PolicyBuilder Off(this PolicyBuilder b, IEnumerable<string> steps)
        => b.S(steps, s => s with { Mode = "OFF" });
    private static PolicyBuilder Req(this PolicyBuilder b, params string[] steps)
        => b.S(steps, s => s with { Mode = "REQUIRED" });

    /// <summary>
    /// Writes only the "*" entry. A true argument forces its flag on, while false keeps what the
    /// entry already holds, so Carry can turn flags on but never off.
    /// </summary>
    private static PolicyBuilder Carry(this PolicyBuilder b, bool notes = false, bool salesman = false,
        bool dimensions = false, bool serial = false)
        => b.S(["*"], s => s with
        {
            CarryNotes = notes ? true : s.CarryNotes,
            CarrySalesman = salesman ? true : s.CarrySalesman,
            CarryDimensions = dimensions ? true : s.CarryDimensions
        });

    /// <summary>
    /// Req runs first, yet required steps keep REQUIRED while they gain later rules. Global is
    /// swapped after Build, which discards the builder's default instance.
    /// </summary>
    private static DocFlowPolicyDto Trading() => new PolicyBuilder()
        .Req("SO>DN", "GRN>PI", "SI>SR")
        .S(["SO>DN", "SO>SI", "PO>GRN", "PO>PI"], s => s with { MultiSource = true })
        .S(["SO>DN", "SO>SI", "PO>GRN", "PO>PI", "DN>SI", "GRN>PI"],
            s => s with { SameBranch = true })
        .S(["PO>GRN", "PO>PI", "GRN>PI"],
            s => s with { QtyTolerancePct = 5, QtyBeyondAction = "WARN" })
        .S(SalesSteps.Concat(PurchaseSteps),
            s => s with { PriceEdit = "PERMISSION" })
        .D(["PI"], d => d with { MatchMode = "THREE_WAY", MatchQtyTolerancePct = 2,
            MatchPriceTolerancePct = 2, MatchBeyondAction = "WARN" })
        .D(Closable, d => d with { ShortCloseAllowed = true,
            CloseReasonRequired = true, ReopenAllowed = true })
        .D(["SO"], d => d with { CloseAuto = "AFTER_DAYS", CloseAfterDays = 60 })
        .S(["SI>SR"], s => s with { WindowDays = 30, WindowBeyondAction = "WARN" })
        .D(["SQ"], d => d with { Expiry = "WARN" })
        .Carry(notes: true, salesman: true)
        .Build("TRADING") with
        {
            Global = new DocFlowGlobalDto { DraftReservation = "WARN" },
        };

    /// <summary>
    /// Unlike Trading, SQ&gt;SO joins the multi-source and same-branch steps, and those steps add
    /// same warehouse with a seven-day spread. Sales quantity tolerance is 2%. PI matching and
    /// returns need approval, and SO auto-closes after 30 days.
    /// </summary>
    private static DocFlowPolicyDto Distributor() => new PolicyBuilder()
        .Req("SO>DN", "GRN>PI", "SI>SR")
        .S(["SQ>SO", "SO>DN", "SO>SI", "PO>GRN", "PO>PI"], s => s with { MultiSource = true })
        .S(["SQ>SO", "SO>DN", "SO>SI", "PO>GRN", "PO>PI", "DN>SI", "GRN>PI"],
            s => s with { SameBranch = true,SameWarehouse = true, MaxDateSpreadDays = 7 })
        .S(["SO>DN", "SO>SI", "DN>SI"],
            s => s with { QtyTolerancePct = 2, QtyBeyondAction = "WARN" })
        .S(PurchaseSteps.Take(3),
            s => s with { QtyTolerancePct = 5, QtyBeyondAction = "WARN" })
        .S(SalesSteps.Concat(PurchaseSteps),
            s => s with { PriceEdit = "PERMISSION" })
        .D(["PI"], d => d with { MatchMode = "THREE_WAY", MatchQtyTolerancePct = 2,
            MatchPriceTolerancePct = 2, MatchBeyondAction = "APPROVAL" })
        .D(Closable, d => d with { ShortCloseAllowed = true,
            CloseReasonRequired = true, ReopenAllowed = true })
        .D(["SO"], d => d with { CloseAuto = "AFTER_DAYS", CloseAfterDays = 30,
            Backorder = "LEAVE_OPEN" })
        .S(["SI>SR"], s => s with { WindowDays = 14, WindowBeyondAction = "APPROVAL" })
        .D(["SQ"], d => d with { Expiry = "WARN" })
        .Carry(notes: true, salesman: true)
        .Build("DISTRIBUTOR") with
        {
            Global = new DocFlowGlobalDto { DraftReservation = "WARN" },
        };

    /// <summary>
    /// SameLocation covers SQ&gt;SO, SQ&gt;PFI, SQ&gt;SI, SO&gt;PFI, SO&gt;SI and SI&gt;SR. The
    /// PriceEdit pass also touches PO&gt;GRN and GRN&gt;PI, which stay OFF because only PriceEdit
    /// changes.
    /// </summary>
    private static DocFlowPolicyDto Contractor() => new PolicyBuilder()
        .Off(DnSteps)
        .Off(GrnSteps)
        .Req("SQ>SO", "SI>SR")
        .S(SalesSteps.Where(s => !DnSteps.Contains(s)),
            s => s with { SameLocation = true })
        .S(["SQ>SO", "SO>SI"],
            s => s with { QtyTolerancePct = 10, QtyBeyondAction = "APPROVAL" })
        .S(["PO>PI"],
            s => s with { QtyTolerancePct = 5, QtyBeyondAction = "WARN" })
        .S(SalesSteps.Concat(PurchaseSteps),
            s => s with { PriceEdit = "LOCKED" })
        .D(Closable, d => d with { ShortCloseAllowed = true,
            CloseReasonRequired = true, ReopenAllowed = true })
        .D(["SQ"], d => d with { Expiry = "WARN" })
        .Carry(notes: true, dimensions: true)
        .Build("CONTRACTOR");

    /// <summary>
    /// Besides the OFF entries, only SO&gt;SI and the "*" entry from Carry get settings.
    /// </summary>
    private static DocFlowPolicyDto Services() => new PolicyBuilder()
        .Off(DnSteps)
        .Off(GrnSteps)
        .S(["SO>SI"], s => s with { MultiSource = true })
        .D(Closable, d => d with { ShortCloseAllowed = true,
            CloseReasonRequired = true, ReopenAllowed = true })
        .D(["SQ"], d => d with { Expiry = "WARN" })
        .Carry(notes: true, dimensions: true)
        .Build("SERVICES");

    /// <summary>
    /// CarrySerial is written straight onto the "*" entry rather than through Carry. Both PI match
    /// tolerances are zero.
    /// </summary>
    private static DocFlowPolicyDto MobileShop() => new PolicyBuilder()
        .Off(DnSteps)
        .Req("SI>SR", "PO>GRN")
        .S(["PO>GRN"],
            s => s with { MultiSource = true })
        .S(["PO>GRN", "PO>PI", "GRN>PI"],
            s => s with { SameBranch = true })
        .S(["SQ>SO", "SQ>SI", "SO>SI"],
            s => s with { Partial = "FULL_DOCUMENT" })
        .S(SalesSteps.Concat(PurchaseSteps),
            s => s with { PriceEdit = "LOCKED", Uom = "SAME" })
        .D(["PI"], d => d with { MatchMode = "TWO_WAY",
            MatchQtyTolerancePct = 0, MatchPriceTolerancePct = 0,
            MatchBeyondAction = "WARN" })
        .S(["SI>SR"], s => s with { WindowDays = 7, WindowBeyondAction = "APPROVAL",
            ReturnSerialMustMatch = true })
        .S(["*"], s => s with { CarrySerial = "COPY" })
        .Build("MOBILE_SHOP");

    /// <summary>
    /// LEAVE_OPEN backorders go to every Closable type here, whereas Distributor sets them on SO
    /// only.
    /// </summary>
    private static DocFlowPolicyDto Manufacturer() => new PolicyBuilder()
        .Req("SO>DN", "PO>GRN", "GRN>PI")
        .S(["PO>GRN", "SO>DN"], s => s with { MultiSource = true })
        .S(["PO>GRN", "SO>DN", "DN>SI", "GRN>PI"],
            s => s with { SameBranch = true })
        .S(PurchaseSteps.Take(3),
            s => s with { QtyTolerancePct = 5, QtyBeyondAction = "APPROVAL" })
        .S(SalesSteps.Concat(PurchaseSteps),
            s => s with { PriceEdit = "PERMISSION" })
        .D(["PI"], d => d with { MatchMode = "THREE_WAY", MatchQtyTolerancePct = 2,
            MatchPriceTolerancePct = 2, MatchBeyondAction = "APPROVAL" })
        .D(Closable, d => d with { ShortCloseAllowed = true,
            CloseReasonRequired = true, ReopenAllowed = true, Backorder = "LEAVE_OPEN" })
        .S(["SI>SR"], s => s with { WindowDays = 30, WindowBeyondAction = "WARN" })
        .D(["SQ"], d => d with { Expiry = "WARN" })
        .Carry(notes: true, dimensions: true)
        .Build("MANUFACTURER") with
        {
            Global = new DocFlowGlobalDto { DraftReservation = "WARN" },
        };

    /// <summary>
    /// Produces eight OFF entries: 4 + 2 + 3 keys, minus DN&gt;PFI, which DnSteps and PfiSteps
    /// share.
    /// </summary>
    private static DocFlowPolicyDto SimpleShop() =>
        new PolicyBuilder().Off(DnSteps).Off(GrnSteps).Off(PfiSteps).Build("SIMPLE_SHOP");

    private static IReadOnlyList<string> Gated(DocFlowPolicyDto p)
        => [];

    /// <summary>
    /// Every entry in All goes through here, so RequiresFlag always comes from Gated applied to
    /// that preset's own policy.
    /// </summary>
    private static DocFlowProfile P(string id, string name, string description, DocFlowPolicyDto patch)
        => new(id, name, description, patch, Gated(patch));
}
