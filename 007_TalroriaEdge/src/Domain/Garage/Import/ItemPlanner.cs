using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Item masters — stocked parts and service lines, one planner per entity.
/// A row is matched to an existing item by code, flagged for a decision on a
/// same-name hit, and a code repeated in the sheet merges into the row that
/// first created it.
/// </summary>
public sealed class ItemPlanner(string entity) : IEntityPlanner
{
    public string Entity { get; } = entity;
    private bool IsService => Entity == "SERVICE";

    /// <summary>
    /// Garage eXpro's item_type. The report prints "NON STOCK ITEM"; the file
    /// stores NON-STOCK-ITEM. Both are non-stock. Anything else is a stocked
    /// part — including a blank, because the safe guess for a value we don't
    /// recognise is "stocked", the same stance as the product screen's own
    /// "stocked unless the badge is there".
    /// </summary>
    public static string ItemTypeOf(string? text)
    {
        // Hyphens become spaces first, so NON-STOCK-ITEM and "NON STOCK ITEM" compare equal; e.g.
        // " non-stock " gives "NON STOCK", hence SERVICE.
        var t = (text ?? "").Trim().ToUpperInvariant().Replace("-", " ", StringComparison.Ordinal);
        return t is "SERVICE" or "NON STOCK ITEM" or "NONSTOCK ITEM" or "NON STOCK" ? "SERVICE" : "STOCK";
    }

    /// <summary>
    /// On the SERVICE entity every row is a service whatever its item_type cell says.
    /// </summary>
    public string TypeOf(IReadOnlyDictionary<string, string> cells) =>
        IsService ? "SERVICE" : ItemTypeOf(ImportCells.Get(cells, "item_type"));

    public string? CodeOf(StagedRow s, out bool truncated)
    {
        var code = ImportCells.Clean(ImportCells.Get(s.Cells, "code"), 40, out truncated)?.ToUpperInvariant();
        // Rows whose source key starts with "?row" carry no real anchor, so no code is invented
        // and the row is rejected for lacking one.
        if (code is null && IsService && !s.SourceKey.StartsWith("?row", StringComparison.Ordinal))
        {
            // A service row without a code gets a deterministic one derived
            // from the row's anchor.
            code = ("SVC-" + s.SourceKey.Trim()).ToUpperInvariant();
        }
        return code;
    }

