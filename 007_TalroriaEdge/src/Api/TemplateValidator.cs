/*
 * Validate runs the structural gate first and, if it fails, turns that one message into a located
 * error through FromStructural. Otherwise it walks every band and element of the layout JSON and
 * hands each one to CheckElement. CheckElement handles tables apart from scalar elements. Both
 * paths check bindings, {{tokens}}, formulas and conditions against the field sets from
 * TemplateDictionary and against a set of custom field names built once per call. Suggest proposes
 * a close known name by edit distance, and the geometry checks append last to the same list.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Talroria.Contracts;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>
/// Checks a report template the user is about to save, and says what is wrong in plain words with advice.
/// It never rewrites the template: a broken binding or a bad formula is the user's call to make.
///
/// What it guards against is the thing that cost us most after a release - a template that references a
/// field that has no value will render blank or show an error, and the user will have no idea why. So we
/// measure every binding, formula and {{token}} against exactly what the renderer knows it can fill
/// (<see cref="Printing.TemplateDictionary"/>),
/// and we only raise something as a warning when it is also perfectly safe to save.
/// </summary>
internal static class TemplateValidator
{
    /// <summary>
    /// Built by TableUnion on first use and reused by every later call. It holds the row fields of
    /// lines[], payments[] and vatSummary[] together, and is the row set that scalar elements are
    /// checked against.
    /// </summary>
    static System.Collections.Generic.IReadOnlySet<string> _tableUnion;

    /// <summary>
    /// Pulls band, element and column indexes out of a structural message. For
    /// "layout.bands[3].elements[2].columns[1].fontSize &lt; 1" the groups are 3, 2 and 1. The
    /// element and column parts are optional, so "bands[0].height ..." fills only group 1.
    /// </summary>
    static readonly Regex Loc = new Regex(@"bands\[(\d+)\](?:\.elements\[(\d+)\])?(?:\.columns\[(\d+)\])?", RegexOptions.Compiled);

    /// <summary>
    /// Validates <paramref name="layout"/> for <paramref name="kind"/> ("DOCUMENT" or "LABEL") and,
    /// for documents, the <paramref name="docType"/> it will print for. An empty list means there is
    /// nothing to say; a stranger template kind or document code simply skips the field dictionary
    /// rather than being guessed at.
    ///
    /// <paramref name="companyCustomFields"/> is the company's own catalogue of custom field names
    /// (e.g. "delivery_terms"), without the "custom." prefix - a template that reads one is fine exactly
    /// when that field still exists, and we say so instead of guessing. Item custom fields do not need
    /// to be in the catalogue: the renderer also accepts one it can find on the rows being printed.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<TemplateProblemDto> Validate(
        string kind, string docType, JsonElement layout,
        System.Collections.Generic.IReadOnlySet<string> companyCustomFields = null)
    {
        // Problems are appended in walk order: findings for each element band by band, then the
        // geometry findings.
        var problems = new System.Collections.Generic.List<TemplateProblemDto>();

        // The structural gate (depth, element counts, widths, column kinds) stays the single source
        // for "will this save at all?" - we only add the friendly layer on top of it.
        string structural = TemplatesApi.ValidateLayout(layout);
        // A structural failure returns a single error at once, so none of the friendly checks
        // below ever run on a layout that failed the gate.
        if (structural != null)
        {
            problems.Add(FromStructural(structural, layout));
            return problems;
        }

        // The comparison ignores case, so "label" also selects the label field set; any other
        // value, including null, is treated as a document.
        bool isLabel = string.Equals(kind, "LABEL", System.StringComparison.OrdinalIgnoreCase);
        System.Collections.Generic.IReadOnlySet<string> scalar = isLabel
            ? TemplateDictionary.LabelScalarPaths
            : TemplateDictionary.DocumentScalarPaths;

        // Order matters in one place only: a {{custom.x}} that is real on save must not come up warned.
        var custom = new System.Collections.Generic.HashSet<string>(CustomFieldNames(layout), System.StringComparer.Ordinal);
        // Names declared in the layout's own customFields and names from the company catalogue are
        // merged before any check reads the set, so a name either source knows passes. A null
        // catalogue adds nothing.
        foreach (string c in companyCustomFields ?? new System.Collections.Generic.HashSet<string>()) custom.Add(c);

        // For documents the title falls back from the dictionary title to the raw code and then to
        // a generic phrase, so a null or unknown docType still reads as a sentence in messages.
        string docTitle = isLabel
            ? "the item label"
            : TemplateDictionary.TitleOf(docType) ?? docType ?? "this document";

        // A layout without a bands array yields no problems and also skips the geometry checks.
        if (!layout.TryGetProperty("bands", out var bands) || bands.ValueKind != JsonValueKind.Array)
            return problems;

        // The band index advances for every band, including one with no elements array, so bi
        // always matches the band's position in the JSON array used in paths.
        int bi = 0;
        foreach (var band in bands.EnumerateArray())
        {
            var els = band.TryGetProperty("elements", out var e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray().ToList()
                : new System.Collections.Generic.List<JsonElement>();

            for (int ei = 0; ei < els.Count; ei++)
                CheckElement(els[ei], bi, band, ei, scalar, custom, docTitle, isLabel, problems);

            bi++;
        }

        // The geometry checks receive the same list, so their findings come after all binding,
        // token and formula findings.
        TemplateGeometryChecks.Run(kind, docType, layout, problems);
        return problems;
    }

    /// <summary>
    /// Checks one element. A table is checked against the rows of its own table and returns early,
    /// so the scalar, text, formula and condition checks below never run for a table. Any other
    /// element is checked against the scalar set, with row-local names accepted from the union of
    /// all table rows.
    /// </summary>
    static void CheckElement(JsonElement el, int bi, JsonElement band, int ei,
                             System.Collections.Generic.IReadOnlySet<string> scalar,
                             System.Collections.Generic.IReadOnlySet<string> custom,
                             string docTitle, bool isLabel, System.Collections.Generic.List<TemplateProblemDto> problems)
    {
        // An element without a string kind is treated as a field, both for the checks and for its
        // label in messages.
        string kind = Str(el, "kind") ?? "field";
        // where is the readable location shown to the user, e.g. "Band 2 (detail table), table 1
        // \"lines[]\"". path is the address the designer uses to highlight the setting.
        string where = Where(bi, band, ei, el);
        string path = $"bands[{bi}].elements[{ei}]";
        string binding = Str(el, "binding");

        // ─ Tables ────────────────────────────────────────────────────────────────────
        if (kind == "table")
        {
            // Only a binding that is present is checked, and it is trimmed first. A table with no
            // binding is read as lines[] for its row fields and its label.
            if (binding != null && !TemplateDictionary.TableBindings.Contains(binding.Trim()))
                problems.Add(Err(path + ".binding", where,
                    $"The table is set to read \"{binding}\", which isn't one of the tables you can use.",
                    "Use Line items (lines[]), Payments (payments[]) or Tax summary (vatSummary[])."));

            // The band loops over the rows of the table it is pointed at, so a column must be a field OF that table.
            var rowFields = TemplateDictionary.RowFields(binding ?? "lines[]");

            if (el.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Array)
            {
                int ci = 0;
                foreach (var col in cols.EnumerateArray())
                {
                    // Columns are shown to the user counting from 1, while cpath keeps the 0-based
                    // index, so columns[0] is reported as "column 1".
                    string hdr = Str(col, "header") ?? $"column {ci + 1}";
                    string cwhere = $"{where}, column {ci + 1} \"{hdr}\"";
                    string cpath = $"{path}.columns[{ci}]";

                    string colBinding = Str(col, "binding");
                    string formula = Str(col, "formula");

                    // A column may carry its own formula instead of binding a field. An item custom field
                    // column gets the benefit of the doubt: the rows being printed may carry it, and a line
                    // that does not will print blank.
                    if (formula == null && colBinding != null && colBinding.StartsWith("itemCustom_", System.StringComparison.Ordinal))
                    {
                        // The whole itemCustom_ name is looked up in the merged custom set. A miss
                        // is only a warning, because rows may still carry the value.
                        if (!custom.Contains(colBinding))
                            problems.Add(new TemplateProblemDto("warning", cpath + ".binding", cwhere,
                                $"This column reads \"{colBinding}\", which is not one of your current item fields. Lines that already carry a value will still print it.",
                                "Add the field back in Settings > Form Designer, or pick another column."));
                    }
                    else if (formula == null && colBinding != null && !rowFields.Contains(colBinding))
                    {
                        // A column that has a formula skips both binding checks, because the
                        // formula takes the binding's place. Its names are checked next against
                        // the same row fields.
                        problems.Add(Err(cpath + ".binding", cwhere,
                            $"This column reads \"{colBinding}\", which isn't a field of the {TableLabel(binding)} table.",
                            Suggest(colBinding, rowFields) ?? "Pick the field again from the column's field list."));
                    }

                    // Check a formula written on the column itself - otherwise this one is never lexed at all.
                    if (formula != null)
                        CheckFormula(formula, cpath + ".formula", cwhere, rowFields, scalar, custom, problems);

                    ci++;
                }
            }

            // Conditions on a table use that table's own row fields, not the union. A rowFilter on
            // payments[] that reads a line-item-only field is therefore reported.
            CheckConditions(el, path, where, rowFields, scalar, custom, problems);

            // sortBy / groupBy are handed to the row reader verbatim, so a field the renderer has not
            // resolved sorts and groups by nothing - every row lands in one blank group, and nobody is told.
            if (el.TryGetProperty("sortBy", out var sorts) && sorts.ValueKind == JsonValueKind.Array)
            {
                // si counts every sort rule, including one with no string field, so the reported
                // sortBy index matches the array position.
                int si = 0;
                foreach (var sortRule in sorts.EnumerateArray())
                {
                    string sField = Str(sortRule, "field");
                    if (sField != null && !rowFields.Contains(sField))
                        problems.Add(Err($"{path}.sortBy[{si}].field", where,
                            $"Sorting is set to \"{sField}\", which isn't a field of the {TableLabel(binding)} table.",
                            Suggest(sField, rowFields) ?? "Choose a field from the list, or remove the sort."));
                    si++;
                }
            }

            // groupBy is a single string, unlike sortBy. A non-string value reads as null and is
            // not checked.
            string groupBy = Str(el, "groupBy");
            if (groupBy != null && !rowFields.Contains(groupBy))
                problems.Add(Err(path + ".groupBy", where,
                    $"Grouping is set to \"{groupBy}\", which isn't a field of the {TableLabel(binding)} table.",
                    Suggest(groupBy, rowFields) ?? "Choose a field from the list, or clear the grouping."));

            return;
        }

        // ─ Scalars ───────────────────────────────────────────────────────────────────
        if (binding != null && kind != "line" && kind != "box")
        {
            // Anything under custom./vars./partyCustom. may simply not be set on the company that prints it,
            // in which case it renders blank - that is a warning, not an error, because the designer binds
            // by preset and a preset for a company that has not set the field yet would otherwise refuse to save.
            bool maybeUnset = binding.StartsWith("custom.", System.StringComparison.Ordinal)
                           || binding.StartsWith("vars.", System.StringComparison.Ordinal)
                           || binding.StartsWith("partyCustom.", System.StringComparison.Ordinal);

            // For custom. the prefix is stripped before the lookup because the catalogue holds
            // bare names, so "custom.delivery_terms" is found as "delivery_terms". vars. and
            // partyCustom. names are looked up with their prefix. A name in the scalar set passes
            // whatever its prefix.
            bool known = scalar.Contains(binding)
                      || (maybeUnset && (binding.StartsWith("custom.", System.StringComparison.Ordinal)
                                             ? custom.Contains(binding["custom.".Length..])
                                             : custom.Contains(binding)));
            if (!known)
            {
                if (maybeUnset)
                {
                    // Suggestions come from the custom set. Bare names get the custom. prefix back
                    // so they compare against the binding as written, and names that already
                    // contain a dot are offered as they are.
                    problems.Add(new TemplateProblemDto("warning", path + ".binding", where,
                        $"This {KindLabel(kind).ToLowerInvariant()} is bound to \"{binding}\", which is not one of your " +
                        "current custom fields or texts. Documents that already carry a value will still print it.",
                        Suggest(binding, custom.Select(c => c.Contains('.') ? c : "custom." + c)) ?? "Add the field back in Settings, or clear the binding."));
                }
                else
                {
                    // Any other unknown binding is an error, and its suggestion is drawn only from
                    // the scalar set for this template kind.
                    problems.Add(Err(path + ".binding", where,
                        $"This {KindLabel(kind).ToLowerInvariant()} is bound to \"{binding}\", which isn't a field of {docTitle}.",
                        Suggest(binding, scalar) ?? "Pick a field from the Field List, or clear the binding."));
                }
            }
        }

        // {{tokens}} in the text.
        foreach (string crField in new[] { "text", "textAr" })
            foreach (var (path2, fmt) in TextPlaceholders.Refs(Str(el, crField)))
            {
                // Each token in text and textAr arrives as a path and a format, and the format is
                // checked first. A token with an unknown format is never checked for its path. The
                // doubled braces in the message print a single "{{path:fmt}}".
                if (!TextPlaceholders.IsKnownFormat(fmt))
                    problems.Add(Err(path + "." + crField, where,
                        $"The text uses {{{{{path2}:{fmt}}}}}, but \"{fmt}\" is not a format.",
                        "Use money, qty, number, percent or date - or leave the format out."));
                else
                {
                    bool custom2 = path2.StartsWith("custom.", System.StringComparison.Ordinal)
                                || path2.StartsWith("vars.", System.StringComparison.Ordinal)
                                || path2.StartsWith("partyCustom.", System.StringComparison.Ordinal);

                    if (custom2)
                    {
                        // The prefix rule is the same as for bindings: custom. is stripped before
                        // the lookup, while vars. and partyCustom. are matched whole. An unknown
                        // name is only a warning because it prints blank.
                        bool cKnown = path2.StartsWith("custom.", System.StringComparison.Ordinal)
                                          ? custom.Contains(path2["custom.".Length..])
                                          : custom.Contains(path2);
                        if (!cKnown)
                            problems.Add(new TemplateProblemDto("warning", path + "." + crField, where,
                                $"The text uses {{{{{path2}}}}}, which is not one of your current fields or texts - it will print blank.",
                                "Add it in Settings, or remove it from the text."));
                    }
                    else if (!TextPlaceholders.IsAllowedPath(path2, isLabel))
                        problems.Add(Err(path + "." + crField, where,
                            $"The text uses {{{{{path2}}}}}, which isn't a field you can put in a paragraph.",
                            Suggest(path2, scalar) ?? "Insert a field from the Field List, or remove the braces."));
                }
            }

        // A formula on a scalar element may name row fields from any table, so the whole union is
        // passed as its row set.
        string formula0 = Str(el, "formula");
        if (formula0 != null)
            CheckFormula(formula0, path + ".formula", where, TableUnion(), scalar, custom, problems);

        // A scalar may be gated on its own row-local fields, which in a document means the line bands.
        CheckConditions(el, path, where, TableUnion(), scalar, custom, problems);
    }

    /// <summary>visibleWhen, rowFilter and the conditional-format rules are all formulas.</summary>
    static void CheckConditions(JsonElement el, string path, string where,
                                System.Collections.Generic.IReadOnlySet<string> rowFields,
                                System.Collections.Generic.IReadOnlySet<string> scalar,
                                System.Collections.Generic.IReadOnlySet<string> custom,
                                System.Collections.Generic.List<TemplateProblemDto> problems)
    {
        // visibleWhen and rowFilter are skipped when missing, not a string, or empty, so an empty
        // condition is never parsed.
        string vis = Str(el, "visibleWhen");
        if (vis != null && vis.Length > 0)
            CheckFormula(vis, path + ".visibleWhen", where, rowFields, scalar, custom, problems);

        string rowFilter = Str(el, "rowFilter");
        if (rowFilter != null && rowFilter.Length > 0)
            CheckFormula(rowFilter, path + ".rowFilter", where, rowFields, scalar, custom, problems);

        // Both rule arrays are optional and checked the same way. A rule with an empty or missing
        // when is skipped, but ri still advances so the reported index matches the array position.
        foreach (string arr in new[] { "rules", "rowRules" })
        {
            if (!el.TryGetProperty(arr, out var rules) || rules.ValueKind != JsonValueKind.Array) continue;
            int ri = 0;
            foreach (var rule in rules.EnumerateArray())
            {
                string when = Str(rule, "when");
                if (when != null && when.Length > 0)
                    CheckFormula(when, $"{path}.{arr}[{ri}].when", where, rowFields, scalar, custom, problems);
                ri++;
            }
        }
    }

    /// <summary>
    /// Built once and cached in _tableUnion. With the ordinal comparer, "Qty" and "qty" count as
    /// different names.
    /// </summary>
    static System.Collections.Generic.IReadOnlySet<string> TableUnion()
        => _tableUnion ??= new System.Collections.Generic.HashSet<string>(
            TemplateDictionary.RowFields("lines[]").Concat(TemplateDictionary.RowFields("payments[]"))
                               .Concat(TemplateDictionary.RowFields("vatSummary[]")), System.StringComparer.Ordinal);

    /// <summary>
    /// Runs the formula through TemplateExpr.Diagnose, which fills names with the fields the
    /// formula reads. A non-null result is the reason the formula is invalid; it is reported as one
    /// error and no names are checked. Otherwise each distinct name is tried against the scalar
    /// set, the row set, the custom rules and whole-table references, and only a name none of them
    /// accepts is warned about.
    /// </summary>
    static void CheckFormula(string formula, string path, string where,
                             System.Collections.Generic.IReadOnlySet<string> rowFields,
                             System.Collections.Generic.IReadOnlySet<string> scalar,
                             System.Collections.Generic.IReadOnlySet<string> custom,
                             System.Collections.Generic.List<TemplateProblemDto> problems)
    {
        var names = new System.Collections.Generic.List<string>();
        string diag = TemplateExpr.Diagnose(formula, names);

        if (diag != null)
        {
            // Clip keeps the echoed formula short. A formula longer than 60 characters shows its
            // first 59 and an ellipsis.
            problems.Add(Err(path, where,
                "The formula \"" + Clip(formula) + "\" isn't valid. " + diag,
                "Fields go in {braces}, text in 'quotes', and functions look like ROUND(x, 2). Use the formula help for examples."));
            return;
        }

        // Duplicates are removed before trimming, so a name that is read several times is normally
        // reported once.
        foreach (string raw in names.Distinct())
        {
            string name = raw.Trim();

            if (scalar.Contains(name) || rowFields.Contains(name)) continue;

            // A custom field, a template variable or an item custom field that is known passes; an unknown
            // name is a warning rather than an error, because it simply prints blank.
            if (name.StartsWith("custom.", System.StringComparison.Ordinal) && custom.Contains(name["custom.".Length..])) continue;
            // Names with these prefixes are looked up whole in the custom set, unlike custom.
            // names, whose prefix is stripped first.
            if ((name.StartsWith("vars.", System.StringComparison.Ordinal)
                 || name.StartsWith("partyCustom.", System.StringComparison.Ordinal)
                 || name.StartsWith("itemCustom_", System.StringComparison.Ordinal)) && custom.Contains(name)) continue;

            // A whole table reference (ending in []) is not reported.
            if (name.EndsWith("[]", System.StringComparison.Ordinal)) continue;

            // The suggestion pool joins scalar and row fields into one ordinal set, so a
            // misspelling can match either kind.
            problems.Add(new TemplateProblemDto("warning", path, where,
                $"The formula reads \"{name}\", which isn't a known field — it will print blank.",
                Suggest(name, scalar.Concat(rowFields).ToHashSet(System.StringComparer.Ordinal))
                    ?? "Check the spelling against the Field List."));
        }
    }

    /// <summary>
    /// Reads the names declared in the layout's own customFields array. Entries that are not
    /// objects, or whose name is missing, not a string or empty, are ignored, and repeated names
    /// collapse into one.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlySet<string> CustomFieldNames(JsonElement layout)
    {
        var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        if (layout.TryGetProperty("customFields", out var custom) && custom.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in custom.EnumerateArray())
            {
                string n = Str(f, "name");
                if (n != null && n.Length > 0) names.Add(n);
            }
        }
        return names;
    }

    /// <summary>
    /// Translates a <see cref="TemplatesApi.ValidateLayout"/> message ("layout.bands[3].elements[2].columns[1].fontSize
    /// &lt; 1 …") into something the designer can show next to an element instead of the raw path.
    /// The structural pass already does the hard work, so this only has to find the element it points at
    /// and word the reason properly.
    /// </summary>
    internal static TemplateProblemDto FromStructural(string message, JsonElement layout = default)
    {
        // Used when the message names no band: the problem is placed on the whole template.
        string where = "The template";
        string path = "layout";

        string rest = message;

        var m = Loc.Match(message);
        if (m.Success)
        {
            // Indexes in the message count from 0 and are shown counting from 1, so bands[3]
            // becomes "Band 4".
            int bi = int.Parse(m.Groups[1].Value);
            path = $"bands[{bi}]";

            // Nth returns a default element when no layout was passed or the index is out of
            // range. Str then yields null, so the band's kind is simply left out of where.
            var band = Nth(layout, "bands", bi);
            where = $"Band {bi + 1}" + (Str(band, "kind") is { } bk ? " (" + BandLabel(bk) + ")" : "");

            if (m.Groups[2].Success)
            {
                int ei = int.Parse(m.Groups[2].Value);
                path += $".elements[{ei}]";
                // If the element cannot be found as an object, where falls back to "element N"
                // instead of a kind label and name.
                var el = Nth(band, "elements", ei);
                where += el.ValueKind == JsonValueKind.Object ? $", {KindLabel(Str(el, "kind") ?? "field").ToLowerInvariant()} {ei + 1}{NameHint(el)}"
                                                              : $", element {ei + 1}";

                if (m.Groups[3].Success)
                {
                    int ci = int.Parse(m.Groups[3].Value);
                    path += $".columns[{ci}]";
                    var col = Nth(el, "columns", ci);
                    string ch = Str(col, "header");
                    where += $", column {ci + 1}" + (ch is { Length: > 0 } ? " \"" + ch + "\"" : "");
                }
            }

            // Everything after the matched path is kept as the reason, with leading dots, spaces
            // and colons trimmed. For "layout.bands[3].elements[2].columns[1].fontSize < 1" that
            // leaves "fontSize < 1".
            rest = message[(m.Index + m.Length)..].TrimStart('.', ' ', ':');
        }
        else if (message.StartsWith("layout.", System.StringComparison.Ordinal))
        {
            // A message about a top-level setting keeps where as "The template" and drops only the
            // "layout." prefix.
            rest = message["layout.".Length..];
        }

        // The structural messages are short phrases ("rows is 67 - at most 20"), which reads well as a
        // sentence, so we name the property in the designer's words, capitalise and close it.
        rest = Humanise(rest.Trim());
        // A full stop is added only when the humanised reason has none, e.g. "FontSize < 1"
        // becomes "FontSize < 1.".
        return Err(path, where,
            rest.EndsWith('.') ? rest : rest + ".",
            "Fix the highlighted setting and save again. If you're not sure, undo the last change.");
    }

    /// <summary>
    /// The user should never see a wire name. Translate the property the structural pass quoted into the
    /// words the designer uses - "Text colour" rather than "textColor", so the fix reads against what they
    /// see on screen.
    /// </summary>
    static readonly (string wire, string words)[] PropertyWords =
    {
        ("textColor",            "Text colour"),
        ("fillColor",            "Fill colour"),
        ("headerFillColor",      "Header fill colour"),
        ("headerTextColor",      "Header text colour"),
        ("groupHeaderFillColor", "Group header fill colour"),
        ("groupHeaderTextColor", "Group header text colour"),
        ("pageBackground",       "Page background"),
        ("barcodeType",          "Barcode type"),
        ("hideWhenBlank",        "Hide when blank"),
        ("valign",               "Vertical alignment"),
        ("align",                "Alignment"),
        ("padding",              "Padding"),
        ("summaryLabel",         "Summary label"),
        ("styleRef",             "Style"),
        ("groupBy",              "Group by"),
        ("groupLabel",           "Group label"),
        ("pageSize",             "Paper size"),
        ("orientation",          "Orientation"),
        ("margins",              "Margins"),
        ("printAtBottom",        "Pin to bottom of page"),
        ("pageBreakBefore",      "Page break before"),
        ("pageBreakAfter",       "Page break after"),
        ("repeatOnEveryPage",    "Repeat on every page"),
        ("differentFirstPage",   "Hide on first page"),
        ("kind",                 "Type"),
        ("height",               "Height"),
        ("width",                "Width"),
        ("binding",              "Field"),
        ("formula",              "Formula"),
        ("columns",              "Columns"),
        ("format",               "Format"),
        ("border",               "Border"),
        ("style",                "Style"),
        ("mono",                 "Monospace"),
        ("overflow",             "Overflow"),
        ("wrap",                 "Word wrap"),
        ("lineSpacing",          "Line spacing"),
        ("justify",              "Justify"),
        ("textCase",             "Letter case"),
        ("nullText",             "Null-value text"),
        ("hideWhenZero",         "Hide when zero"),
    };

    /// <summary>
    /// Replaces a leading wire name with its designer words, or otherwise just capitalises the
    /// first letter. A wire name matches only when the end, a space or a dot follows it, so "width"
    /// is not taken out of "widths". The first matching entry wins, and "textColor is not a colour"
    /// becomes "Text colour is not a colour".
    /// </summary>
    static string Humanise(string rest)
    {
        // An empty reason is returned as it is, because capitalising it would index past the end.
        if (rest.Length == 0) return rest;

        foreach (var (wire, words) in PropertyWords)
        {
            if (rest.StartsWith(wire, System.StringComparison.Ordinal)
                && (rest.Length == wire.Length || rest[wire.Length] == ' ' || rest[wire.Length] == '.'))
            {
                return words + rest[wire.Length..];
            }
        }

        return char.ToUpperInvariant(rest[0]) + rest[1..];
    }

    /// <summary>
    /// Returns the item at index in owner's array property. It returns default(JsonElement)
    /// whenever owner is not an object, the property is missing or not an array, or the index falls
    /// outside the array. Callers chain these lookups, so one miss turns every later lookup into
    /// default too.
    /// </summary>
    static JsonElement Nth(JsonElement owner, string arrayProp, int index)
    {
        if (owner.ValueKind != JsonValueKind.Object
            || !owner.TryGetProperty(arrayProp, out var a)
            || a.ValueKind != JsonValueKind.Array
            || index < 0 || index >= a.GetArrayLength()) return default;
        return a[index];
    }

    static string NameHint(JsonElement el)
    {
        // Say which element by what it shows: its binding, else its text, else its formula.
        string what = Str(el, "binding")
                      ?? (Str(el, "text") is { Length: > 0 } t ? Clip(t, 24) : null)
                      ?? (Str(el, "formula") is { Length: > 0 } f ? Clip(f, 24) : null);
        // Empty when nothing identifies the element, so where reads "field 3" rather than showing
        // empty quotes.
        return what is null ? "" : " \"" + what + "\"";
    }

    /// <summary>
    /// Every error is built here with the "error" severity, while warnings are built directly with
    /// "warning" where they are raised.
    /// </summary>
    static TemplateProblemDto Err(string path, string where, string message, string hint)
        => new("error", path, where, message, hint);

    /// <summary>
    /// Unlike NameHint, this leaves formulas out and names the element only by its binding or by
    /// its text clipped to 24 characters. A band without a kind is labelled "band".
    /// </summary>
    static string Where(int bi, JsonElement band, int ei, JsonElement el)
    {
        string bk = Str(band, "kind") ?? "band";
        string ek = KindLabel(Str(el, "kind") ?? "field");
        string what = Str(el, "binding") ?? (Str(el, "text") is { Length: > 0 } t ? Clip(t, 24) : null);
        return $"Band {bi + 1} ({BandLabel(bk)}), {ek.ToLowerInvariant()} {ei + 1}" + (what == null ? "" : " \"" + what + "\"");
    }

    /// <summary>
    /// A band kind that is not listed is shown under its own wire name.
    /// </summary>
    static string BandLabel(string kind) => kind switch
    {
        "header" => "header",
        "table" => "detail table",
        "summary" => "summary",
        "footer" => "footer",
        _ => kind,
    };

    /// <summary>
    /// Any element kind that is not listed reads as "Element". Callers lower-case the result inside
    /// sentences.
    /// </summary>
    static string KindLabel(string kind) => kind switch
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
    /// A null binding is read as lines[], and any binding not listed, unknown ones included, is
    /// named "Line items".
    /// </summary>
    static string TableLabel(string binding) => (binding ?? "lines[]").Trim() switch
    {
        "payments[]" => "Payments",
        "vatSummary[]" => "Tax summary",
        "allocations[]" => "Against invoices",
        "stockLines[]" => "Stock movements",
        _ => "Line items",
    };

    /// <summary>
    /// Returns null for a missing property, for an owner that is not an object (including
    /// default(JsonElement)), or for a value that is not a JSON string. A numeric or null binding
    /// is therefore treated as absent.
    /// </summary>
    static string Str(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// The result has at most max characters. With max 24, a 30-character text keeps its first 23
    /// characters and gains an ellipsis.
    /// </summary>
    static string Clip(string s, int max = 60) => s.Length > max ? s[..(max - 1)] + "…" : s;

    /// <summary>
    /// The closest known name to a misspelling, by edit distance. Up to three edits is a typo; more
    /// and we are guessing at intent, so we say nothing rather than offer a confident-looking wrong answer
    /// (a user is far more likely to follow a suggestion than to check the field list themselves).
    /// </summary>
    internal static string Suggest(string wanted, System.Collections.Generic.IEnumerable<string> known)
    {
        // best stays null when known is empty, which makes Suggest return null.
        string best = null;
        int bestDist = int.MaxValue;

        // Compare the leaves too, so "custom.delivry_date" still finds "custom.delivery_date" and vice versa.
        string wantedLeaf = wanted.Contains('.') ? wanted[(wanted.LastIndexOf('.') + 1)..] : wanted;

        // Leaves are taken after the last dot, so "custom.delivry_date" gives "delivry_date", and
        // a name without a dot is its own leaf.
        foreach (string k in known)
        {
            string leaf = k.Contains('.') ? k[(k.LastIndexOf('.') + 1)..] : k;
            // Both comparisons ignore case. A leaf match costs one extra edit, so a close
            // full-name match ranks above a bare leaf match. For "custom.delivry_date" against
            // "custom.delivery_date" the full distance is 1 and the leaf distance gives 1 plus 1,
            // so 1 is kept.
            int d = System.Math.Min(
                Distance(wanted.ToLowerInvariant(), k.ToLowerInvariant()),
                Distance(wantedLeaf.ToLowerInvariant(), leaf.ToLowerInvariant()) + 1);

            // Strict less-than keeps the first candidate on a tie, so the enumeration order of
            // known decides between equally close names.
            if (d < bestDist) { bestDist = d; best = k; }
        }

        // When the best distance is 4 or more, no suggestion is made.
        if (best == null || bestDist > 3) return null;
        return "Did you mean \"" + best + "\"?";
    }

    /// <summary>
    /// Edit distance computed with a full table: d[i, j] is the cost of turning the first i
    /// characters of a into the first j of b, where each insertion, deletion or substitution costs
    /// one. The first row and column give the cost of building up from empty or cutting down to it,
    /// so Distance("", "abc") is 3, and "kitten" against "sitting" gives 3.
    /// </summary>
    static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;

        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = System.Math.Min(System.Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                                          d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));

        return d[a.Length, b.Length];
    }
}
