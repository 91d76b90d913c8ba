/*
 * Checks a saved template layout and returns a list of problems, each carrying a severity, a JSON
 * path, a readable location, a message and a hint. Validate first runs
 * TemplatesApi.ValidateLayout. If that returns a message, FromStructural parses the location out
 * of it and resolves it against the layout, and that single problem is the whole result. Otherwise
 * every band's elements go through CheckElement, which treats tables differently from other
 * elements and sends every formula and condition to CheckFormula, where TemplateExpr.Diagnose
 * collects the referenced names. Unknown names get a "Did you mean" hint from Suggest, which ranks
 * candidates by edit distance. The only shared state is a static set of all table row fields,
 * built on first use.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Talroria.Contracts;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>
/// Dry-run checker for a saved template layout. It answers, in the words the designer uses, the
/// two questions a user has when a Save fails: <c>what</c> is wrong and <c>where</c>.
///
/// Two passes: the structural check surfaces the first problem it meets as a flat string, which
/// is restated here as a locatable problem; the layout-level rules (binding catalogue, formula
/// grammar, table fields) are then checked and reported as problems of their own.
///
/// <para><c>custom.&lt;name&gt;</c> bindings are checked against the layout's own customFields
/// plus the company's current ones, and a binding to neither is a warning rather than a block.</para>
/// </summary>
internal static class TemplateValidator
{
    /// <summary>
    /// The pattern is unanchored, so it takes the first location anywhere in the message. For
    /// example, "layout.bands[2].elements[4].columns[1].header must not be empty." captures the
    /// groups 2, 4 and 1.
    /// </summary>
    private static readonly Regex Loc = new(
        @"bands\[(\d+)\](?:\.elements\[(\d+)\])?(?:\.columns\[(\d+)\])?",
        RegexOptions.Compiled);

    /// <summary>
    /// Union of the row fields of all three tables, built on the first TableUnion call and reused
    /// after that.
    /// </summary>
    private static IReadOnlySet<string>? _tableUnion;

    /// <summary>
    /// <paramref name="companyCustomFields"/> is the company's custom-field names as bare names,
    /// without the <c>custom.</c> prefix. When null the layout's own list is the only known set.
    /// </summary>
    public static IReadOnlyList<TemplateProblemDto> Validate(
        string kind,
        string docType,
        JsonElement layout,
        IReadOnlySet<string>? companyCustomFields = null)
    {
        // Errors and warnings are gathered in walk order: band by band, element by element, then
        // column by column within a table.
        var problems = new List<TemplateProblemDto>();

        // ----------------------------------------------------------------- pass 1: structure
        // A structural problem stops the rest of the walk, because every later check assumes a
        // well-formed layout.
        var structural = TemplatesApi.ValidateLayout(layout);
        if (structural != null)
        {
            // The structural pass yields only one message, so the result in this case always has
            // exactly one entry.
            problems.Add(FromStructural(structural, layout));
            return problems;
        }

        // ----------------------------------------------------------------- pass 2: the catalogue
        bool isLabel = string.Equals(kind, "LABEL", System.StringComparison.OrdinalIgnoreCase);
        // Any kind other than "LABEL", compared case-insensitively and including null, selects the
        // document scalar paths.
        var scalar = isLabel ? TemplateDictionary.LabelScalarPaths : TemplateDictionary.DocumentScalarPaths;

        // Custom names are compared ordinally, so "PoNumber" and "poNumber" are different fields;
        // a name in both the layout and the company list collapses to one.
        var custom = new HashSet<string>(CustomFieldNames(layout), System.StringComparer.Ordinal);
        foreach (var n in companyCustomFields ?? Enumerable.Empty<string>()) custom.Add(n);

        // The document title falls back in order: the catalogue title, then the raw docType, then
        // a generic phrase.
        string docTitle = isLabel
            ? "the item label"
            : TemplateDictionary.TitleOf(docType) ?? docType ?? "this document";

        if (!layout.TryGetProperty("bands", out var bands) || bands.ValueKind != JsonValueKind.Array)
            return problems; // structure already reported it

        // The index is counted by hand because EnumerateArray gives no position, and it must match
        // the array index used in the reported paths.
        int b = 0;
        foreach (var band in bands.EnumerateArray())
        {
            // A band without an "elements" array counts as empty. The list is materialised so that
            // the element index can be passed on.
            var elements = band.TryGetProperty("elements", out var e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray().ToList()
                : new List<JsonElement>();

            for (int i = 0; i < elements.Count; i++)
                CheckElement(elements[i], b, band, i, scalar, custom, docTitle, isLabel, problems);

            b++;
        }

        return problems;
    }

    private static void CheckElement(
        JsonElement el, int bi, JsonElement band, int ei,
        IReadOnlySet<string> scalar, IReadOnlySet<string> custom,
        string docTitle, bool isLabel, List<TemplateProblemDto> problems)
    {
        // An element with no string "kind" is treated as a plain field.
        string kind = Str(el, "kind") ?? "field";
        // The readable location is for people. The path is relative to the layout root and has no
        // "layout." prefix.
        string where = Where(bi, band, ei, el);
        string d = $"bands[{bi}].elements[{ei}]";

        string? binding = Str(el, "binding");

        // A table is checked against the table it is about: each column names fields of the
        // thing in the margin.
        if (kind == "table")
        {
            // A missing table binding is not reported; further down it falls back to line items.
            if (binding != null && !TemplateDictionary.TableBindings.Contains(binding.Trim()))
                problems.Add(Err(d + ".binding", where,
                    $"The table is set to read \"{binding}\", which isn't one of the tables you can use.",
                    "Use Line items (lines[]), Payments (payments[]) or Tax summary (vatSummary[])."));

            // With a null binding the columns, sort keys and grouping are checked against the Line
            // items row fields.
            var rowFields = TemplateDictionary.RowFields(binding ?? "lines[]");

            if (el.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Array)
            {
                int c = 0;
                foreach (var col in cols.EnumerateArray())
                {
                    // An unnamed first column is described as "column 1", since c starts at 0.
                    string header = Str(col, "header") ?? $"column {c + 1}";
                    string colWhere = $"{where}, column {c + 1} \"{header}\"";
                    string cp = $"{d}.columns[{c}]";

                    string? cb = Str(col, "binding");
                    string? formula = Str(col, "formula");

                    // A column with a formula has no binding, by design.
                    if (formula == null && cb != null && !rowFields.Contains(cb))
                        problems.Add(Err(cp + ".binding", colWhere,
                            $"This column reads \"{cb}\", which isn't a field of the {TableLabel(binding)} table.",
                            Suggest(cb, rowFields) ?? "Pick the field again from the column's field list."));

                    // Formula columns may read row fields of this table as well as document scalar
                    // paths and custom fields.
                    if (formula != null)
                        CheckFormula(formula, cp + ".formula", colWhere, rowFields, scalar, custom, problems);

                    c++;
                }
            }

            // Conditions on the table itself, such as its row filter and row rules, are checked
            // against this table's row fields.
            CheckConditions(el, d, where, rowFields, scalar, custom, problems);

            // Sort keys are objects with a "field" property. A key whose field is missing or not a
            // string is skipped, yet it still uses up an index so the reported paths stay aligned.
            if (el.TryGetProperty("sortBy", out var sort) && sort.ValueKind == JsonValueKind.Array)
            {
                int s = 0;
                foreach (var key in sort.EnumerateArray())
                {
                    string? field = Str(key, "field");
                    if (field != null && !rowFields.Contains(field))
                        problems.Add(Err($"{d}.sortBy[{s}].field", where,
                            $"Sorting is set to \"{field}\", which isn't a field of the {TableLabel(binding)} table.",
                            Suggest(field, rowFields) ?? "Choose a field from the list, or remove the sort."));
                    s++;
                }
            }

            // Grouping names a single row field; a missing or non-string value is not checked.
            string? groupBy = Str(el, "groupBy");
            if (groupBy != null && !rowFields.Contains(groupBy))
                problems.Add(Err(d + ".groupBy", where,
                    $"Grouping is set to \"{groupBy}\", which isn't a field of the {TableLabel(binding)} table.",
                    Suggest(groupBy, rowFields) ?? "Choose a field from the list, or clear the grouping."));

            // Returning here keeps a table's own binding out of the scalar-binding check and its
            // conditions from a second check against the wider TableUnion set.
            return;
        }

        // ----------------------------------------------------------------- a field binding
        if (binding != null && kind != "line" && kind != "box")
        {
            // The "custom." prefix test is case-sensitive, so "Custom.x" is checked as an ordinary
            // scalar path.
            bool wasCustom = binding.StartsWith("custom.", System.StringComparison.Ordinal);

            // For example, "custom.poNumber" is known when the custom set holds "poNumber". A
            // binding listed among the scalar paths is known whatever its prefix.
            bool known = scalar.Contains(binding)
                         || (wasCustom && custom.Contains(binding["custom.".Length..]));

            // An unknown custom binding becomes a warning, but any other unknown binding is a
            // blocking error.
            if (!known && wasCustom)
                // A custom field may have been renamed or removed since the layout was made.
                // Warn rather than block, and say why.
                problems.Add(new TemplateProblemDto(
                    "warning", d + ".binding", where,
                    $"This {KindLabel(kind).ToLowerInvariant()} is bound to \"{binding}\", which is not one of your " +
                    "current custom fields. Documents that already carry a value will still print it.",
                    Suggest(binding, custom.Select(c => "custom." + c)) ??
                    "Add the field back in Settings ▸ Form Designer, or clear the binding."));
            else if (!known)
                problems.Add(Err(d + ".binding", where,
                    $"This {KindLabel(kind).ToLowerInvariant()} is bound to \"{binding}\", which isn't a field of {docTitle}.",
                    Suggest(binding, scalar) ?? "Pick a field from the Field List, or clear the binding."));
        }

        // Non-table elements, lines and boxes included, still have their formula and conditions
        // checked. The allowed row fields there are those of every table together.
        string? f = Str(el, "formula");
        if (f != null)
            CheckFormula(f, d + ".formula", where, TableUnion(), scalar, custom, problems);

        CheckConditions(el, d, where, TableUnion(), scalar, custom, problems);
    }

    private static void CheckConditions(
        JsonElement el, string path, string where, IReadOnlySet<string> rowFields,
        IReadOnlySet<string> scalar, IReadOnlySet<string> custom, List<TemplateProblemDto> problems)
    {
        // An empty condition string is treated the same as a missing one.
        string? visibleWhen = Str(el, "visibleWhen");
        if (visibleWhen != null && visibleWhen.Length > 0)
            CheckFormula(visibleWhen, path + ".visibleWhen", where, rowFields, scalar, custom, problems);

        string? rowFilter = Str(el, "rowFilter");
        if (rowFilter != null && rowFilter.Length > 0)
            CheckFormula(rowFilter, path + ".rowFilter", where, rowFields, scalar, custom, problems);

        // Both arrays hold objects with a "when" formula. A rule's path reads like
        // "bands[0].elements[2].rowRules[1].when".
        foreach (var prop in new[] { "rules", "rowRules" })
        {
            if (!el.TryGetProperty(prop, out var rules) || rules.ValueKind != JsonValueKind.Array) continue;
            int i = 0;
            foreach (var rule in rules.EnumerateArray())
            {
                string? w = Str(rule, "when");
                if (w != null && w.Length > 0)
                    CheckFormula(w, $"{path}.{prop}[{i}].when", where, rowFields, scalar, custom, problems);
                i++;
            }
        }
    }

    /// <summary>
    /// Built with ordinal comparison, like the other name sets here.
    /// </summary>
    private static IReadOnlySet<string> TableUnion() => _tableUnion ??=
        new HashSet<string>(TemplateDictionary.RowFields("lines[]")
            .Concat(TemplateDictionary.RowFields("payments[]"))
            .Concat(TemplateDictionary.RowFields("vatSummary[]")), System.StringComparer.Ordinal);

    private static void CheckFormula(
        string formula, string path, string where, IReadOnlySet<string> rowFields,
        IReadOnlySet<string> scalar, IReadOnlySet<string> custom, List<TemplateProblemDto> problems)
    {
        var refs = new List<string>();
        // Diagnose returns a fault description, or null when the formula parses, and adds every
        // referenced name to refs.
        var fault = TemplateExpr.Diagnose(formula, refs);
        if (fault != null)
        {
            problems.Add(Err(path, where,
                "The formula \"" + Clip(formula, 60) + "\" isn't valid. " + fault,
                "Fields go in {braces}, text in 'quotes', and functions look like ROUND(x, 2). Use the formula help for examples."));
            // A formula that fails to parse gets only the syntax error, not extra warnings about
            // the names it references.
            return;
        }

        // Each distinct reference is warned about at most once per formula.
        foreach (var r in refs.Distinct())
        {
            string name = r.Trim();
            if (scalar.Contains(name) || rowFields.Contains(name)) continue;
            // A custom reference is known when its bare name, after the prefix, is among the
            // layout's or the company's custom fields.
            if (name.StartsWith("custom.", System.StringComparison.Ordinal)
                && custom.Contains(name["custom.".Length..])) continue;
            // Names ending in "[]" name a whole table collection and are accepted without a check.
            if (name.EndsWith("[]", System.StringComparison.Ordinal)) continue;

            // Deliberately a warning: an unknown reference prints blank, so the document still
            // prints and a typo costs nothing but an empty cell.
            problems.Add(new TemplateProblemDto("warning", path, where,
                "The formula reads \"" + name + "\", which isn't a known field — it will print blank.",
                Suggest(name, scalar.Concat(rowFields).ToHashSet(System.StringComparer.Ordinal))
                    ?? "Check the spelling against the Field List."));
        }
    }

    /// <summary>Custom-field names declared by this layout (the document carries its own).</summary>
    internal static IReadOnlySet<string> CustomFieldNames(JsonElement layout)
    {
        // Only non-empty string "name" values are collected; entries without one are skipped.
        var names = new HashSet<string>(System.StringComparer.Ordinal);
        if (layout.TryGetProperty("customFields", out var cf) && cf.ValueKind == JsonValueKind.Array)
            foreach (var c in cf.EnumerateArray())
            {
                string? n = Str(c, "name");
                if (n != null && n.Length > 0) names.Add(n);
            }
        return names;
    }

    // ------------------------------------------------------------------- structural errors ---

    /// <summary>
    /// Rewrite a structural error as a locatable, actionable problem.
    ///
    /// The structural pass reports the first problem it meets as
    /// <c>layout.bands[2].elements[4].columns[1].header must not be empty.</c>; this restates it
    /// as a location such as <c>Band 3 (detail table), table 5, column 2</c> and the message
    /// <c>Header must not be empty.</c> by keeping the path, resolving the indices against the
    /// layout, and translating the known property names.
    /// </summary>
    internal static TemplateProblemDto FromStructural(string message, JsonElement layout = default)
    {
        // These defaults stand when the message carries no recognisable location.
        string where = "The template";
        string path = "layout";
        string rest = message;

        var m = Loc.Match(message);
        if (m.Success)
        {
            int b = int.Parse(m.Groups[1].Value);
            path = $"bands[{b}]";
            // Nth returns a default element when the index is out of range, so the location still
            // reads "Band n", just without the band's type.
            JsonElement band = Nth(layout, "bands", b);
            string bHint = $"Band {b + 1}";
            string? bKind = Str(band, "kind");
            where = bHint + (bKind != null ? " (" + BandLabel(bKind) + ")" : "");

            if (m.Groups[2].Success)
            {
                int e = int.Parse(m.Groups[2].Value);
                path += $".elements[{e}]";
                JsonElement el = Nth(band, "elements", e);

                // If the element can't be resolved, the hint falls back to the generic "element n"
                // wording.
                string ehint = el.ValueKind == JsonValueKind.Object
                    ? $"{KindLabel(Str(el, "kind") ?? "field").ToLowerInvariant()} {e + 1}{NameHint(el)}"
                    : $"element {e + 1}";
                where += ", " + ehint;

                if (m.Groups[3].Success)
                {
                    int c = int.Parse(m.Groups[3].Value);
                    path += $".columns[{c}]";
                    JsonElement col = Nth(el, "columns", c);
                    string? h = Str(col, "header");
                    where += $", column {c + 1}" + (h is { Length: > 0 } ? " \"" + h + "\"" : "");
                }
            }

            // Whatever follows the match, less leading dots, spaces and colons, becomes the
            // message. ".header must not be empty." becomes "header must not be empty." and
            // Humanise then capitalises it.
            string after = message[(m.Index + m.Length)..].TrimStart('.', ' ', ':');
            rest = after;
        }
        else if (message.StartsWith("layout.", System.StringComparison.Ordinal))
        {
            // For a message without indices, such as "layout.pageSize is invalid", only the prefix
            // is removed, so Humanise gets "pageSize is invalid" and returns "Paper size is
            // invalid".
            rest = message["layout.".Length..];
        }

        string text = Humanise(rest.Trim());
        // A final full stop is added only when the text doesn't already end with one.
        return Err(path, where, text.EndsWith('.') ? text : text + ".",
            "Fix the highlighted setting and save again. If you're not sure, undo the last change.");
    }

    /// <summary>
    /// Property names are the designer's own ones in JSON; people reading a save error are not.
    /// </summary>
    private static readonly (string Prop, string Words)[] PropertyWords =
    {
        ("textColor", "Text colour"), ("fillColor", "Fill colour"),
        ("headerFillColor", "Header fill colour"), ("headerTextColor", "Header text colour"),
        ("groupHeaderFillColor", "Group header fill colour"),
        ("groupHeaderTextColor", "Group header text colour"),
        ("pageBackground", "Page background"), ("barcodeType", "Barcode type"),
        ("hideWhenBlank", "Hide when blank"), ("valign", "Vertical alignment"),
        ("align", "Alignment"), ("padding", "Padding"),
        ("summaryLabel", "Summary label"), ("styleRef", "Style"), ("groupBy", "Group by"),
        ("groupLabel", "Group label"), ("pageSize", "Paper size"), ("orientation", "Orientation"),
        ("margins", "Margins"), ("printAtBottom", "Pin to bottom of page"),
        ("pageBreakBefore", "Page break before"), ("pageBreakAfter", "Page break after"),
        ("repeatOnEveryPage", "Repeat on every page"),
        ("differentFirstPage", "Hide on first page"),
        ("kind", "Type"), ("height", "Height"), ("width", "Width"),
        ("binding", "Field"), ("formula", "Formula"), ("columns", "Columns"),
        ("format", "Format"), ("border", "Border"), ("style", "Style"), ("mono", "Monospace"),
    };

    /// <summary>
    /// A property name matches only as a whole word: the rest must end right after it or go on with
    /// a space or a dot. So "style" never matches the start of "styleRef", and the table order
    /// doesn't matter.
    /// </summary>
    private static string Humanise(string rest)
    {
        // An empty remainder is returned as it is, so rest[0] below is never read out of range.
        if (rest.Length == 0) return rest;
        foreach (var (prop, words) in PropertyWords)
        {
            if (rest.StartsWith(prop, System.StringComparison.Ordinal)
                && (rest.Length == prop.Length || rest[prop.Length] == ' ' || rest[prop.Length] == '.'))
                return words + rest[prop.Length..];
        }
        // Text with no known property name gets only its first letter upper-cased: "width must be
        // positive" stays as is except for "W".
        return char.ToUpperInvariant(rest[0]) + rest[1..];
    }

    /// <summary>
    /// Returns a default (Undefined) element when the owner isn't an object, the property is
    /// missing or not an array, or the index is out of range. Str then reads null from it, so
    /// callers need no separate checks.
    /// </summary>
    private static JsonElement Nth(JsonElement owner, string arrayProp, int index)
    {
        if (owner.ValueKind != JsonValueKind.Object) return default;
        if (!owner.TryGetProperty(arrayProp, out var arr) || arr.ValueKind != JsonValueKind.Array) return default;
        return index >= 0 && index < arr.GetArrayLength() ? arr[index] : default;
    }

    /// <summary>
    /// The first of these that exists names the element: its binding, its text cut to 24
    /// characters, or its formula cut to 24 characters.
    /// </summary>
    private static string NameHint(JsonElement el)
    {
        string? n = Str(el, "binding") ?? (Str(el, "text") is { Length: > 0 } t ? Clip(t, 24)
                  : Str(el, "formula") is { Length: > 0 } f ? Clip(f, 24) : null);
        return n != null ? " \"" + n + "\"" : "";
    }

    private static TemplateProblemDto Err(string path, string where, string message, string? hint) =>
        new("error", path, where, message, hint);

    /// <summary>
    /// Unlike NameHint this never falls back to the formula, and a band without a kind is labelled
    /// "band".
    /// </summary>
    private static string Where(int bi, JsonElement band, int ei, JsonElement el)
    {
        string bKind = Str(band, "kind") ?? "band";
        string eKind = KindLabel(Str(el, "kind") ?? "field");
        string? name = Str(el, "binding") ?? (Str(el, "text") is { Length: > 0 } t ? Clip(t, 24) : null);

        return $"Band {bi + 1} ({BandLabel(bKind)}), {eKind.ToLowerInvariant()} {ei + 1}"
               + (name != null ? " \"" + name + "\"" : "");
    }

    /// <summary>
    /// Band kinds not listed here are shown unchanged.
    /// </summary>
    private static string BandLabel(string kind) => kind switch
    {
        "header" => "header",
        "table" => "detail table",
        "summary" => "summary",
        "footer" => "footer",
        _ => kind,
    };

    /// <summary>
    /// Any unknown element kind reads as "Element".
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "text" => "Text",
        "field" => "Field",
        "table" => "Table",
        "image" => "Image",
        "barcode" => "Barcode",
        "line" => "Line",
        "box" => "Box",
        _ => "Element",
    };

    /// <summary>
    /// A null or unknown binding reads as "Line items", matching the lines[] fallback used for row
    /// fields.
    /// </summary>
    private static string TableLabel(string? binding) => (binding ?? "lines[]").Trim() switch
    {
        "payments[]" => "Payments",
        "vatSummary[]" => "Tax summary",
        _ => "Line items",
    };

    /// <summary>
    /// Returns null for a non-object element, for a missing property and for a non-string value
    /// such as a number.
    /// </summary>
    private static string? Str(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    /// <summary>
    /// The result never goes over max characters. A 30-character string cut to 24 keeps 23
    /// characters and adds "…".
    /// </summary>
    private static string Clip(string s, int max = 60) => s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// "Did you mean …?" for a binding or function the catalogue doesn't know. Ranked by edit
    /// distance within a small ceiling, so it suggests nothing rather than something wild.
    /// </summary>
    internal static string? Suggest(string wanted, IEnumerable<string> known)
    {
        string? best = null;
        int bestDist = int.MaxValue;
        // Only the last dotted segment is kept: "custom.poNumbr" gives "poNumbr".
        string tail = wanted.Contains('.') ? wanted[(wanted.LastIndexOf('.') + 1)..] : wanted;

        foreach (var k in known)
        {
            string kTail = k.Contains('.') ? k[(k.LastIndexOf('.') + 1)..] : k;
            // The score is the lower of the full-name distance and the last-segment distance plus
            // one, both compared without regard to case. For "invoice.totl" against
            // "totals.total", the tails "totl" and "total" differ by 1, giving a score of 2.
            int d = System.Math.Min(
                Distance(wanted.ToLowerInvariant(), k.ToLowerInvariant()),
                Distance(tail.ToLowerInvariant(), kTail.ToLowerInvariant()) + 1);

            // The strict comparison keeps the first candidate in enumeration order when scores
            // tie.
            if (d < bestDist) { bestDist = d; best = k; }
        }

        // Scores above 3 give no suggestion. A name that differs only in case scores 0, so it is
        // suggested even though the ordinal checks rejected it.
        return best != null && bestDist <= 3 ? "Did you mean \"" + best + "\"?" : null;
    }

    /// <summary>
    /// Levenshtein distance with insert, delete and substitute each costing 1; "kitten" and
    /// "sitting" score 3. The full table takes (a.Length+1)·(b.Length+1) cells.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        // The first column and first row are the costs of deleting or inserting every character up
        // to that point.
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;

        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = System.Math.Min(System.Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                                          d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }
}
