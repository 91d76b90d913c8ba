/*
 * Part of a static partial class that supplies shared helpers for saving and converting documents.
 * FirstBranchIdAsync and DefaultDocRateAsync run on the caller's open connection and transaction,
 * so they see uncommitted rows from the same save. Each one tries a chain of sources in a fixed
 * order and stops at the first hit. Branch lookup falls through to an error result, while rate
 * lookup falls through to standard cost. The static sets group document type codes into families
 * that the rest of the class checks membership against. LineFieldPolicy is built once from the
 * user's roles, the document type and its side, and is then asked about each line field.
 */
using Microsoft.AspNetCore.Http;
using Npgsql;
using System.Net.Mail;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dapper;
using Talroria.Edge.Domain;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using Talroria.Edge.Security;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Documents (sales/purchase/stock line documents) + their workflow:
/// persist (auto-split + recompute), fetch, list/search, submit, cancel,
/// amend, convert-to-next, replace-in-place, cancel-unpaid.
///
/// </summary>
internal static partial class DocsApi
{
    /// <summary>First active branch for the company — the stamp for documents
    /// whose UI doesn't carry a branch (or whose doc type has no line-only open
    /// path). The actual branch dimension lives on gl_header / stock_ledger.
    /// When <paramref name="actor"/> is branch-restricted, only one of the
    /// user's assigned branches qualifies — so a head doc (header-only JV/PV/RV,
    /// adjustment, physical stock entry) is charged to the user's own branch,
    /// never to an arbitrary company branch. Returns <c>(null, error)</c> when
    /// the user has no assigned active branch in this company.</summary>
    /// <param name="branchCode">Optional explicit <c>branch.code</c>; when set
    /// it takes precedence over the actor/first-active fallback (a restricted
    /// actor may only pick one of their own branches) and an unknown code is a
    /// Validation 400. Always wins over an edit's preserved branch (the order
    /// screen's branch box is authoritative while the document is live).
    /// <paramref name="existingDocId"/> is the edit being saved: if its stored
    /// branch is still active it is kept — a cancelled document's branch must
    /// never be re-pointed at another branch during its cancellation run.
    /// Resolution order: explicit code → existing (editing) doc's branch →
    /// actor-restricted → first active.</param>
    private static async Task<(Guid? BranchId, IResult? Error)> FirstBranchIdAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        CancellationToken ct, TalroriaUser? actor = null, string? branchCode = null,
        Guid? existingDocId = null)
    {
        // The normalized code decides the path: when it is null, an edit may keep its stored
        // branch, and otherwise the explicit code goes straight to the branch query below.
        var code = NormalizeCodeOrNull(branchCode);
        if (code is null && existingDocId is { } keepBranch)
        {
            // The company filter and the active, not-deleted join mean that a document from
            // another company, or one whose branch has since been closed, yields null and drops
            // through to the general query.
            var own = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT b.id FROM doc d JOIN branch b ON b.id = d.branch_id
                WHERE d.id = @DocId AND d.company_id = @CompanyId AND b.is_active AND NOT b.is_deleted
                """,
                new { DocId = keepBranch, CompanyId = companyId }, transaction: tx,
                cancellationToken: ct));
            // A restricted actor whose edited document sits on a branch outside their set does not
            // get an error here. The code falls through and picks one of the actor's own branches
            // instead.
            if (own is { } ownBranch && (!BranchRestricted(actor)
                || AllowedBranchIds(actor).Contains(ownBranch)))
                return (ownBranch, null);
        }
        // One query serves both the explicit code and the fallback. The ::text cast gives a null
        // parameter a type, and the ordering makes the fallback the company's default branch as the
        // sign-in token names it (MAIN first, then by code) among the allowed ones. The allowed-set filter also applies to an explicit code, so a
        // restricted user who names another user's branch gets the "not found" error.
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT b.id
            FROM branch b
            WHERE b.company_id = @CompanyId AND b.is_active AND NOT b.is_deleted
              AND (@AllBranches OR b.id = ANY(@AllowedBranchIds))
              AND (@BranchCode::text IS NULL OR b.code = @BranchCode)
            ORDER BY (upper(b.code) = 'MAIN') DESC, b.code
            LIMIT 1
            """,
            new { CompanyId = companyId,
                  AllBranches = !BranchRestricted(actor),
                  AllowedBranchIds = AllowedBranchIds(actor),
                  BranchCode = code },
            transaction: tx, cancellationToken: ct));
        if (id is { } branchId) return (branchId, null);
        // branchCode cannot be null when code is not null. The message echoes the caller's trimmed
        // text rather than the normalized code.
        return (null, code is not null
            ? ApiErrors.Validation("branchCode '" + branchCode!.Trim() + "' not found.")
            : ApiErrors.Validation("no active branch is assigned to this user."));
    }

    /// <summary>Best matching price-list rate: the document's price list when
    /// one is chosen, else on the sales side the company's default SALES price
    /// list in the document's own currency, else the item standard cost. Qty
    /// tier is exclusive, the chosen unit's rate outranks an all-units rate,
    /// then the deepest tier, then the newest snapshot; no matching rate falls
    /// back quietly.</summary>
    private static async Task<decimal> DefaultDocRateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? priceListId,
        ItemRow item, Guid uomId, decimal qty, bool salesSide, string docCurrency,
        CancellationToken ct)
    {
        // Example for qty 50 with the chosen unit: an all-units rate of 10 at min_qty 0, a unit
        // rate of 12 at min_qty 0, and an all-units rate of 8 at min_qty 100. The 8 is excluded
        // because 100 > 50, and 12 beats 10 on unit. At qty 150 the result is still 12, because
        // unit outranks tier. A NULL valid_from counts as always valid but sorts after dated rows
        // in the same tier.
        if (priceListId is { } plId)
        {
            var rate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                """
                SELECT r.rate
                FROM price_list_rate r
                WHERE r.price_list_id = @PriceListId AND r.item_id = @ItemId AND NOT r.is_deleted
                  AND (r.uom_id IS NULL OR r.uom_id = @UomId)
                  AND (r.valid_from IS NULL OR r.valid_from <= talroria_local_today(@CompanyId))
                  AND r.min_qty <= @Qty
                ORDER BY CASE WHEN r.uom_id = @UomId THEN 0 ELSE 1 END,
                         r.min_qty DESC, r.valid_from DESC NULLS LAST
                LIMIT 1
                """,
                new { PriceListId = plId, ItemId = item.Id, UomId = uomId,
                      Qty = qty, CompanyId = companyId },
                transaction: tx, cancellationToken: ct));
            // If the chosen list has no matching row, this is not an error: the sales side still
            // tries the default sales list, and the purchase side goes to standard cost.
            if (rate is { } r) return r;
        }
        if (salesSide) return await DefaultSalesRateAsync(
            conn, tx, companyId, item, uomId, qty, docCurrency, ct);
        // Only purchase-side and other non-sales documents without a matching list rate reach
        // here. Cost is passed through MoneyMath.Round4, so the returned rate never carries more
        // precision than that rounding keeps.
        return MoneyMath.Round4(item.StandardCost);
    }

    /// <summary>No price list on the document: default to the company's SALES
    /// price list in the document currency.</summary>
    private static async Task<decimal> DefaultSalesRateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        ItemRow item, Guid uomId, decimal qty, string docCurrency,
        CancellationToken ct)
    {
        // The list's currency is uppercased but @DocCurrency is compared as passed, so callers
        // must supply an uppercase code. Otherwise no row matches and standard cost is returned.
        // If several default sales lists share a currency, rows from all of them compete under the
        // same ordering.
        var rate = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            """
            SELECT r.rate
            FROM price_list_rate r
            JOIN price_list pl ON pl.id = r.price_list_id
            WHERE pl.company_id = @CompanyId AND pl.kind = 'SALES' AND pl.is_default
              AND pl.is_active AND NOT pl.is_deleted AND UPPER(pl.currency) = @DocCurrency
              AND r.item_id = @ItemId AND NOT r.is_deleted
              AND (r.uom_id IS NULL OR r.uom_id = @UomId)
              AND (r.valid_from IS NULL OR r.valid_from <= talroria_local_today(@CompanyId))
              AND r.min_qty <= @Qty
            ORDER BY CASE WHEN r.uom_id = @UomId THEN 0 ELSE 1 END,
                     r.min_qty DESC, r.valid_from DESC NULLS LAST
            LIMIT 1
            """,
            new { CompanyId = companyId, ItemId = item.Id, UomId = uomId,
                  Qty = qty, DocCurrency = docCurrency },
            transaction: tx, cancellationToken: ct));
        // A missing rate and a rate stored on no qualifying row are treated the same way: both
        // fall back to standard cost.
        return rate ?? MoneyMath.Round4(item.StandardCost);
    }
    private static readonly HashSet<string> VoucherDocTypes = new(StringComparer.Ordinal) { "RV", "PV" };
    private static readonly HashSet<string> JournalDocTypes = new(StringComparer.Ordinal) { "JV", "EXP", "CN" };
    private static readonly HashSet<string> AdvanceDocTypes = new(StringComparer.Ordinal) { "ADR", "ADP" };
    private static readonly HashSet<string> ContraDocTypes = new(StringComparer.Ordinal) { "CONTRA" };
    private static readonly HashSet<string> InventoryDocTypes = new(StringComparer.Ordinal) { "STN", "ADJ", "MFG" };
    private static readonly HashSet<string> AssetPurchaseDocTypes = new(StringComparer.Ordinal) { "AP" };

    /// <summary>
    /// Union of every family plus five types that belong to no family set. The families are
    /// disjoint, so Distinct only guards against future overlap, and the array keeps concatenation
    /// order.
    /// </summary>
    private static readonly string[] KnownDocTypes = ItemDocTypes
        .Concat(VoucherDocTypes)
        .Concat(JournalDocTypes)
        .Concat(AdvanceDocTypes)
        .Concat(ContraDocTypes)
        .Concat(InventoryDocTypes)
        .Concat(AssetPurchaseDocTypes)
        .Concat(new[] { "POS", "LCV", "REPACK", "IMR", "WRJ" })
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// The codes in ServiceOrderDocTypes are item document types but belong to neither the sales
    /// nor the purchase side set.
    /// </summary>
    private static readonly HashSet<string> SalesSideTypes = new(StringComparer.Ordinal)
    {
        "SQ", "SO", "DN", "PFI", "SI", "SR"
    };
    private static readonly HashSet<string> PurchaseSideTypes = new(StringComparer.Ordinal)
    {
        "PO", "GRN", "PI", "PR"
    };
    private static readonly HashSet<string> ServiceOrderDocTypes = new(StringComparer.Ordinal) { "JC", "AWV" };

    /// <summary>Allowed convert-to-next targets per source document type.</summary>
    private static readonly Dictionary<string, string[]> ConvertMap = new(StringComparer.Ordinal)
    {
        ["SQ"] = new[] { "SO", "DN", "PFI", "SI" },
        ["SO"] = new[] { "DN", "SI", "PFI" },
        ["DN"] = new[] { "PFI", "SI" },
        ["PFI"] = new[] { "SI" },
        ["SI"] = new[] { "SR" },
        ["PO"] = new[] { "GRN", "PI" },
        ["GRN"] = new[] { "PI" },
        ["PI"] = new[] { "PR" },
    };

    /// <summary>
    /// Accepts 1 to 30 characters made only of digits, spaces, plus and hyphen. "+12 345-678"
    /// passes, while an empty string, letters or parentheses fail.
    /// </summary>
    private static readonly Regex DriverMobilePattern =
        new(@"^[0-9 +\-]{1,30}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches text ending in Z, ±hh, ±hhmm or ±hh:mm. "10:00+05:30" and "10:00Z" match, while
    /// "10:00" has no sign and does not.
    /// </summary>
    private static readonly Regex ExplicitOffsetPattern =
        new(@"(Z|z|[+-]\d{2}(:?\d{2})?)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A plain array, so membership checks on it are linear scans with default (ordinal) string
    /// equality.
    /// </summary>
    private static readonly string[] AfterTaxDiscountDocTypes =
        { "SQ", "SO", "PFI", "SI", "SR", "PO", "PI", "PR" };

    /// <summary>
    /// Non-nullable strings default to empty so they are not null when no column maps onto them.
    /// </summary>
    private sealed class PdfHeadRow
    {
        public Guid? BranchId { get; set; }
        public string? Source { get; set; }
        public string? Reason { get; set; }
        public string DocNo { get; set; } = "";
        public string Type { get; set; } = "";
    }

    private sealed class ConvertDiscountRow
    {
        public decimal Before { get; set; }
        public decimal After { get; set; }
        /// <summary>
        /// Defaults to 2 decimals when the query supplies no value for it.
        /// </summary>
        public int Decimals { get; set; } = 2;
    }

    /// <summary>Role-based field policies applied to document lines: a field is
    /// blocked when a policy for this form hides it or makes it read-only for
    /// one of the user's roles, or masks it for everyone.</summary>
    private sealed class LineFieldPolicy
    {
        /// <summary>
        /// Materialized once at construction so that Blocks can scan the list repeatedly without
        /// re-enumerating the caller's sequence.
        /// </summary>
        private readonly List<SecurityFieldPolicyDto> _policies;
        private readonly HashSet<string> _roles;
        private readonly string _docType;
        private readonly bool _purchaseSide;

        public LineFieldPolicy(IEnumerable<SecurityFieldPolicyDto> policies, IEnumerable<string> roles,
            string docType, bool purchaseSide)
        {
            _policies = policies.Select(p => p.Normalized()).ToList();
            // Roles are trimmed and uppercased, blanks are dropped, and the set compares
            // case-insensitively, so " admin " and "ADMIN" are the same role.
            _roles = roles.Select(NormalizeRole).Where(r => r.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _docType = docType;
            _purchaseSide = purchaseSide;
        }

        /// <summary>
        /// A masked policy blocks everyone only when it lists no hide roles and no read-only roles.
        /// Once any roles are listed, only those roles, or a wildcard, trigger the block. Example:
        /// Mask with ReadOnlyForRoles ["CLERK"] does not block a user whose only role is SALES.
        /// </summary>
        public bool Blocks(string field) =>
            _policies.Any(p =>
                FormMatches(p.FormKey) && FieldMatches(p.FieldPath, field)
                && (RoleMatches(p.HideForRoles) || RoleMatches(p.ReadOnlyForRoles)
                    || (p.Mask && (p.HideForRoles?.Count ?? 0) == 0
                        && (p.ReadOnlyForRoles?.Count ?? 0) == 0)));

        private bool FormMatches(string? formKey)
        {
            var form = NormalizeRole(formKey);
            // _docType is compared with == against the uppercased key, so it must already be
            // uppercase to match. DOC, DOCUMENT and ALL apply to every document type.
            if (form == _docType || form is "DOC" or "DOCUMENT" or "ALL") return true;
            // The sales keys apply to any document not flagged as purchase side, and the purchase
            // keys apply only when the flag is set.
            if (!_purchaseSide && form is "SALES" or "SALES_DOC" or "SALES_DOCUMENT") return true;
            return _purchaseSide && form is "PURCHASE" or "PURCHASE_DOC" or "PURCHASE_DOCUMENT";
        }

        /// <summary>
        /// "*" or "ALL" in a role list matches any user, including one who has no roles at all.
        /// </summary>
        private bool RoleMatches(IEnumerable<string>? roles) =>
            roles is not null
            && roles.Select(NormalizeRole).Where(r => r.Length > 0)
                .Any(r => r is "*" or "ALL" || _roles.Contains(r));

        /// <summary>
        /// Example: the path "lines[].Unit_Rate" normalizes to "unitrate", and the field "rate" has
        /// the alias "unitRate", which normalizes to the same value, so the policy matches.
        /// </summary>
        private static bool FieldMatches(string? fieldPath, string field)
        {
            var wanted = NormalizeFieldPath(fieldPath);
            // A policy with a blank field path blocks nothing rather than every field.
            if (wanted.Length == 0) return false;
            var names = Aliases.TryGetValue(field, out var aliases) ? aliases : new[] { field };
            return names.Select(NormalizeFieldPath).Any(alias => alias == wanted);
        }

        private static string NormalizeRole(string? value) => (value ?? "").Trim().ToUpperInvariant();

        private static string NormalizeFieldPath(string? value)
        {
            var path = (value ?? "").Trim();
            // Only the first matching prefix is removed because of the break, so "lines.line.rate"
            // becomes "line.rate" before characters are filtered, which gives "linerate".
            foreach (var prefix in new[] { "lines[].", "line[].", "lines.", "line." })
            {
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    path = path[prefix.Length..];
                    break;
                }
            }
            // Dropping every non-letter-or-digit character makes "unit_rate", "Unit-Rate" and
            // "unitRate" compare equal.
            return new string(path.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Has no policies, so Blocks always returns false.
        /// </summary>
        public static readonly LineFieldPolicy Empty =
            new(new List<SecurityFieldPolicyDto>(), Array.Empty<string>(), "", false);

        /// <summary>
        /// Keys are the field names callers pass to Blocks, and lookup ignores case. A field
        /// without an entry matches only its own normalized name. Aliases can reach beyond the key,
        /// so a policy on "rack" blocks "loc".
        /// </summary>
        private static readonly Dictionary<string, string[]> Aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["rate"] = new[] { "rate", "unitRate", "price", "sellingRate", "purchaseRate" },
            ["directTotal"] = new[] { "directTotal", "enterTotal", "enteredTotal", "lineAmountEntry" },
            ["desc"] = new[] { "desc", "description", "itemDescription", "lineDescription", "name" },
            ["disc"] = new[] { "disc", "discount", "discPct", "discountPct", "discountPercentage" },
            ["tax"] = new[] { "tax", "taxCode", "taxId", "vatCode" },
            ["unit"] = new[] { "unit", "uom", "uomCode" },
            ["loc"] = new[] { "loc", "location", "warehouse", "warehouseCode", "rack", "rackCode", "whRack" },
            ["serials"] = new[] { "serials", "serialNos", "imei", "serialImei" },
            ["return"] = new[] { "return", "returnReason", "returnReasonCode", "returnAction" },
        };
    }

    private sealed partial record ServiceOrderContext(
        Guid? AssetId,
        Guid? ServiceOrderId,
        Guid? JobPartyId,
        Guid? JobSalesmanId,
        Guid? JobBranchId,
        string? JobCurrency,
        decimal? JobFxRate,
        JsonObject? HeaderExtra,
        bool SynthesizeDiagnosisLine,
        bool ClearJobLink = false);
}
