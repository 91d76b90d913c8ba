using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private static readonly HashSet<string> ItemDocTypes = new([
        "SQ", "SO", "DN", "PFI", "SI", "SR",      // sales side
        "PO", "PI", "GRN", "PR",                  // purchase side
        "JC", "AWV",
    ], StringComparer.Ordinal);
    private static readonly HashSet<string> VoucherDocTypes = new(["RV", "PV"], StringComparer.Ordinal);
    private static readonly HashSet<string> JournalDocTypes = new(["JV", "EXP"], StringComparer.Ordinal);
    private static readonly HashSet<string> AdvanceDocTypes = new(["ADR", "ADP"], StringComparer.Ordinal);
    private static readonly HashSet<string> ContraDocTypes = new(["CONTRA"], StringComparer.Ordinal);
    private static readonly HashSet<string> InventoryDocTypes = new(["STN", "ADJ", "MFG"], StringComparer.Ordinal);
    private static readonly HashSet<string> AssetPurchaseDocTypes = new(["AP"], StringComparer.Ordinal);

    /// <summary>
    /// Every type set is spread in, plus types that belong to none of them; a type added to a set
    /// becomes known here without further change.
    /// </summary>
    private static readonly string[] KnownDocTypes =
    [
        .. ItemDocTypes,
        .. VoucherDocTypes,
        .. JournalDocTypes,
        .. AdvanceDocTypes,
        .. ContraDocTypes,
        .. InventoryDocTypes,
        .. AssetPurchaseDocTypes,
        "POS",
        "LCV",
        "REPACK",
        "IMR",
        "WRJ",
    ];

    /// <summary>
    /// These repeat the sales and purchase members of ItemDocTypes, so a new item type has to be
    /// added to both places to be treated as sales or purchase side.
    /// </summary>
    private static readonly HashSet<string> SalesSideTypes = new(["SQ", "SO", "DN", "PFI", "SI", "SR"], StringComparer.Ordinal);
    private static readonly HashSet<string> PurchaseSideTypes = new(["PO", "GRN", "PI", "PR"], StringComparer.Ordinal);
    private static readonly HashSet<string> ServiceOrderDocTypes = new(["JC", "AWV"], StringComparer.Ordinal);

    // Upward convert chain. SQ may skip directly to invoice; GRN is optional before PI.
    private static readonly Dictionary<string, string[]> ConvertMap = new(StringComparer.Ordinal)
    {
        ["SQ"] = ["SO", "DN", "PFI", "SI"],
        ["SO"] = ["DN", "SI", "PFI"],
        ["DN"] = ["PFI", "SI"],
        ["PFI"] = ["SI"],
        ["SI"] = ["SR"],
        ["PO"] = ["GRN", "PI"],
        ["GRN"] = ["PI"],
        ["PI"] = ["PR"],
    };

    /// <summary>
    /// Allows 1 to 30 characters of digits, spaces, plus and hyphen only.
    /// </summary>
    private static readonly Regex DriverMobilePattern = new("^[0-9 +\\-]{1,30}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a trailing "Z" or a "+hh", "+hhmm" or "+hh:mm" offset, used to tell whether a
    /// timestamp string already names its offset.
    /// </summary>
    private static readonly Regex ExplicitOffsetPattern = new("(Z|z|[+-]\\d{2}(:?\\d{2})?)$", RegexOptions.CultureInvariant);

    private static (ServiceOrderContext? Job, Microsoft.AspNetCore.Http.IResult? Error) ServiceOrderError(string message)
    {
        return (null, ApiErrors.Validation(message));
    }

    private static JsonArray AllocationPicksJson(IEnumerable<AdjustmentAllocation> picks, int docDecimals)
    {
        var array = new JsonArray();
        foreach (var pick in picks)
        {
            // Zero and negative picks are skipped, so the array may be empty even when picks were
            // supplied.
            if (pick.Amount <= 0m)
            {
                continue;
            }

            array.Add(JsonSerializer.SerializeToNode(
                new
                {
                    docId = pick.DocId.ToString(),
                    amount = MoneyMath.Round(pick.Amount, docDecimals),
                    account = NullIfBlank(pick.Account),
                },
                WebJson));
        }

        return array;
    }

    /// <summary>
    /// Builds the same dictionary shape as LedgerLine.
    /// </summary>
    internal static Dictionary<string, object?> LedgerEntry(string accountCode, decimal debit, decimal credit, string? narration) => new()
    {
        ["accountCode"] = accountCode,
        ["debit"] = debit,
        ["credit"] = credit,
        ["narration"] = narration,
    };

    internal static Dictionary<string, object?> LedgerLine(string accountCode, decimal debit, decimal credit, string? narration) => new()
    {
        ["accountCode"] = accountCode,
        ["debit"] = debit,
        ["credit"] = credit,
        ["narration"] = narration,
    };

    private static void SetText(string key, string? value, JsonObject node)
    {
        // Blank text leaves the key unset rather than writing an empty value.
        var text = NullIfBlank(value);
        if (text != null)
        {
            node[key] = text;
        }
    }

    private static void SetFlag(string key, bool? value, JsonObject node)
    {
        // Only true is written; false and null both leave the key absent.
        if (value == true)
        {
            node[key] = true;
        }
    }

    private static void SetAmount(string key, decimal? value, JsonObject node)
    {
        // Zero is still written, only null is omitted.
        if (value.HasValue)
        {
            node[key] = value.Value;
        }
    }

    private sealed class DirectSubmitIdempotencyRow
    {
        public Guid? DocId { get; init; }
        public string DocNo { get; init; } = "";
        public string Status { get; init; } = "";
        public string PayloadHash { get; init; } = "";
        public decimal TotalDebit { get; init; }
        public decimal TotalCredit { get; init; }
    }

    private sealed class ReplayDocState
    {
        public string DocNo { get; init; } = "";
        public string Status { get; init; } = "";
        public decimal TotalDebit { get; init; }
        public decimal TotalCredit { get; init; }
    }

    private sealed class ConvertDiscountRow
    {
        public decimal Before { get; set; }
        public decimal After { get; set; }
        /// <summary>
        /// Defaults to two decimal places when the row does not set it.
        /// </summary>
        public int Decimals { get; set; } = 2;
    }

    private sealed class GrossLineRow
    {
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public decimal DiscAmt { get; set; }
        public decimal TaxRate { get; set; }
        public bool IsRcm { get; set; }
    }

    private sealed class LineFieldPolicy
    {
        private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["rate"] = ["rate", "unitRate", "price", "sellingRate", "purchaseRate"],
            ["directTotal"] = ["directTotal", "enterTotal", "enteredTotal", "lineAmountEntry"],
            ["desc"] = ["desc", "description", "itemDescription", "lineDescription", "name"],
            ["disc"] = ["disc", "discount", "discPct", "discountPct", "discountPercentage"],
            ["tax"] = ["tax", "taxCode", "taxId", "vatCode"],
            ["unit"] = ["unit", "uom", "uomCode"],
            ["loc"] = ["loc", "location", "warehouse", "warehouseCode", "rack", "rackCode", "whRack"],
            ["serials"] = ["serials", "serialNos", "imei", "serialImei"],
            ["return"] = ["return", "returnReason", "returnReasonCode", "returnAction"],
        };

        private readonly List<SecurityFieldPolicyDto> _policies;
        private readonly HashSet<string> _roles;
        private readonly string _docType;
        private readonly bool _purchaseSide;

        /// <summary>
        /// Shared instance with no policies, so Blocks always returns false.
        /// </summary>
        public static readonly LineFieldPolicy Empty = new(
            new List<SecurityFieldPolicyDto>(),
            Array.Empty<string>(),
            "",
            false);

        public LineFieldPolicy(
            IEnumerable<SecurityFieldPolicyDto> policies,
            IEnumerable<string> roles,
            string docType,
            bool purchaseSide
        )
        {
            _policies = policies.Select(p => p.Normalized()).ToList();
            // Roles are trimmed and upper-cased so they compare with policy roles normalized the
            // same way; blank roles are dropped.
            _roles = roles.Select(NormalizeRole).Where(r => r.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _docType = docType;
            _purchaseSide = purchaseSide;
        }

        /// <summary>
        /// A field is blocked when a matching policy hides it or makes it read-only for any of the
        /// caller's roles, or when it masks the field while naming no roles at all, so a mask with
        /// an empty role list applies to everyone.
        /// </summary>
        public bool Blocks(string field) => _policies.Any(p => FormMatches(p.FormKey)
            && FieldMatches(p.FieldPath, field)
            && (RoleMatches(p.HideForRoles) || RoleMatches(p.ReadOnlyForRoles) || (p.Mask && (p.HideForRoles?.Count ?? 0) == 0 && (p.ReadOnlyForRoles?.Count ?? 0) == 0)));

        private bool FormMatches(string formKey)
        {
            var normalized = NormalizeRole(formKey);
            // A form key matches this document's own type, any generic document key, or the
            // side-wide key for sales or purchase; the side keys are exclusive, so a sales policy
            // never reaches a purchase document.
            return normalized == _docType
                || normalized is "DOC" or "DOCUMENT" or "ALL"
                || (!_purchaseSide && normalized is "SALES" or "SALES_DOC" or "SALES_DOCUMENT")
                || (_purchaseSide && normalized is "PURCHASE" or "PURCHASE_DOC" or "PURCHASE_DOCUMENT");
        }

        private bool RoleMatches(IEnumerable<string>? roles)
            => roles != null && roles.Select(NormalizeRole).Where(r => r.Length > 0)
                .Any(r => r is "*" or "ALL" || _roles.Contains(r));

        private static bool FieldMatches(string fieldPath, string field)
        {
            var wanted = NormalizeFieldPath(fieldPath);
            if (wanted.Length == 0) return false;
            // Policy paths are compared against every alias of the logical field, so a policy
            // written as "lines[].unitRate" or "price" still blocks "rate"; a field with no alias
            // entry only matches its own name.
            var aliases = Aliases.TryGetValue(field, out var values) ? values : new[] { field };
            return aliases.Select(NormalizeFieldPath).Any(alias => alias == wanted);
        }

        private static string NormalizeRole(string? value)
            => (value ?? "").Trim().ToUpperInvariant();

        private static string NormalizeFieldPath(string? value)
        {
            var path = (value ?? "").Trim();
            // Only the first matching prefix is stripped; "lines[]." is tried before "lines." so
            // the brackets are not left behind.
            foreach (var prefix in new[] { "lines[].", "line[].", "lines.", "line." })
            {
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    path = path[prefix.Length..];
                    break;
                }
            }
            // Only letters and digits survive, lower-cased, so "Return_Reason" and "returnReason"
            // compare equal; a path that normalizes to empty never matches anything.
            return new string(path.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }
    }

    private sealed record ServiceOrderContext(
        Guid? AssetId,
        Guid? ServiceOrderId,
        Guid? JobPartyId,
        Guid? JobSalesmanId,
        Guid? JobBranchId,
        string? JobCurrency,
        decimal? JobFxRate,
        JsonObject HeaderExtra,
        bool SynthesizeDiagnosisLine,
        bool ClearJobLink = false
    );

    private sealed class StoredGarageDocRow
    {
        public Guid? PartyId { get; set; }
        public Guid? AssetId { get; set; }
        public Guid? ServiceOrderId { get; set; }
        public string? Extra { get; set; }
    }

    private sealed class JobSourceLineRow
    {
        public Guid Id { get; set; }
        public string? UomCode { get; set; }
        public string? TaxCode { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
    }

    private sealed record JobSourceLine(
        string? UomCode,
        string? TaxCode,
        decimal Rate,
        decimal DiscPct
    );
}