    public ImportPlanResult Plan(ImportPlanInput input)
    {
        var planned = new List<PlannedRow>();
        var keyed = new HashSet<string>(StringComparer.Ordinal);
        // Codes compare trimmed and upper-cased; when existing items collide on a code, the first
        // one listed is the one matched.
        var existing = input.Items
            .GroupBy(i => i.Code.Trim().ToUpperInvariant(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var firstOwner = new Dictionary<string, int>(StringComparer.Ordinal);
        // Names that reduce to an empty key are left out so blank names never match each other.
        var byName = input.Items.Select(i => (k: NameKey.Of(i.Name), i)).Where(x => x.k.Length > 0).GroupBy(x => x.k)
            .ToDictionary(g => g.Key, g => g.First().i, StringComparer.Ordinal);

        foreach (var staged in input.RowsOf(Entity).OrderBy(r => r.RowNo))
        {
            // Key problems are reported before code or name, so a bad key hides every other
            // reason.
            if (ImportPlanner.KeyProblem(staged, keyed) is { } bad) { planned.Add(bad); continue; }

            var code = CodeOf(staged, out var cut);
            if (code is null) { planned.Add(ImportPlanner.Row(staged, "REJECT", "CODE_REQUIRED")); continue; }

            var name = ImportCells.Clean(ImportCells.Get(staged.Cells, "name"), 200, out var nameCut);
            if (name is null) { planned.Add(ImportPlanner.Row(staged, "REJECT", "NAME_REQUIRED")); continue; }

            // Only an explicit false skips; a blank or unreadable is_active keeps the row.
            if (!IsService && ImportCells.ParseBool(ImportCells.Get(staged.Cells, "is_active")) == false)
            { planned.Add(ImportPlanner.Row(staged, "SKIP", "INACTIVE_IN_OLD_APP")); continue; }

            // Warnings are gathered before the map check so a row kept from an earlier run still
            // shows them.
            var warnings = Warnings(staged.Cells, cut | nameCut);

            if (ImportPlanner.MapHit(input, staged, Entity, "item", staged.ContentHash) is { } kept)
            { planned.Add(kept with { Warnings = warnings }); continue; }

            var type = TypeOf(staged.Cells);

            PlannedRow decided;
            // An existing item's code wins over an earlier row in this sheet, so two rows sharing
            // an existing code both link rather than merge.
            if (existing.TryGetValue(code, out var hit))
            {
                decided = Compatible(hit.ItemType, type)
                    ? ImportPlanner.Row(staged, "LINK", "MATCH_CODE", warnings, null, "item", hit.Id, "CODE")
                    : ImportPlanner.Row(staged, "NEEDS_DECISION", "TYPE_DIFFERS", warnings, null, "item", hit.Id, "CODE");
            }
            else if (firstOwner.TryGetValue(code, out var owner))
            {
                // Only a row that was decided CREATE becomes an owner, so a code first seen on a
                // rejected or linked row does not attract merges.
                decided = ImportPlanner.Row(staged, "MERGE", "CODE_SAME_ITEM", warnings, mergeRowNo: owner, basis: "CODE");
            }
            else if (byName.TryGetValue(NameKey.Of(name), out var sameName))
            {
                // A name match alone is never linked automatically; a person confirms it.
                decided = ImportPlanner.Row(staged, "NEEDS_DECISION", "NAME_ONLY", warnings, null, "item", sameName.Id, "NAME_ONLY");
            }
            else
                decided = ImportPlanner.Row(staged, "CREATE", "NEW_RECORD", warnings);

            planned.Add(decided);
            // The first CREATE for a code is kept; e.g. rows 4 and 9 with code A: row 9 merges
            // into 4.
            if (decided.Effective == "CREATE" && !firstOwner.ContainsKey(code)) firstOwner[code] = staged.RowNo;
        }

        return new ImportPlanResult(planned, Array.Empty<ImportBlocker>());
    }

    /// <summary>
    /// An existing item only links when its type is the same: linking a
    /// stocked part to a service would silently revalue parts as labour.
    /// </summary>
    private static bool Compatible(string a, string b) => a == b;

    /// <summary>
    /// Everything that can be wrong with a row without rejecting it: a
    /// truncation, a negative that gets dropped, a tax rate that does not map,
    /// a group column that is ignored.
    /// </summary>
    private List<string> Warnings(IReadOnlyDictionary<string, string> cells, bool cut)
    {
        var w = new List<string>();
        if (cut) w.Add("TEXT_TRUNCATED");

        if (IsService)
        {
            // Services only carry a single rate, so only it is checked for a negative.
            if (ImportCells.ParseDecimal(ImportCells.Get(cells, "rate")) is < 0) w.Add("NEGATIVE_DROPPED");
            return w;
        }

        // One warning covers any number of negative columns; the loop stops at the first.
        var numeric = new[] { "sales_rate", "purchase_rate", "reorder_level" };
        foreach (var c in numeric)
            if (ImportCells.ParseDecimal(ImportCells.Get(cells, c)) is < 0) { w.Add("NEGATIVE_DROPPED"); break; }

        var (_, note) = VatCodeOf(ImportCells.Get(cells, "tax_rate"));
        if (note is not null) w.Add(note);
        // A group cell that Get returns, even empty, raises the warning.
        if (ImportCells.Get(cells, "group") is not null) w.Add("GROUP_IGNORED");
        return w;
    }

    /// <summary>
    /// eXpro's tax_rate is a number (0.00 / 5.00), Talroria's a UAE code. The
    /// mapping that cannot go wrong: 0 → ZR exactly, 5 → SR5 exactly. Every
    /// other number becomes NO code (the product default applies) with a
    /// warning — never a guessed rate, which is the one mistake that shows
    /// up at filing time. Blank stays blank.
    /// </summary>
    public static (string? Code, string? Note) VatCodeOf(string? taxRate)
    {
        // A blank rate gives no code and no warning, so the product default applies silently.
        if (string.IsNullOrWhiteSpace(taxRate)) return (null, null);
        // "5%" and "5" both parse to 5; "5.00" matches 5m since decimal equality ignores scale.
        var n = ImportCells.ParseDecimal(taxRate.Replace("%", "", StringComparison.Ordinal));
        return n switch
        {
            0m => ("ZR", "TAX_ZERO_ASSUMED_ZR"),
            5m => ("SR5", null),
            _ => (null, "TAX_RATE_UNMAPPED"),
        };
    }

    /// <summary>
    /// Executed per row. Negative numbers are dropped rather than rejected,
    /// and a blank unit becomes PCS.
    /// </summary>
    public CreateItemRequest BuildRequest(StagedRow s)
    {
        // A negative or unparsed value becomes null rather than zero, leaving the field unset.
        decimal? NonNegative(decimal? v) => v is >= 0 ? v : null;

        if (IsService)
        {
            // Estimated minutes only reach the description, truncated; 12.9 gives "Estimated time:
            // 12 min", and zero or negative gives none.
            var mins = ImportCells.ParseDecimal(ImportCells.Get(s.Cells, "est_minutes"));
            return new CreateItemRequest(
                Code: CodeOf(s, out _) ?? "",
                Name: ImportCells.Clean(ImportCells.Get(s.Cells, "name"), 200, out _) ?? "",
                NameAr: ImportCells.Clean(ImportCells.Get(s.Cells, "name_ar"), 200, out _),
                Unit: "PCS", Vat: null,
                ReorderLevel: null, SerialTracked: false, AutoConvert: false,
                ItemKind: "SERVICE",
                Category: null, SubCategory: null, Brand: null, Model: null, Barcode: null, DefaultSku: null,
                SalesRate: NonNegative(ImportCells.ParseDecimal(ImportCells.Get(s.Cells, "rate"))),
                PurchaseRate: null, WholesaleRate: null, OfferPrice: null, CanDiscount: false,
                Description: mins is > 0 ? $"Estimated time: {decimal.Truncate(mins.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)} min" : null);
        }

        // Units are upper-cased; a blank or missing unit falls back to PCS below.
        var unit = ImportCells.Clean(ImportCells.Get(s.Cells, "unit"), 20, out _)?.ToUpperInvariant();
        var part = ImportCells.Clean(ImportCells.Get(s.Cells, "part_no"), 60, out _);
        return new CreateItemRequest(
            Code: CodeOf(s, out _) ?? "",
            Name: ImportCells.Clean(ImportCells.Get(s.Cells, "name"), 200, out _) ?? "",
            NameAr: null,
            Unit: string.IsNullOrWhiteSpace(unit) ? "PCS" : unit!,
            Vat: VatCodeOf(ImportCells.Get(s.Cells, "tax_rate")).Code,
            ReorderLevel: NonNegative(ImportCells.ParseDecimal(ImportCells.Get(s.Cells, "reorder_level"))),
            SerialTracked: false, AutoConvert: false,
            ItemKind: TypeOf(s.Cells),
            Category: null, SubCategory: null, Brand: null, Model: null,
            Barcode: null,
            DefaultSku: null,
            SalesRate: NonNegative(ImportCells.ParseDecimal(ImportCells.Get(s.Cells, "sales_rate"))),
            PurchaseRate: NonNegative(ImportCells.ParseDecimal(ImportCells.Get(s.Cells, "purchase_rate"))),
            WholesaleRate: null, OfferPrice: null, CanDiscount: false,
            Description: part is null ? null : $"Part no: {part}");
    }
}
